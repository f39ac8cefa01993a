/*
 * Runs a whois IP lookup for DDEI logs on a worker thread. query saves the list and callback and
 * starts a thread running doQuery, which calls the inherited queryIP and hands its QueryResult to
 * callback.done. If queryIP throws, only the exception message is logged and the callback receives
 * null.
 */
using System;
using System.Collections.Generic;
using log4net;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
    public class DDEIWhoisService : WhoisService<DDEILog>
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(DDEIWhoisService));

        private List<DDEILog> list;
        private ServiceCallback<DDEILog> callback;

        public override void query(List<DDEILog> list, ServiceCallback<DDEILog> callback)
        {
            init(list, callback);

            System.Threading.Thread worker = new System.Threading.Thread(new System.Threading.ThreadStart(doQuery));
            // query returns without waiting, so completion is signalled only through the callback.
            worker.Start();
        }

        private void init(List<DDEILog> list, ServiceCallback<DDEILog> callback)
        {
            this.list = list;
            this.callback = callback;
        }

        protected void doQuery()
        {
            QueryResult queryIPResult = null;

            try
            {
                List<WhoisIPWrapper> ipResultList = new List<WhoisIPWrapper>();

                queryIPResult = this.queryIP(this.list, ipResultList);
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("[DDM]query Whois IP fail. Message:{0}", e.Message);
            }

            this.callback.done(queryIPResult);
        }
    }
}
