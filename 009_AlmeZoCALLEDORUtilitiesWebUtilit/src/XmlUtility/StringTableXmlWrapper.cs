namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility
{
    /// <summary>
    /// Display names from a string table file (stringTable.xml), the form the profile merge reads:
    /// /StringTables/Language[@Type]/Category[@Type=product]/StringTable[@Name=table]/String[@ID, @DisplayName].
    /// </summary>
    public class StringTableXmlWrapper : XmlWrapper
    {
        /// <summary>
        /// The DisplayName of string id in the product's table (first language that has it), or null.
        /// </summary>
        public string GetDisplayNameByID(string id, string product, string table)
        {
            return GetAttributeByXPath(string.Format("/StringTables/Language/Category[@Type='{0}']/StringTable[@Name='{1}']/String[@ID='{2}']",
                product, table, id), "DisplayName");
        }
    }
}
