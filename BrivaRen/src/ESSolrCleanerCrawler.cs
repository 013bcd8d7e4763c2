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

        private const string _sRemovedItemsMessage =
            "Removed from Solr {0} non-root items without root_id of type {1}.";

        #endregion

        public ESSolrCleanerCrawler(AppContext crawlContext) : base(crawlContext) {
        }

        public override bool Run() {
            bIsRunning = true;
            bFinishedUpdate = true;

            var sContext = (WorkflowContext)appContext;
            sContext.workflowData.TryGetValue("id", out _sId);
            sContext.WriteLogMsg("Enter", LogSeverity.Debug);

            CheckSolrConnection(sContext);
            if (!bIsRunning) {
                sContext.WriteLogMsg("Depart", LogSeverity.Debug);
                bFinishedUpdate = false;
                return bFinishedUpdate;
            }

            foreach (var sTypeName in sContext.searchConfiguration.lstNonRootItemTypes) {
                if (!bIsRunning) {
                    sContext.WriteLogMsg("Depart", LogSeverity.Debug);
                    bFinishedUpdate = false;
                    return bFinishedUpdate;
                }

                if (!ArasHelper.IsFileType(sTypeName)) {
                    var iRemoved = sContext.solrHelper.RemoveItemsWithoutRoot(sTypeName);
                    if (iRemoved > 0) {
                        sContext.WriteLogMsg(string.Format(_sRemovedItemsMessage, iRemoved, sTypeName));
                    }
                }
            }

            sContext.WriteLogMsg("Depart", LogSeverity.Debug);
            bIsRunning = false;
            return bFinishedUpdate;
        }
    }
}
