using System.IO;
using System.Xml;
using AlmeZo.CALLEDOR.Utilities.Configuration;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility
{
    /// <summary>
    /// The product's system settings, name/value parameters in SystemConfiguration.xml:
    /// &lt;SystemConfiguration&gt;&lt;Parameter Name="m_strTMS_InstallPath" Value="..." /&gt;...&lt;/SystemConfiguration&gt;
    /// The default file is &lt;HomeDirectory&gt;/SystemConfiguration.xml (see ProductHome).
    /// A parameter that is absent reads as "". SetValueByName writes the file at once, so other
    /// processes reading it see the value.
    /// </summary>
    public class SystemConfigurationXmlWrapper : XmlWrapper
    {
        public const string FileName = "SystemConfiguration.xml";

        public SystemConfigurationXmlWrapper()
        {
        }

        /// <summary>
        /// loadDefault: load the default file now.
        /// </summary>
        public SystemConfigurationXmlWrapper(bool loadDefault)
        {
            if (loadDefault)
            {
                LoadFromFile(string.Empty);
            }
        }

        public override string DefaultFilePath
        {
            get { return Path.Combine(ProductHome.Directory, FileName); }
        }

        public string GetValueByParameterName(string name)
        {
            return GetAttributeByXPath("/SystemConfiguration/Parameter[@Name='" + name + "']", "Value") ?? string.Empty;
        }

        /// <summary>
        /// An absent or non-numeric value reads as 0.
        /// </summary>
        public uint GetUInt32ByParameterName(string name)
        {
            uint value;
            return uint.TryParse(GetValueByParameterName(name).Trim(), out value) ? value : 0;
        }

        /// <summary>
        /// Sets (or adds) the parameter and saves the file; loads the default file first if none is loaded.
        /// </summary>
        public void SetValueByName(string name, string value)
        {
            if (m_xmlDoc == null)
            {
                LoadFromFile(string.Empty);
            }
            XmlElement e = m_xmlDoc.SelectSingleNode("/SystemConfiguration/Parameter[@Name='" + name + "']") as XmlElement;
            if (e == null)
            {
                e = m_xmlDoc.CreateElement("Parameter");
                e.SetAttribute("Name", name);
                m_xmlDoc.DocumentElement.AppendChild(e);
            }
            e.SetAttribute("Value", value);
            SaveToFile();
        }
    }
}
