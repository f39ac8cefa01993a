/*
 * Queries DDEILog items through the inherited ERSService logic, logging any exception from the
 * base query and answering the callback with a newly constructed QueryResult so the failure does
 * not reach the caller.
 */
using System;
using System.Collections.Generic;
using log4net;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
    public class DDEIERSService : ERSService<DDEILog>
    {
        #region members
        private static readonly ILog m_log = LogManager.GetLogger(typeof(DDEIERSService));
        #endregion

        #region constructor
        public DDEIERSService(int cacheSize, int ttlInMins)
            : base(cacheSize, ttlInMins)
        {
        }
        #endregion

        #region ERSService<DDEILog>
        public override void query(List<DDEILog> list, ServiceCallback<DDEILog> callback)
        {
            try
            {
                base.query(list, callback);
            }
            catch (Exception ex)
            {
                m_log.ErrorFormat("[DDM]tagging DDEI Log fail. Message:{0}", ex.Message);
                // Invoking done here still completes the callback when the base query throws.
                callback.done(new QueryResult());
            }            
        }
        #endregion
    }
}
