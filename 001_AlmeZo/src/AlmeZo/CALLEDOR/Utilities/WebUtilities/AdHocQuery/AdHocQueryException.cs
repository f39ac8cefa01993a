using System;

namespace AlmeZo.CALLEDOR.Utilities.WebUtilities.AdHocQuery
{
    /// <summary>
    /// Carries a message only, with no inner exception.
    /// </summary>
    public class AdHocQueryException : Exception
    {
        public AdHocQueryException( string message ) : base( message )
        {
        }
    }
}
