/*
 * Reads a menu XML file and flattens it into a list of string dictionaries, one per menu element,
 * in depth-first document order. XmlToDictionary walks each top-level Root element. AddXmlNode
 * turns an element's attributes into a dictionary and appends it to the list. RecursiveXmlNode
 * then descends into the element's children and closes its entry. One counter, passed by reference
 * through both helpers, gives each added entry a LeftIndex when it is opened and a RightIndex once
 * its children are done, so each entry's range encloses its descendants' ranges. The final counter
 * value is kept so that a following converter can continue the numbering.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Web;


using log4net;

namespace AlmeZo.CALLEDOR.Utilities.DB
{
    public class MenuListXmlConverter
    {
        #region Private member variables, constructor(s)

        private static readonly ILog m_log = LogManager.GetLogger(typeof(MenuListXmlConverter));

        private string m_menuPath;
        private ArrayList m_arrayMenu;
        /// <summary>
        /// Menu ids to leave out. An element with a listed id is not added, and none of its
        /// descendants are visited.
        /// </summary>
        private List<string> m_ignoreMenuItem;
        /// <summary>
        /// When set, each entry this instance produces gets IsPlugIn = "1" instead of "0".
        /// </summary>
        private bool IsPlugIn = false;

        /// <summary>
        /// Sets the starting index and marks entries as plug-in. It must be called before
        /// XmlToDictionary to take effect.
        /// </summary>
        public void PlugIn(int iSegIndex)
        {
            m_menuSeqIndex = iSegIndex;
            this.IsPlugIn = true;
        }
        /// <summary>
        /// After XmlToDictionary this holds the next unused index, which is one past the highest
        /// RightIndex assigned.
        /// </summary>
        public int menuSeqIndex
        {
            get { return m_menuSeqIndex; }
            set { m_menuSeqIndex = value; }
        }
        /// <summary>
        /// Numbering starts at 1 unless PlugIn or the setter changes it.
        /// </summary>
        private int m_menuSeqIndex = 1;

        public MenuListXmlConverter(string strMenuList)
        {
            m_log.Debug("__MENU__: Enter MenuListXmlConverter");
            m_menuPath = strMenuList;
            m_arrayMenu = new ArrayList();
            m_ignoreMenuItem = new List<string>();

            // Customer support services menu
            m_ignoreMenuItem.Add("8000");
            m_log.Debug("__MENU__: Leave MenuListXmlConverter");
        }
        #endregion

        /// <summary>
        /// 
        /// </summary>
        /// <returns>
        ///  row 0: key = "MenuId", value = "1000"
        ///         key = "ParentMenuId", value = ""
        ///         key = "Title", value = "Dashboard"
		///         key = "Link", value = "Dashboard/Dashboard.aspx?MENU_ID=1000"
		///         key = "Alias", value = "Dashboard"
		///         key = "UnderBar", value = "false"
		///         key = "LeftIndex", value = 
		///         key = "RightIndex", value = 
		///  row 1: key = "MenuId", value = "1100"
        ///         key = "ParentMenuId", value = "1000"
        ///         key = "Title", value = "Licenses"
		///         key = "Link", value = "Dashboard/License/LicenseSum.aspx?MENU_ID=1100"
		///         key = "Alias", value = "Licenses"
		///         key = "UnderBar", value = "false"
		///         key = "LeftIndex", value = 
        ///         key = "RightIndex", value = 
        /// </returns>
        public ArrayList XmlToDictionary()
        {
            // Each call appends to the same m_arrayMenu and continues from the stored counter, so
            // a second call on one instance adds the same entries again with higher indexes.
            m_log.Debug("__MENU__: Enter XmlToDictionary");
            // Load menu xml file
            XmlDocument doc1 = new XmlDocument();
            // With no resolver, external DTDs or entities referenced from the file are not fetched
            // while loading.
            doc1.XmlResolver = null;
            doc1.Load(m_menuPath);

            // Create a new XmlDocument object and construct a xml document
            XmlDocument doc2 = new XmlDocument();
            XmlDeclaration docNode_ = doc2.CreateXmlDeclaration("1.0", "utf-8", "");
            doc2.InsertAfter(docNode_, doc2.DocumentElement);

            XmlNode rootNode = doc2.CreateNode(XmlNodeType.Element, "CALLEDOR", "");

            // Only Root elements directly under the CALLEDOR document element are visited here.
            // Each one that is added gets an empty ParentMenuId.
            XmlNodeList xnl = doc1.SelectNodes("CALLEDOR/Root");
            string strPrarentId = string.Empty;

            // This code began left id sequence by left to right. 
            // Left id sequence weren't dependent upon level.
            string parentMenuId = string.Empty;
            // The counter is copied into a local so it can be passed by reference through the
            // recursion, and it is stored back into the field afterwards.
            int menuSeqIndex = m_menuSeqIndex;
            foreach (XmlNode node in xnl)
            {
                if (node.Attributes.Count > 0)
                {
                    parentMenuId = AddXmlNode(node, strPrarentId, ref menuSeqIndex);
                }
                // An empty id means the element had no id or was in the ignore list, so its
                // subtree is skipped.
                if (parentMenuId.Length != 0)
                {
                    RecursiveXmlNode(node, parentMenuId, ref menuSeqIndex);
                }
            }

            // For PlugIn, resolve issue that left seq causes conflict
            m_menuSeqIndex = menuSeqIndex;

            m_log.Debug("__MENU__: Leave XmlToDictionary");
            return m_arrayMenu;
        }

        /// <summary>
        /// Precondition: the node's own entry is the last one in m_arrayMenu. This holds because it
        /// is only called right after AddXmlNode added that node. Example with the counter at 1:
        /// root 1000 gets LeftIndex 1, its only child 1100 gets LeftIndex 2 and RightIndex 3, then
        /// 1000 gets RightIndex 4 and the counter ends at 5.
        /// </summary>
        private string RecursiveXmlNode(XmlNode node, string parentMenuId, ref int menuSeqIndex)
        {
            // Captured before the children are processed, because they append entries and would
            // change which entry is last.
            Dictionary<string, string> dictionary = (Dictionary<string, string>)m_arrayMenu[m_arrayMenu.Count - 1];
            
            if (node.HasChildNodes == false)
            {
                parentMenuId = string.Empty;
            }
            else
            {
                XmlNodeList list = node.ChildNodes;
                for (int i = 0; i < list.Count; i++)
                {
                    string newParentMenuId = AddXmlNode(list[i], parentMenuId, ref menuSeqIndex);
                    if (newParentMenuId.Length != 0)
                    {
                        RecursiveXmlNode(list[i], newParentMenuId, ref menuSeqIndex);
                    }

                }
            }
            // Set only after all descendants are numbered, so this RightIndex is larger than every
            // index inside the subtree.
            dictionary["RightIndex"] = menuSeqIndex.ToString(); //RightIndex;
            menuSeqIndex += 1;
            return parentMenuId;

        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns>The menu id of the added item, or an empty string.</returns>
        private string AddXmlNode(XmlNode node, string parentMenuId, ref int menuSeqIndex)
        {
            string strPrarentId = string.Empty;
            Dictionary<string, string> dictionary = new Dictionary<string, string>();
            
            
            bool macthFound = false;
            // Non-element nodes such as text or comments have null Attributes, so they yield no
            // entry. Attribute names are matched case-insensitively, and unknown attributes are
            // ignored.
            for (int i = 0; node.Attributes != null && i < node.Attributes.Count; i++)
            {
                if (node.Attributes.Item(i).Name.ToLower().CompareTo("id") == 0)
                {
                    dictionary["MenuId"] = node.Attributes.Item(i).Value;
                    for (int iIgoreCount = 0; iIgoreCount < m_ignoreMenuItem.Count; iIgoreCount++)
                    {
                        if (dictionary["MenuId"].CompareTo(m_ignoreMenuItem[iIgoreCount]) == 0)
                        {
                            macthFound = true;
                            break;
                        }
                    }
                    // An id that is not listed lets the loop go on reading the other attributes. A
                    // listed id ends the loop at once, and the entry is dropped below.
                    if (!macthFound)
                    {
                        continue;
                    }
                    break;
                }

                if (node.Attributes.Item(i).Name.ToLower().CompareTo("url") == 0)
                {
                    // The URL is stored HTML-encoded, so characters such as & are turned into
                    // entities.
                    dictionary["Link"] = HttpUtility.HtmlEncode(node.Attributes.Item(i).Value);
                    continue;
                }

                if (node.Attributes.Item(i).Name.ToLower().CompareTo("name") == 0)
                {
                    dictionary["Title"] = node.Attributes.Item(i).Value;
                    continue;
                }

                // An empty alias is not stored, so it falls back to the title further down.
                if (node.Attributes.Item(i).Name.ToLower().CompareTo("alias") == 0 &&
                    node.Attributes.Item(i).Value.Length != 0)
                {
                    dictionary["Alias"] = node.Attributes.Item(i).Value;
                    continue;
                }

                if (node.Attributes.Item(i).Name.ToLower().CompareTo("underbar") == 0)
                {
                    dictionary["UnderBar"] = node.Attributes.Item(i).Value;
                    continue;
                }

                if (node.Attributes.Item(i).Name.ToLower().CompareTo("active") == 0)
                {
                    dictionary["IsActive"] = node.Attributes.Item(i).Value;
                    continue;
                }
            }

            dictionary["IsPlugIn"] = (IsPlugIn == false) ? "0" : "1";

            // Only elements with an id that is not in the ignore list become entries. Any other
            // node returns an empty string and is skipped together with its subtree.
            if (dictionary.ContainsKey("MenuId") && (!macthFound))
            {
                dictionary["ParentMenuId"] = parentMenuId;
                // The counter is taken for LeftIndex and advanced before any child is handled, so
                // children get higher numbers.
                dictionary["LeftIndex"] = menuSeqIndex.ToString(); //LeftIndex;
                if (!dictionary.ContainsKey("IsActive"))
                {
                    dictionary["IsActive"] = "true";
                }
                if (!dictionary.ContainsKey("Alias"))
                {
                    // Requires a name attribute whenever alias is missing or empty, otherwise this
                    // lookup throws KeyNotFoundException.
                    dictionary["Alias"] = dictionary["Title"];
                }
                if (!dictionary.ContainsKey("UnderBar"))
                {
                    dictionary["UnderBar"] = "false";
                }
                menuSeqIndex += 1;
                strPrarentId = dictionary["MenuId"];
                // Appended before returning so that RecursiveXmlNode finds this entry as the last
                // one.
                m_arrayMenu.Add(dictionary);
            }

            return strPrarentId;
        }
    }
}
