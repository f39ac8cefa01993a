/*
 * Two-valued mode flag whose members name synchronous and asynchronous query execution.
 */
namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    public enum QeuryMode
    {
        Synchorized,

        Asynchronized
    }
}
