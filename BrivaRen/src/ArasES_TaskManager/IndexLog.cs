using System.Collections.Generic;
using ArasES_Models;
using ElraBex;

namespace ArasES_TaskManager
{
    /// <summary>
    /// Ends the queue records of indexed documents. A document that failed stays InProgress:
    /// ESQueueCrawler puts its queue record back to NotStarted when it is outdated.
    /// </summary>
    public sealed class IndexLog
    {
        private const string ReindexMessage = "The item {0} of type '{1}' (queue record {2}) will be indexed again.";

        public static IndexLog Instance { get; } = new IndexLog();

        private SolrHelper _solrQueueHelper;

        /// <summary>
        /// Must run before the first removal; the scheduler calls it whenever the Solr URL changes.
        /// </summary>
        public void Init(SolrHelper solrQueueHelper)
        {
            _solrQueueHelper = solrQueueHelper;
        }

        /// <summary>
        /// Each record's delete is queued, then all of them go out in one SendSolrDelete call.
        /// </summary>
        public void RemoveIndexedQueueRecords(IEnumerable<Document> documents)
        {
            foreach (var document in documents)
            {
                _solrQueueHelper.Delete(document.sQueueId);
            }
            _solrQueueHelper.SendSolrDelete();
        }

        /// <summary>
        /// Only logs a warning; the queue record itself is left as it is.
        /// </summary>
        public void AddReindexIndexedQueueRecord(Document document)
        {
            ServiceLogger.Instance.WriteLogWarningMsg(string.Format(ReindexMessage, document.sId, document.sType, document.sQueueId));
        }

        public void AddReindexIndexedQueueRecords(IEnumerable<Document> documents)
        {
            foreach (var document in documents)
            {
                AddReindexIndexedQueueRecord(document);
            }
        }
    }
}
