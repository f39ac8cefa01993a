/*
 * Base class for services that look up logs with VirusTotal through VirusTotalAgent and report
 * counts in a QueryResult. doQueryIP makes one agent call per log, while doQueryFiles groups the
 * logs that have a SHA1 into batches of up to four per agent call. Both append to a
 * caller-supplied output list so that, when it starts empty, entry i belongs to log i, with null
 * wherever no result was obtained. Subclasses implement query and call these helpers; dispose does
 * nothing here and can be overridden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
    public abstract class VirusTotalService<T> : IService<T> where T : TaggableLog
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(VirusTotalService<T>));

        public abstract void query(List<T> list, ServiceCallback<T> callback);

        public virtual void dispose()
        {
            return;
        }

        /// <summary>
        /// Query IP to VirusTotal
        /// </summary>
        /// <param name="list"></param>
        /// <param name="output"></param>
        /// <returns></returns>
        protected QueryResult doQueryIP(List<T> list, List<VirusTotalIPWrapper> output)
        {
            // list must not be null, because its Count is read before anything else.
            m_log.InfoFormat("[DDM]Start to query VirusTotal IP service. Log count:{0}", list.Count);
            VirusTotalAgent agent = new VirusTotalAgent();
            QueryResult qr = new QueryResult();
            int processedCount = 0;
            int processedSuccess = 0;
            int processedFail = 0;

            // Each log adds exactly one output entry, either a result or null, which keeps output
            // aligned with list.
            foreach (T log in list)
            {
                processedCount++;
                try
                {
                    // A log with an empty IP returns null without an agent call and is still
                    // counted as a success.
                    VirusTotalIPWrapper result = this.doQueryIP(agent, log);
                    if (output != null)
                    {
                        output.Add(result);
                    }
                    processedSuccess++;
                }
                catch (Exception e)
                {
                    m_log.ErrorFormat("[DDM]VirusTotal query IP failed. Log ID:{0}, Error Msg:{1}", log.SID, e.Message);
                    processedFail++;

                    if (output != null)
                    {
                        output.Add(null);
                    }
                }
            }
            qr.ProcessedCount = processedCount;
            qr.ProcessedSuccess = processedSuccess;
            qr.ProcessedFail = processedFail;

            return qr;
        }

        /// <summary>
        /// Do query Files
        /// </summary>
        /// <param name="list"></param>
        /// <param name="output"></param>
        /// <returns></returns>
        protected QueryResult doQueryFiles(List<T> list, List<VirusTotalFileWrapper> output)
        {
            m_log.InfoFormat("[DDM]Start to query VirusTotal File service. Log count:{0}", list.Count);
            VirusTotalAgent agent = new VirusTotalAgent();
            List<T> batchList = new List<T>();// The log list with max 4 logs
            QueryResult qr = new QueryResult();
            int processedCount = 0;
            int processedSuccess = 0;
            int processedFail = 0;
            // outputIndex starts at the current length of output, so the recorded positions fall
            // after any entries already in it.
            int outputIndex = output != null ? output.Count : 0;
            List<int> nullIndexes = new List<int>();

            //Execute VT query in batch(MAX -> VT's limit is 4.)
            foreach (T log in list)
            {
                string sha1 = log.QueryFileSha1;
                // The index advances for every log, with or without a hash, so logIndex is the
                // position the log's entry should end up at in output.
                int logIndex = outputIndex++;
                if (sha1 == null || sha1.Equals("")) //no SHA1
                {
                    m_log.DebugFormat("[DDM]SHA1 is empty, stop to query VirusTotal. Log ID:{0}", log.SID);
                    if (output != null)
                    {
                        // A null placeholder for a log with no hash is inserted at its input
                        // position once all batches are flushed, so the output keeps input order.
                        nullIndexes.Add(logIndex);
                    }
                }
                else
                {
                    batchList.Add(log);

                    // A batch is sent when it reaches four logs. processedCount counts agent
                    // calls, not logs: 9 logs with hashes give batches of 4, 4 and 1, and a count
                    // of 3.
                    if (batchList.Count == 4)
                    {
                        processedCount++;
                        bool isSuccess = doQueryFilesInBatch(agent, batchList, output);
                        if (isSuccess)
                        {
                            processedSuccess++;
                        }
                        else
                        {
                            processedFail++;
                        }
                        batchList.Clear();
                    }
                }
            }
            // The last few logs
            if (batchList.Count > 0)
            {
                processedCount++;
                bool isSuccess = doQueryFilesInBatch(agent, batchList, output);
                if (isSuccess)
                {
                    processedSuccess++;
                }
                else
                {
                    processedFail++;
                }
            }
            // The indexes were collected in ascending order, so each insert shifts only later
            // entries. Example: with 5 logs where log 1 has no hash, logs 0, 2, 3 and 4 form one
            // batch; if that batch yields four results, inserting null at 1 puts every result back
            // at its log's position. Math.Min keeps the insert in range when output holds fewer
            // entries than the index.
            foreach (int index in nullIndexes)
            {
                output.Insert(Math.Min(index, output.Count), null);
            }
            qr.ProcessedCount = processedCount;
            qr.ProcessedSuccess = processedSuccess;
            qr.ProcessedFail = processedFail;

            return qr;
        }

        /// <summary>
        /// Do query the file reputation
        /// </summary>
        /// <param name="agent"></param>
        /// <param name="batchList">The log list with max 4 logs</param>
        /// <param name="output">The result list</param>
        /// <returns>whether to get the result from VT successfully</returns>
        private bool doQueryFilesInBatch(VirusTotalAgent agent, List<T> batchList, List<VirusTotalFileWrapper> output)
        {
            bool isSuccess = true;
            if (batchList == null || batchList.Count == 0)
            {
                return true;
            }

            // Empty slots are passed as null, so a batch of two sends two hashes and two nulls.
            string sha1_01 = batchList.Count > 0 ? batchList[0].QueryFileSha1 : null;
            string sha1_02 = batchList.Count > 1 ? batchList[1].QueryFileSha1 : null;
            string sha1_03 = batchList.Count > 2 ? batchList[2].QueryFileSha1 : null;
            string sha1_04 = batchList.Count > 3 ? batchList[3].QueryFileSha1 : null;

            try
            {
                List<VirusTotalFileWrapper> resultList = agent.queryFiles(sha1_01, sha1_02, sha1_03, sha1_04);
                if (output != null)
                {
                    output.AddRange(resultList);
                }
            }
            catch (Exception e)
            {
                m_log.ErrorFormat("[DDM]VirusTotal query File failed. Error Msg:{0}", e.Message);
                isSuccess = false;

                //Add null to the output list to keep the correct result sequence.
                if (output != null)
                {
                    // Adding one null per log when the agent call throws keeps the entries of
                    // later batches aligned with their logs.
                    for (int i = 0; i < batchList.Count; i++)
                    {
                        output.Add(null);
                    }
                }
            }
            return isSuccess;
        }

        /// <summary>
        /// Query IP
        /// </summary>
        /// <param name="agent"></param>
        /// <param name="log"></param>
        /// <returns></returns>
        private VirusTotalIPWrapper doQueryIP(VirusTotalAgent agent, T log)
        {
            string externalIP = log.QueryExternalIP;

            if (externalIP == null || externalIP.Equals(""))
            {
                m_log.DebugFormat("[DDM]IP is empty, stop to query VirusTotal. Log ID:{0}", log.SID);
                return null;
            }

            VirusTotalIPWrapper wrapper = agent.queryIP(externalIP);
            return wrapper;
        }
    }
}
