/*
 * Builds index queue records in Solr from Aras items, then moves them through their statuses. Run
 * reads the crawler id and page size from the workflow data and checks the Solr connection. For
 * each root configuration whose type is selected, FillQueue pages through root items and their
 * child items, deciding per item whether it needs an add, an update or a branch change record. Run
 * then marks preparing records InProgress per configured type and once for all types. Next it
 * copies queue records held in Aras into Solr and returns timed-out InProgress records to
 * NotStarted. Each stage stops early if a SendSolrUpdate call fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using ElraBex;
using ArasES_Models;
using ArasES_Runtime;
using ArasES_TaskManager;

namespace BrivaRen
{
    public class ESQueueCrawler : Crawler
    {
        private const string _sConfigurationIsEmptyError = "Search configuration is empty.";
        private const string _sProcessingStartedMessage = "Started processing items of type {0}.";
        private const string _sProcessingFinishedMessage = "Processed {0} items of type {1}.";

        /// <summary>
        /// Item types this run is limited to, read from the workflow context at the start of Run.
        /// </summary>
        protected List<string>  ItemTypes { get; private set; }

        public ESQueueCrawler(AppContext anAppContext) : base(anAppContext) { }

        /// <summary>
        /// A list holding only "*" matches every type. A "*" among other entries is compared
        /// literally, and an empty list matches nothing.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods")]
        protected virtual bool IsItemTypeCorrect(List<string> lstItemTypes, string sItemType) 
        {
            if (lstItemTypes.Count == 1 && string.Equals(lstItemTypes.First(), "*"))
            {
                return true;
            }
            return lstItemTypes.Contains(sItemType);
        }

        /// <summary>
        /// Returns bFinishedUpdate, which is true unless the run stopped early because bIsRunning
        /// was false.
        /// </summary>
        public override bool Run()
        {
            bIsRunning = true;
            bFinishedUpdate = true;

            var ctx = (WorkflowContext)appContext;

            ctx.workflowData.TryGetValue("id", out _sId);
            var sPaging = string.Empty;
            ctx.workflowData.TryGetValue("paging", out sPaging);
            // TryGetValue leaves sPaging null when the key is missing, and int.Parse then throws,
            // as it does for non-numeric text.
            _iPaging = int.Parse(sPaging);

            ItemTypes = GetItemTypesList(ctx);

            ctx.WriteLogMsg("Enter", AppConst.LogSeverity.Verbose, "Run");

            // bIsRunning is checked right after this call, so if the connection check clears it,
            // the run ends here and returns false.
            CheckSolrConnection(ctx);
            if (!bIsRunning)
            {
                ctx.WriteLogMsg("Depart", AppConst.LogSeverity.Verbose, "Run");
                bFinishedUpdate = false;
                return bFinishedUpdate;
            }

            //Log an error, if search configuration is empty
            if (ctx.searchConfiguration.lstItemTypes.Count == 0) {
                // An empty type list is only logged. The run still goes on to fill and process the
                // queue.
                ctx.WriteLogMsg(_sConfigurationIsEmptyError, AppConst.LogSeverity.Fatal, "Run");
            }

            //Fill the Queue
            foreach (var rootConfiguration in ctx.searchConfiguration.lstRootConfiguration) 
            {
                // Root configurations not selected by ItemTypes are skipped entirely, children
                // included.
                if (!IsItemTypeCorrect(ItemTypes, rootConfiguration.IndexedTypeName))
                {
                    continue;
                }

                if (!bIsRunning) {
                    ctx.WriteLogMsg("Depart", AppConst.LogSeverity.Verbose, "Run");
                    bFinishedUpdate = false;
                    return bFinishedUpdate;
                }
                ctx.WriteLogMsg(string.Format(_sProcessingStartedMessage, rootConfiguration.IndexedTypeName), AppConst.LogSeverity.Info, "Run");
                var itemCount = FillQueue(rootConfiguration, _iPaging);
                ctx.WriteLogMsg(string.Format(_sProcessingFinishedMessage, itemCount, rootConfiguration.IndexedTypeName), AppConst.LogSeverity.Info, "Run");
                // Both dashboard counters grow by the number FillQueue reports.
                _iDashboardCountToProcess += itemCount;
                _iDashboardCountOfProcessed += itemCount;
                StateLog.Instance.Add(_sId, _iDashboardCountToProcess, _iDashboardCountOfProcessed);
            }

            //Index items of the prepared queue records
            foreach(var strItemType in ctx.searchConfiguration.lstItemTypes)
            {
                // Indexes preparing records per configured item type first, which also triggers
                // arasHelper.IndexItems for their ids.
                RunIndexing(strItemType, _iPaging);
            }
            // A final pass with no type picks up the remaining preparing records and only changes
            // their status.
            RunIndexing(paging: _iPaging);

            // Runs after indexing, so records moved here from Aras are not marked InProgress in
            // this run.
            MoveInnovatorQueueRecordsToSolr();

            // Resets records left InProgress past DefaultProcessingTimeout, in pages of 1000.
            ProcessOutdatedQueueRecords(1000);

            StateLog.Instance.Add(_sId, _iDashboardCountToProcess, _iDashboardCountOfProcessed);

            ctx.WriteLogMsg("Depart", AppConst.LogSeverity.Verbose, "Run");

            // Cleared before returning so callbacks see the crawler as stopped.
            bIsRunning = false;

            return bFinishedUpdate;
        }

        /// <summary>
        /// Returns how many root RootAdd/RootUpdate records and child records were queued. If an
        /// exception occurs, it is logged, the remaining pages are abandoned and the count reached
        /// so far is returned.
        /// </summary>
        private int FillQueue(ItemTypeConfiguration rootConfiguration, int pageSize = 1000)
        {
            var ctx = (WorkflowContext)appContext;

            var countItems = 0;
            var rootItemType = rootConfiguration.IndexedTypeName;
            var countRecords = 0;
            // ResetOn works as a threshold: an item indexed before it is treated as if it had
            // never been indexed.
            var syncedOn = rootConfiguration.ResetOn;
            var rootIds = new List<string>();
            var newQueueRecords = new List<IndexedQueueRecord>();
            try
            {
                var curPage = 1;
                // Pages start at 1 and continue until GetItemsToIndex returns an empty page. Root
                // records are saved before their children are examined.
                do
                {
                    rootIds.Clear();
                    var needReIndex = false;
                    var hasJustModifiedItems = false;

                    // Both flags above are reset per page. Everything inside the page's child
                    // loops works on this page's rootIds.
                    var rootItems = ctx.arasHelper.GetItemsToIndex(rootItemType, curPage, pageSize, syncedOn);
                    countRecords = rootItems.Count;

                    if (rootItems.Count > 0)
                    {
                        ctx.WriteLogMsg(string.Format("Started Queue iteration for the {0} ItemType (processing {1} items).", rootItemType, countRecords), "FillQueue");

                        var existQueueRecords = new List<IndexedQueueRecord>();

                        // For unique configurations no existing records are looked up, so a new
                        // item is always a RootAdd.
                        if (!rootConfiguration.IsUnique)
                        {
                            existQueueRecords = ctx.solrQueueHelper.QueueRecordsExist(
                                rootItems.Select(x => x.Id).ToList());
                        }

                        for (int i = 0; i < rootItems.Count; i++)
                        {
                            var rootItem = rootItems[i];
                            var rootId = rootItem.Id;

                            rootIds.Add(rootId);

                            var queueRecord = new IndexedQueueRecord();
                            queueRecord.RootId = rootId;
                            queueRecord.RootType = rootItemType;
                            queueRecord.IndexedId = rootId;
                            queueRecord.IndexedType = rootItemType;
                            queueRecord.Status = IndexedQueueRecord.Statuses.Pending;

                            var itemIndexedOn = rootItem.IndexedOn;
                            // Example: ResetOn 10:00 and IndexedOn 09:00 give Compare > 0, so the
                            // item is handled as new. If it already has a queue record and the
                            // configuration is not unique, it gets a BranchChange instead.
                            if (!itemIndexedOn.HasValue ||
                                syncedOn.HasValue && itemIndexedOn.HasValue && DateTime.Compare(syncedOn.Value, itemIndexedOn.Value) > 0)
                            {
                                if (!rootConfiguration.IsUnique &&
                                    existQueueRecords.Exists(x => string.Equals(x.IndexedId, rootId)))
                                {
                                    queueRecord.OperationType = IndexedQueueRecord.OperationTypes.BranchChange;
                                }
                                else
                                {
                                    queueRecord.OperationType = IndexedQueueRecord.OperationTypes.RootAdd;
                                    needReIndex = true;
                                }
                            }
                            else
                            {
                                // Example: IndexedOn 11:00 and ModifiedOn 12:00 give a RootUpdate.
                                // Every already-indexed root sets hasJustModifiedItems, even
                                // without a newer modification.
                                var itemModifiedOn = rootItem.ModifiedOn;
                                if (itemModifiedOn.HasValue && itemIndexedOn.HasValue 
                                    && DateTime.Compare(itemModifiedOn.Value, itemIndexedOn.Value) > 0)
                                {
                                    queueRecord.OperationType = IndexedQueueRecord.OperationTypes.RootUpdate;
                                }
                                hasJustModifiedItems = true;
                            }
                            // Only records with an operation other than Undefined are queued.
                            // countItems then counts root adds and updates, but not branch
                            // changes.
                            if (queueRecord.OperationType != IndexedQueueRecord.OperationTypes.Undefined)
                            {
                                newQueueRecords.Add(queueRecord);
                            }
                            if (queueRecord.OperationType == IndexedQueueRecord.OperationTypes.RootAdd ||
                                queueRecord.OperationType == IndexedQueueRecord.OperationTypes.RootUpdate)
                            {
                                countItems++;
                            }
                        }

                        // Root records are stored and committed before any child record, and the
                        // list is reused for the children.
                        ctx.solrQueueHelper.AddQueueRecords(newQueueRecords);
                        ctx.solrQueueHelper.SendSolrUpdate();
                        newQueueRecords.Clear();

                        var processedIds = new List<string>();

                        //Form queue records for each Child Item
                        foreach (var curItemTypeConfiguration in rootConfiguration.IndexedTypes)
                        {
                            var childItemType = curItemTypeConfiguration.IndexedTypeName;
                            var isFile = ArasHelper.IsFileType(childItemType);

                            // File children are limited to file type ids matching the configured
                            // extensions. Other child types pass null.
                            var fileTypeIds = isFile ? ctx.arasHelper.GetFileTypeIds(rootConfiguration.FileExtensions) : null;

                            //Skip processing File items, if none of their file types match the configuration
                            if (isFile && fileTypeIds.Count == 0)
                            {
                                continue;
                            }

                            // Children of every root on the current page are fetched in one call;
                            // each child carries the RootId it belongs to.
                            var childItems = ctx.arasHelper.GetChildItems(rootItemType, rootIds, childItemType, fileTypeIds);

                            existQueueRecords.Clear();

                            // Unique child configurations leave existQueueRecords empty after the
                            // Clear above.
                            if (!curItemTypeConfiguration.IsUnique)
                            {
                                existQueueRecords = ctx.solrQueueHelper.QueueRecordsExist(
                                    childItems.Select(x => x.Id).ToList());
                            }

                            for (int i = 0; i < childItems.Count; i++)
                            {
                                var childItem = childItems[i];
                                var rootId = childItem.RootId;
                                var childItemId = childItem.Id;
                                var fileTypeId = childItem.FileTypeId;

                                // File children without a file type id are skipped entirely, with
                                // no record and no branch change check.
                                if (!isFile || !string.IsNullOrEmpty(fileTypeId))
                                {
                                    var queueRecord = new IndexedQueueRecord();
                                    queueRecord.RootId = rootId;
                                    queueRecord.RootType = rootItemType;
                                    queueRecord.IndexedId = childItemId;
                                    queueRecord.IndexedType = childItemType;
                                    queueRecord.FileTypeId = fileTypeId;
                                    queueRecord.Status = IndexedQueueRecord.Statuses.Pending;

                                    var indexedOn = childItem.IndexedOn;
                                    // Already-indexed files are never classified, so a file gets
                                    // no RootUpdate here. It can still get a BranchChange below.
                                    if (!isFile || (isFile && !indexedOn.HasValue))
                                    {
                                        if (!indexedOn.HasValue ||
                                            syncedOn.HasValue && indexedOn.HasValue && DateTime.Compare(syncedOn.Value, indexedOn.Value) > 0)
                                        {
                                            if (curItemTypeConfiguration.IsUnique)
                                            {
                                                queueRecord.OperationType = IndexedQueueRecord.OperationTypes.RootAdd;
                                            }
                                            else if (existQueueRecords.Exists(x => string.Equals(x.IndexedId, childItemId)))
                                            {
                                                // A non-unique child that already has a queue record
                                                // gets no operation of its own, only the
                                                // BranchChange request below.
                                                needReIndex = true;
                                            }
                                            else
                                            {
                                                queueRecord.OperationType = IndexedQueueRecord.OperationTypes.RootAdd;
                                            }
                                        }
                                        else
                                        {
                                            var modifiedOn = childItem.ModifiedOn;
                                            if (modifiedOn.HasValue && indexedOn.HasValue 
                                                && DateTime.Compare(modifiedOn.Value, indexedOn.Value) > 0)
                                            {
                                                queueRecord.OperationType = IndexedQueueRecord.OperationTypes.RootUpdate;
                                            }
                                        }
                                    }
                                    // A RootAdd clears both flags. They otherwise carry over from
                                    // the root pass and from earlier children on this page.
                                    if (queueRecord.OperationType == IndexedQueueRecord.OperationTypes.RootAdd)
                                    {
                                        needReIndex = false;
                                        hasJustModifiedItems = false;
                                    }
                                    if (queueRecord.OperationType != IndexedQueueRecord.OperationTypes.Undefined)
                                    {
                                        // Within one child type, a repeated child id (seen under
                                        // another root) is queued once. Later occurrences ask for
                                        // a BranchChange instead.
                                        if (processedIds.Find(x => x == childItemId) == null)
                                        {
                                            newQueueRecords.Add(queueRecord);
                                            processedIds.Add(childItemId);
                                            countItems++;
                                        }
                                        else
                                        {
                                            needReIndex = true;
                                        }
                                    }

                                    // The Solr lookup is made only when nothing else requires a
                                    // branch change and hasJustModifiedItems is set. It checks
                                    // whether the child's aes_root_ids already contain this root.
                                    if (needReIndex || (hasJustModifiedItems && !ctx.solrHelper.IsMultiValueExist(childItemId, "aes_root_ids", rootId)))
                                    {
                                        var queueReRecord = new IndexedQueueRecord();
                                        queueReRecord.RootId = rootId;
                                        queueReRecord.RootType = rootItemType;
                                        queueReRecord.IndexedId = childItemId;
                                        queueReRecord.IndexedType = childItemType;
                                        queueReRecord.Status = IndexedQueueRecord.Statuses.Pending;
                                        queueReRecord.OperationType = IndexedQueueRecord.OperationTypes.BranchChange;

                                        // A BranchChange is skipped when an existing record has
                                        // the same child and root. For unique types
                                        // existQueueRecords is empty, so this check never skips.
                                        if (!existQueueRecords.Exists(x => x.OperationType == IndexedQueueRecord.OperationTypes.BranchChange 
                                            && string.Equals(x.IndexedId, childItemId) 
                                            && string.Equals(x.RootId, rootId)))
                                        {
                                            newQueueRecords.Add(queueReRecord);
                                        }
                                    }
                                }
                            }
                            // Duplicate detection is per child type, so the same id under another
                            // child type is queued again.
                            processedIds.Clear();
                        }
                        if (newQueueRecords.Count > 0)
                        {
                            ctx.solrQueueHelper.AddQueueRecords(newQueueRecords);
                            ctx.solrQueueHelper.SendSolrUpdate();

                            newQueueRecords.Clear();
                        }

                        ctx.WriteLogMsg(string.Format("Finished Queue iteration for the {0} ItemType. Added {1} items to ES Index Queue.", rootItemType, countItems), AppConst.LogSeverity.Info, "FillQueue");
                    }
                    curPage++;
                } while (countRecords > 0);
            }
            catch (Exception ex)
            {
                // Only the message is logged. Records added to newQueueRecords but not yet sent
                // are dropped.
                ctx.WriteLogMsg(ex.Message, AppConst.LogSeverity.Error, "FillQueue");
            }
            return countItems;
        }

        /// <summary>
        /// An empty indexedType fetches preparing records of any type and only marks them
        /// InProgress, without calling IndexItems.
        /// </summary>
        private void RunIndexing(string indexedType = "", int paging = 1000)
        {
            var ctx = (WorkflowContext)appContext;

            List<IndexedQueueRecord> queueItems;
            do
            {
                queueItems = string.IsNullOrEmpty(indexedType) ? ctx.solrQueueHelper.GetPreparingQueueRecords(paging) :
                    ctx.solrQueueHelper.GetPreparingQueueRecords(indexedType, paging);

                if (queueItems.Count > 0)
                {
                    if (!string.IsNullOrEmpty(indexedType))
                    {
                        // Records without an IndexedId are still marked InProgress, but are left
                        // out of the IndexItems call.
                        var ids = queueItems.Select(x => x.IndexedId).Where(x => !string.IsNullOrEmpty(x)).ToList();

                        if (ids.Count > 0)
                        {
                            ctx.arasHelper.IndexItems(indexedType, ids);
                        }
                    }

                    foreach (var queueRecord in queueItems)
                    {
                        // A new record with only the id and status is sent, so just the status
                        // changes.
                        ctx.solrQueueHelper.UpdateQueueRecord(new IndexedQueueRecord(queueRecord.Id)
                        {
                            Status = IndexedQueueRecord.Statuses.InProgress
                        });
                    }

                    // The loop ends on an empty page or on a failed send, which leaves the
                    // remaining records unchanged.
                    if (!ctx.solrQueueHelper.SendSolrUpdate())
                    {
                        break;
                    }
                }
            } while (queueItems.Count > 0);
        }

        /// <summary>
        /// Moves queue records stored in Aras into the Solr queue in pages of 1000.
        /// </summary>
        private void MoveInnovatorQueueRecordsToSolr()
        {
            var ctx = (WorkflowContext)appContext;

            List<IndexedQueueRecord> documents;
            do
            {
                documents = ctx.arasHelper.GetQueueRecords(1000);
                if (documents.Count > 0)
                {
                    ctx.solrQueueHelper.AddQueueRecords(documents);
                    if (!ctx.solrQueueHelper.SendSolrUpdate())
                    {
                        break;
                    }
                    // Records are removed from Aras only after Solr accepted them. A failed send
                    // stops the loop with those records still in Aras.
                    ctx.arasHelper.RemoveQueueRecords(documents);
                }
            } while (documents.Count > 0);
        }

        /// <summary>
        /// Returns records stuck InProgress longer than DefaultProcessingTimeout to NotStarted,
        /// page by page, until none are left or a send fails.
        /// </summary>
        private void ProcessOutdatedQueueRecords(int paging = 1000)
        {
            var ctx = (WorkflowContext)appContext;

            List<IndexedQueueRecord> queueItems;
            do
            {
                queueItems = ctx.solrQueueHelper.GetOutdatedInProgressQueueRecords(DefaultProcessingTimeout, paging);

                if (queueItems.Count > 0)
                {
                    foreach (var queueRecord in queueItems)
                    {
                        ctx.solrQueueHelper.UpdateQueueRecord(new IndexedQueueRecord(queueRecord.Id)
                        {
                            Status = IndexedQueueRecord.Statuses.NotStarted
                        });
                    }

                    if (!ctx.solrQueueHelper.SendSolrUpdate())
                    {
                        break;
                    }
                }
            } while (queueItems.Count > 0);
        }
    }
}
