using AlmeZo.CALLEDOR.Utilities.Configuration;

namespace AlmeZo.CALLEDOR.Utilities.Web
{
    /// <summary>
    /// A connection string of the product's web application (&lt;HomeDirectory&gt;/WebUI/WebApp/Web.Config),
    /// read the same way as SystemConnectionStrings("/WebApp", name).
    /// </summary>
    public class WebConnectionStrings : SystemConnectionStrings
    {
        public WebConnectionStrings(string name) : base("/WebApp", name)
        {
        }

        public string GetConnectionString()
        {
            string providerName;
            return GetConnectionString(out providerName);
        }
    }
}
