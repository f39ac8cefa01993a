/*
 * An IDbProvider whose query methods and Dispose all throw. Constructing one succeeds, but any use
 * of it fails.
 */
using System;

namespace LogForwarder.DataProvider
{
    class NullDbProvider : IDbProvider
    {
        #region IDbProvider Members

        public NullDbProvider()
        { 
        
        }
        
        /// <summary>
        /// Dispose always throws here. The catch keeps that exception off the finalizer thread,
        /// where an unhandled exception would end the process.
        /// </summary>
        ~NullDbProvider()
        {
            try
            {
                Dispose();
            }
            catch (Exception)
            {
            }
        }
        
        public void QueryData(string strScript, ref QueryDataResult result)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void QueryData(string strScript, ref QueryDataResult result, ref CursorData cursor)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void QueryDataEx(string strScript, ref QueryDataResult result, ref CursorDataEx cursorEx)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void QueryDataEx(string sectionName, string strScript, ref QueryDataResult result, ref CursorDataEx cursorEx)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public void QueryData(string sectionName, string strScript, ref QueryDataResult result, ref CursorData cursor)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Because this throws, disposing through a using block raises an exception at the end of
        /// the block.
        /// </summary>
        public void Dispose()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        #endregion
    }
}
