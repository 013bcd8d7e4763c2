/*
 * Removes from Solr any non-root item documents that have no root id. It walks each configured
 * non-root type except file types and logs how many were removed. The Solr connection is checked
 * first, and the stop flag before each type.
 */
#region

using System;
using ElraBex;
using ArasES_Runtime;
using ArasES_TaskManager;
using static ArasES_TaskManager.AppConst;

#endregion

namespace BrivaRen {
    public class ESSolrCleanerCrawler : Crawler, WorkflowInterface {
        #region Log messages

        /// <summary>
        /// Arguments are the number removed and the type name.
        /// </summary>
        private const string _sRemovedItemsMessage =
            "Removed from Solr {0} non-root items without root_id of type {1}.";

        #endregion

        public ESSolrCleanerCrawler(AppContext crawlContext) : base(crawlContext) {
        }

        /// <summary>
        /// Returns false if the Solr connection check or a stop request clears bIsRunning, and true
        /// after all types are handled.
        /// </summary>
        public override bool Run() {
            bIsRunning = true;
            bFinishedUpdate = true;

            var context = (WorkflowContext)appContext;
            context.workflowData.TryGetValue("id", out _sId);
            context.WriteLogMsg("Enter", LogSeverity.Debug);

            CheckSolrConnection(context);
            if (!bIsRunning) {
                context.WriteLogMsg("Depart", LogSeverity.Debug);
                bFinishedUpdate = false;
                return bFinishedUpdate;
            }

            foreach (var sTypeName in context.searchConfiguration.lstNonRootItemTypes) {
                if (!bIsRunning) {
                    context.WriteLogMsg("Depart", LogSeverity.Debug);
                    bFinishedUpdate = false;
                    return bFinishedUpdate;
                }

                // File types are skipped, as they are in the item crawler.
                if (!ArasHelper.IsFileType(sTypeName)) {
                    var iRemoved = context.solrHelper.RemoveItemsWithoutRoot(sTypeName);
                    // Only non-zero removals are logged.
                    if (iRemoved > 0) {
                        context.WriteLogMsg(string.Format(_sRemovedItemsMessage, iRemoved, sTypeName));
                    }
                }
            }

            context.WriteLogMsg("Depart", LogSeverity.Debug);
            bIsRunning = false;
            return bFinishedUpdate;
        }
    }
}
