/*
 * Adds, finds and removes this tool's entry in a process-manager XML file kept under CMRootPath.
 * Every public call goes through getXmlDocument. It loads the file once, caches the XmlDocument
 * and its full path, and rewrites the caller's Filename to that path so the later Save writes back
 * to the same file. CMRootPath must be set before the first call, and a later call with a
 * different file name still edits the first file. Removal and existence checks match the ID
 * attribute against ProcessConstants.ID_LogForwarder, not against the name passed in.
 */
using System;
using System.Xml;
using System.Windows.Forms;

namespace LogForwarder
{
    class ProcessManagerXMLProcessor
    {
        private XmlDocument m_xmlDoc;
        private string m_xmlPath;
        private string m_cmRootPath;

        public string CMRootPath
        {
            get { return m_cmRootPath; }
            set { m_cmRootPath = value; }
        }

        #region Function Interface

        /// <summary>
        /// Create XML Node
        /// </summary>
        public void CreateXMLNode(string Filename, ProcessInfo info)
        {
            // After this call Filename holds the full cached path, which the doc.Save below relies
            // on.
            XmlDocument doc = getXmlDocument(ref Filename);

            //Get Parent node
            XmlNode parentNode = doc.SelectSingleNode(info.ParentNode);

            //Create New Node
            XmlElement element = doc.CreateElement(info.SelfNode);
            // The new element takes one more than the highest Order among the existing element
            // children. For example, orders 1 and 3 give 4, and an empty parent gives 1. The
            // chosen value is also written back into info.
            info.Order = getAvailableOrder(parentNode.ChildNodes);

            element.SetAttribute(ProcessAttributes.Order, info.Order.ToString());
            element.SetAttribute(ProcessAttributes.ID, info.ID);
            element.SetAttribute(ProcessAttributes.Filename, info.Filename);
            element.SetAttribute(ProcessAttributes.WaitingTime, info.WaitingTime);
            element.SetAttribute(ProcessAttributes.Priority, info.Priority);

            parentNode.AppendChild(element);
            doc.Save(Filename);
        }

        /// <summary>
        /// Remove XML node substructure which is found by "Filename" parameters. 
        /// </summary>
        /// <param name="Filename">Filename is XML file path.</param>
        public void RemoveXMLNode(string Filename)
        {
            XmlDocument doc = getXmlDocument(ref Filename);

            XmlNode parentNode = doc.SelectSingleNode(ProcessConstants.ParentNode);
            XmlNodeList nodeList = parentNode.ChildNodes;

            XmlNode removeNode = null;

            // Only the first element whose ID matches ProcessConstants.ID_LogForwarder is removed,
            // and the file is saved even when no match is found.
            if (IsXMLNodeExist(nodeList, ref removeNode))
            {
                if (removeNode != null)
                {
                    parentNode.RemoveChild(removeNode);
                }
            }
            doc.Save(Filename);
        }

        public bool IsXMLNodeExist(string Filename)
        {
            XmlDocument doc = getXmlDocument(ref Filename);
            XmlNode parentNode = doc.SelectSingleNode(ProcessConstants.ParentNode);
            XmlNodeList nodeList = parentNode.ChildNodes;
            XmlNode removeNode = null;
            bool res = IsXMLNodeExist(nodeList, ref removeNode);

            return res;
        }
        #endregion

        #region Assistant Function
        /// <summary>
        /// Filename is used only on the first call, to build the path; later calls ignore it and
        /// hand back the cached path through the ref parameter.
        /// </summary>
        private XmlDocument getXmlDocument(ref string Filename)
        {
            if (m_xmlDoc == null)
            {
                m_xmlDoc = new XmlDocument();
                string Path = getXMLFile(Filename);
                m_xmlDoc.Load(Path);
                m_xmlPath = Path;
            }

            Filename = m_xmlPath;
            return m_xmlDoc;
        }
        /// <summary>
        /// Only element children are checked, so comments and text nodes are skipped; the scan
        /// stops at the first match and returns that node through removeNode.
        /// </summary>
        private bool IsXMLNodeExist(XmlNodeList nodeList, ref XmlNode removeNode)
        {
            bool res = false;
            //Get Element node and Search Correct ID node which User want to remove.
            foreach (XmlNode childNode in nodeList)
            {
                if (childNode.NodeType == XmlNodeType.Element)
                {
                    XmlElement element = (XmlElement)childNode;
                    string ID = element.GetAttribute(ProcessAttributes.ID);
                    if (ID == ProcessConstants.ID_LogForwarder)
                    {
                        res = true;
                        removeNode = childNode;
                        break;
                    }
                }
            }

            return res;
        }
        /// <summary>
        /// Joins root and file name with exactly one backslash: "C:\CM" or "C:\CM\" plus
        /// "ProcessManager.xml" both give "C:\CM\ProcessManager.xml". A null root throws on
        /// EndsWith.
        /// </summary>
        private string getXMLFile(string Filename)
        {
            string xmlPath = string.Empty;
            if (m_cmRootPath.EndsWith("\\"))
                xmlPath = m_cmRootPath + Filename;
            else
                xmlPath = m_cmRootPath + "\\" + Filename;

            return xmlPath;
        }
        /// <summary>
        /// Get Available Order for Process service.
        /// </summary>
        private int getAvailableOrder(XmlNodeList nodeList)
        {
            int maxOrder = 0;
            //Get Element node and find the highest order in use.
            foreach (XmlNode childNode in nodeList)
            {
                if (childNode.NodeType == XmlNodeType.Element)
                {
                    XmlElement element = (XmlElement)childNode;
                    string order = element.GetAttribute(ProcessAttributes.Order);
                    // Every element child needs a numeric Order attribute, because GetAttribute
                    // returns an empty string when it is missing and Convert.ToInt32 throws on
                    // that.
                    int ordinal = Convert.ToInt32(order);
                    if (ordinal > maxOrder)
                    {
                        maxOrder = ordinal;
                    }
                }
            }

            maxOrder++;

            return maxOrder;
        }
        #endregion
    }
}
