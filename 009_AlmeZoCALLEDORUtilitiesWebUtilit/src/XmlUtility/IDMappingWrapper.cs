namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.XmlUtility
{
    /// <summary>
    /// Symbolic names for numeric IDs from an ID mapping file (idMapping.xml), the form the profile
    /// merge reads: /IDMapping/Category[@Type=product]/IDMappingTable[@Name=table]/MapItem[@Name, @ID].
    /// </summary>
    public class IDMappingWrapper : XmlWrapper
    {
        /// <summary>
        /// The Name mapped to id in the product's table, or null.
        /// </summary>
        public string GetNamebyStringIDFromIDMappingTable(string id, string product, string table)
        {
            return GetAttributeByXPath(string.Format("/IDMapping/Category[@Type='{0}']/IDMappingTable[@Name='{1}']/MapItem[@ID='{2}']",
                product, table, id), "Name");
        }
    }
}
