namespace AlmeZo.CALLEDOR.Utilities.WFCommader.WFInformation
{
    /// <summary>
    /// A console account's data-protection role (tb_Account.IsDLPComplianceOfficer): Auth is a
    /// compliance officer, authorized to see every node.
    /// </summary>
    public enum DLP_RoleType
    {
        None = 0,

        Auth = 1
    }

    /// <summary>
    /// The role WFXMLUtilty found for an account; Authorization is a DLP_RoleType number.
    /// </summary>
    public class WFUserRole
    {
        public string Authorization = ( (int)DLP_RoleType.None ).ToString( "d" );
    }
}
