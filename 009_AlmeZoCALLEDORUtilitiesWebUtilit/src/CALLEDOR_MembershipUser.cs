using System.Web.Security;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.Confirguration.Membership
{
    /// <summary>
    /// A console account (a tb_Account row of type AccountType.User). The password set through
    /// SetModifiedPwd is the one handed to CALLEDOR_MembershipProvider when the account is made.
    /// </summary>
    public class CALLEDOR_MembershipUser : MembershipUser
    {
        private string m_strUserName;
        private string m_strModifiedPwd;
        private string m_strUserGuid;

        /// <summary>
        /// Leaves every string null and IsActivate false until the setters are used.
        /// </summary>
        public CALLEDOR_MembershipUser()
        {
        }

        public CALLEDOR_MembershipUser(string strUserGuid, string strUserName, bool bIsActivate, string strDomainName, string strADObjectGuid, string strADBaseDN)
        {
            m_strUserGuid = strUserGuid;
            m_strUserName = strUserName;
            IsActivate = bIsActivate;
            DomainName = strDomainName;
            ADObjectGuid = strADObjectGuid;
            ADBaseDN = strADBaseDN;
        }

        /// <summary>
        /// Fixed at construction; SetUserName is the only way to change it afterwards.
        /// </summary>
        public override string UserName { get { return m_strUserName; } }

        public string UserGuid { get { return m_strUserGuid; } }

        public string DomainName { get; set; }

        public string ADBaseDN { get; set; }

        public string ADObjectGuid { get; set; }

        public bool IsActivate { get; set; }

        public void SetUserName(string strUserName)
        {
            m_strUserName = strUserName;
        }

        /// <summary>
        /// Only held here; nothing in this class hashes or checks the value.
        /// </summary>
        public void SetModifiedPwd(string strPwd)
        {
            m_strModifiedPwd = strPwd;
        }

        public string GetModifiedPwd()
        {
            return m_strModifiedPwd;
        }
    }
}
