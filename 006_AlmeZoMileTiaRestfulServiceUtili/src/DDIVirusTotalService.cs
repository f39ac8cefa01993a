/*
 * Enriches DDI logs with VirusTotal ratings on a background thread. doQuery runs the inherited IP
 * and file lookups in turn, and each fills a result list parallel to the log list. rating then
 * copies a capped score from each result pair onto the matching log. The IP QueryResult, with the
 * file counts merged in, goes to callback.done. doQuery has no try block, so an exception inside
 * it ends the worker thread before the callback is reached.
 */
using System.Collections.Generic;

namespace AlmeZo.MileTia.RestfulServiceUtility
{
    public class DDIVirusTotalService : VirusTotalService<DDILog>
    {
        private List<DDILog> list;
        private ServiceCallback<DDILog> callback;

        public override void query(List<DDILog> list, ServiceCallback<DDILog> callback)
        {
            init(list, callback);
            System.Threading.Thread worker = new System.Threading.Thread(new System.Threading.ThreadStart(doQuery));
            worker.Start();
        }

        private void init(List<DDILog> list, ServiceCallback<DDILog> callback)
        {
            this.list = list;
            this.callback = callback;
        }

        /// <summary>
        /// Do VirusTotal Query
        /// </summary>
        protected void doQuery()
        {
            List<VirusTotalIPWrapper> ipResultList = new List<VirusTotalIPWrapper>();
            List<VirusTotalFileWrapper> fileResultList = new List<VirusTotalFileWrapper>();

            QueryResult queryIPResult = this.doQueryIP(this.list, ipResultList);
            QueryResult queryFilesResult = this.doQueryFiles(this.list, fileResultList);
            // rating reads both lists by position, with entry i belonging to log i, so it must run
            // after both lookups have filled them.
            this.rating(ipResultList, fileResultList);

            queryIPResult.merge(queryFilesResult); //merge results

            this.callback.done(queryIPResult);
        }

        private void rating(List<VirusTotalIPWrapper> ipList, List<VirusTotalFileWrapper> fileList)
        {
            //enrich all DDI log

            for (int i = 0; i < this.list.Count; i++)
            {
                // A null entry stands for a log whose lookup failed or had no input; ratingIP and
                // ratingFile turn it into 0.
                VirusTotalIPWrapper ipResult = ipList[i];
                VirusTotalFileWrapper fileResult = fileList[i];
                DDILog log = this.list[i];

                this.ratingIP(log, ipResult);
                this.ratingFile(log, fileResult);
            }
        }

        private void ratingIP(DDILog log, VirusTotalIPWrapper ipResult)
        {
            int l1 = 0;
            if (ipResult != null)
            {
                l1 = ipResult.DetectedSamples.Count;
            }
            // Capped at 10: for example, 3 detected samples give an IPRating of 3, and 25 give 10.
            l1 = l1 > 10 ? 10 : l1;

            log.IPRating = l1;
        }

        private void ratingFile(DDILog log, VirusTotalFileWrapper fileResult)
        {
            int l1 = 0;

            if (fileResult != null)
            {
                l1 = fileResult.Positives;
            }

            // Positives is capped the same way, so 12 positives give a FileRating of 10.
            l1 = l1 > 10 ? 10 : l1;

            log.FileRating = l1;
        }
    }
}
