using System.Xml;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility
{
    /// <summary>
    /// Base of the wrappers over the product's XML files: loads one file into an XmlDocument.
    /// LoadFromFile("") and LoadFromFile() load the wrapper's default file.
    /// </summary>
    public class XmlWrapper
    {
        protected XmlDocument m_xmlDoc;
        protected string m_filePath = string.Empty;

        /// <summary>
        /// The file loaded for an empty path; none unless a wrapper names one.
        /// </summary>
        public virtual string DefaultFilePath
        {
            get { return string.Empty; }
        }

        public string FilePath
        {
            get { return m_filePath; }
        }

        public void LoadFromFile()
        {
            LoadFromFile(string.Empty);
        }

        /// <summary>
        /// Throws when the file is missing or is not XML.
        /// </summary>
        public void LoadFromFile(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                filePath = DefaultFilePath;
            }
            XmlDocument doc = new XmlDocument();
            doc.Load(filePath);
            m_xmlDoc = doc;
            m_filePath = filePath;
        }

        public void ClearResource()
        {
            m_xmlDoc = null;
        }

        public void SaveToFile()
        {
            m_xmlDoc.Save(m_filePath);
        }

        /// <summary>
        /// Attribute of the first node the XPath selects, or null when nothing is loaded or found.
        /// </summary>
        protected string GetAttributeByXPath(string xpath, string attribute)
        {
            XmlElement e = (m_xmlDoc == null) ? null : m_xmlDoc.SelectSingleNode(xpath) as XmlElement;
            return (e == null || !e.HasAttribute(attribute)) ? null : e.GetAttribute(attribute);
        }
    }
}
