/*
 * Declares the enumerations and record structs shared by the AD services code: connection and
 * setting type codes, an OU tree node with left and right indexes, and a computer record.
 */
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.ADServices
{
    public enum ADServiceConnectType
    {
        AD_CONNECT_TYPE_FORCE_GC = 0x1
    }
    public enum ADSettingType
    {
        AD_ADSERVER = 0x1,
        AD_OSCESERVER = 0x2,
        AD_DSMSERVER = 0x3,
    }
    public struct ADOuTreeRecord
    {
        public string guid;
        public int leftIndex;
        public int rightIndex;
    }

    public struct ADOuComputerRecord
    {
        public string guid;
        public string parentGuid;
        public string name;
        public string type;
        public string dn;
        public string domainName;
    }
}
