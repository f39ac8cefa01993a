/*
 * Runs a whois domain lookup for a list of DDEI logs on a background thread and reports the
 * outcome through a callback. query stores the list and callback in fields and starts a worker
 * thread running doQuery. doQuery calls the inherited queryDomain and then always calls
 * callback.done, passing null if the lookup threw.
 */
using System;
using System.Collections.Generic;
using log4net;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
    public class DDEIURLWhoisService : WhoisService<DDEIURLLog>
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(DDEIURLWhoisService));

        private List<DDEIURLLog> list;
        private ServiceCallback<DDEIURLLog> callback;

        public override void query(List<DDEIURLLog> list, ServiceCallback<DDEIURLLog> callback)
        {
            // The fields must be set before the thread starts, because doQuery reads them on the
            // worker thread after query has already returned.
            init(list, callback);

            System.Threading.Thread worker = new System.Threading.Thread(new System.Threading.ThreadStart(doQuery));
            worker.Start();
        }

        private void init(List<DDEIURLLog> list, ServiceCallback<DDEIURLLog> callback)
        {
            this.list = list;
            this.callback = callback;
        }

        protected void doQuery()
        {
            QueryResult queryResult = null;

            try
            {
                List<WhoisURLWrapper> resultList = new List<WhoisURLWrapper>();

                queryResult = this.queryDomain(this.list, resultList);
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("[DDM]query Whois URL fail. Message:{0}", e.Message);
            }

            // This is reached on both the success and the failure path, so the callback must
            // accept a null QueryResult.
            this.callback.done(queryResult);
        }
    }
}
