/*
 * Declares the database kinds a provider may be and a disposable provider contract whose query
 * methods fill a caller-owned result by ref, optionally advancing a cursor or an extended cursor,
 * with overloads that also take a section name.
 */
using System;
using System.Data.Odbc;

namespace LogForwarder.DataProvider
{
    #region db type
    public enum dbType { Unknown, Odbc, Sql }
    #endregion

    internal interface IDbProvider : IDisposable
    {
        void QueryData(string strScript, ref QueryDataResult result);
        void QueryData(string strScript, ref QueryDataResult result, ref CursorData cursor);
        void QueryDataEx(string strScript, ref QueryDataResult result, ref CursorDataEx cursorEx);

        void QueryData(string sectionName, string strScript, ref QueryDataResult result, ref CursorData cursor);
        void QueryDataEx(string sectionName, string strScript, ref QueryDataResult result, ref CursorDataEx cursorEx);
    }
}
