/*
 * Contract for turning a query document wrapper and connection string into a query command.
 */
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    public interface IQueryCommandCreator
    {
        QueryCommand GetQueryCommand(QueryDocWrapper docWrapper, string connStr);
    }
}
