/*
 * Drains a Solr-held indexing queue in repeated passes and pushes the results into Solr. Run reads
 * the paging and thread settings and the crawl filters. Each pass then gathers Add/Update,
 * AddRoot, Delete and DeleteRoot queue entries for each accepted item type into shared lists,
 * until a per-pass cap is reached. All adds are marked InProgress and processed through
 * onItemsAddCallback, then all deletes through onItemsDeleteCallback. The callbacks send the Solr
 * payloads and either clear the queue records in IndexLog or flag them for reindex, refreshing
 * StateLog counters. bIsRunning is checked between steps, so a stop request makes Run return
 * false.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using ElraBex;
using ArasES_Models;
using ArasES_Runtime;
using ArasES_TaskManager;
using static ArasES_TaskManager.AppConst;
using static ArasES_Models.IndexedQueueRecord;

#endregion

namespace BrivaRen {
    public class ESItemCrawler : Crawler {
        #region Constructor

        /// <summary>
        /// The lists start empty, so AreListReady stays false until Run loads the configuration.
        /// </summary>
        public ESItemCrawler(AppContext anAppContext) : base(anAppContext) {
            ItemTypes = new List<string>();
            Vaults = new List<string>();
            FileTypeIds = new List<string>();
            ProcessingTimeout = DefaultProcessingTimeout;
            _iItemsCount = 0;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Type names to crawl, as given by GetItemTypesList. A list holding only "*" accepts every
        /// non-file type (see IsItemTypeCorrect).
        /// </summary>
        protected List<string> ItemTypes { get; private set; }
        /// <summary>
        /// Passed to arasHelper.GetItemsToLoad when Add/Update documents are loaded.
        /// </summary>
        protected List<string> Vaults { get; private set; }
        /// <summary>
        /// Ids resolved from the configured file types, passed as a filter to
        /// GetNotStartedQueueRecords for Add/Update entries.
        /// </summary>
        protected List<string> FileTypeIds { get; private set; }
        /// <summary>
        /// Loaded from the workflow configuration in Run, starting from DefaultProcessingTimeout.
        /// </summary>
        protected int ProcessingTimeout { get; private set; }

        #endregion

        #region Log messages

        /// <summary>
        /// Arguments are the item count, the indexed type name and the operation.
        /// </summary>
        private const string GetItemsFromQueueMessage = "Get {0} items of type {1} (operation '{2}').";
        private const string _sAddedItemsMessage = "Added to Solr {0} items.";
        private const string _sRemovedItemsMessage = "Removed from Solr {0} items.";

        #endregion

        #region Fields

        /// <summary>
        /// Queue entries gathered in the current pass of Run, across all types. It is reset at the
        /// start of each pass, and it serves both as the cap check and as the loop condition.
        /// </summary>
        private int _iItemsCount;

        #endregion

        /// <summary>
        /// Decides whether a configured type's queue is crawled. File types are always rejected,
        /// even under "*". Example: ["*"] with "Part" gives true. ["Part","*"] with "Document"
        /// gives false, because the wildcard only counts when it is the sole entry.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods")]
        protected virtual bool IsItemTypeCorrect(List<string> lstItemTypes, string sItemType) {
            //  All file types will be loaded explicitly
            if (ArasHelper.IsFileType(sItemType))
                return false;

            if (lstItemTypes.Count == 1 && string.Equals(lstItemTypes.First(), "*"))
                return true;

            return lstItemTypes.Contains(sItemType);
        }

        /// <summary>
        /// Run exits with true when this is false, so an empty type list means nothing is crawled.
        /// Overrides can add further required lists.
        /// </summary>
        protected virtual bool AreListReady => ItemTypes.Count > 0;

        /// <summary>
        /// Returns true once a pass gathers nothing or no types are configured. Returns false
        /// whenever bIsRunning is cleared, whether by a stop request or by CheckSolrConnection.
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

            // Both settings are required: a missing key leaves value null, and int.Parse then
            // throws, as it does for non-numeric text.
            var value = string.Empty;
            context.workflowData.TryGetValue("paging", out value);
            _iPaging = int.Parse(value);

            context.workflowData.TryGetValue("threads_count", out value);
            _iThreadsCount = int.Parse(value);

            // Cap on entries gathered per pass across all types. Example: paging 50 and 4 threads
            // give at most 200.
            var iMaxItemsCount = _iPaging * _iThreadsCount;

            // Get configured Item types
            ItemTypes = GetItemTypesList(context);
            Vaults = GetVaultsList(context);
            ProcessingTimeout = GetProcessingTimeout(context);

            FileTypeIds = context.arasHelper.GetFileTypeIds(GetFileTypesList(context));

            if (!AreListReady) {
                context.WriteLogMsg("Depart", LogSeverity.Debug);
                bFinishedUpdate = true;
                return bFinishedUpdate;
            }

            var lstQueueRecordsToUpdate = new List<IndexedQueueRecord>();

            var itemsToIndex = new List<Document>();

            // One pass gathers entries, runs the add phase, then runs the delete phase. The loop
            // repeats until a pass finds nothing in any accepted queue.
            do {
                _iItemsCount = 0;

                // Types are visited in configuration order. Reaching the cap stops the pass early,
                // and the next pass starts again from the first type.
                foreach (var itemTypesConfig in context.searchConfiguration.lstUniqueConfiguration) {
                    if (!IsItemTypeCorrect(ItemTypes, itemTypesConfig.IndexedTypeName)) {
                        continue;
                    }

                    if (!bIsRunning) {
                        context.WriteLogMsg("Depart", LogSeverity.Debug);
                        bFinishedUpdate = false;
                        return bFinishedUpdate;
                    }

                    // Only the remaining capacity is requested. Example: cap 200 with 120 already
                    // gathered asks for at most 80.
                    var itemsToLoad = GetItemsToLoad(
                        itemTypesConfig,
                        context.searchConfiguration.IsRootItemType(itemTypesConfig.IndexedTypeName),
                        FileTypeIds,
                        iMaxItemsCount - _iItemsCount);

                    if (itemsToLoad.Count > 0) {
                        context.WriteLogMsg(
                            $"Received from Aras {itemsToLoad.Count} items of type {itemTypesConfig.IndexedTypeName} (operation 'Add').");

                        itemsToUpdate.AddRange(itemsToLoad);

                        _iItemsCount += itemsToLoad.Count;
                        // Only Add/Update and Delete entries raise the dashboard total. This
                        // matches the callbacks, which count only non-root items as processed.
                        _iDashboardCountToProcess += itemsToLoad.Count;

                        // The entries already live in itemsToUpdate, so the local list is no
                        // longer needed.
                        itemsToLoad.Clear();
                    }

                    if (_iItemsCount >= iMaxItemsCount) {
                        break;
                    }

                    if (!bIsRunning) {
                        context.WriteLogMsg("Depart", LogSeverity.Debug);
                        bFinishedUpdate = false;
                        return bFinishedUpdate;
                    }

                    // GetItems gives AddRoot documents an empty type, so isRootOperation treats
                    // them as root operations in the callback.
                    var rootItemsToAdd = GetItems(
                        itemTypesConfig.IndexedTypeName,
                        OperationTypes.AddRoot,
                        iMaxItemsCount - _iItemsCount);

                    if (rootItemsToAdd.Count > 0) {
                        itemsToAddRoot.AddRange(rootItemsToAdd);

                        context.WriteLogMsg(
                            string.Format(
                                GetItemsFromQueueMessage,
                                rootItemsToAdd.Count,
                                itemTypesConfig.IndexedTypeName,
                                OperationTypes.AddRoot));

                        _iItemsCount += rootItemsToAdd.Count;

                        rootItemsToAdd.Clear();
                    }

                    if (_iItemsCount >= iMaxItemsCount) {
                        break;
                    }

                    if (!bIsRunning) {
                        context.WriteLogMsg("Depart", LogSeverity.Debug);
                        bFinishedUpdate = false;
                        return bFinishedUpdate;
                    }

                    // This local list shadows the field of the same name, which is why the field
                    // is reached through this.
                    var itemsToDelete = GetItems(
                        itemTypesConfig.IndexedTypeName,
                        OperationTypes.Delete,
                        iMaxItemsCount - _iItemsCount);

                    if (itemsToDelete.Count > 0) {
                        this.itemsToDelete.AddRange(itemsToDelete);

                        context.WriteLogMsg(
                            string.Format(
                                GetItemsFromQueueMessage,
                                itemsToDelete.Count,
                                itemTypesConfig.IndexedTypeName,
                                OperationTypes.Delete));

                        _iItemsCount += itemsToDelete.Count;
                        _iDashboardCountToProcess += itemsToDelete.Count;

                        itemsToDelete.Clear();
                    }

                    if (_iItemsCount >= iMaxItemsCount) {
                        break;
                    }

                    if (!bIsRunning) {
                        context.WriteLogMsg("Depart", LogSeverity.Debug);
                        bFinishedUpdate = false;
                        return bFinishedUpdate;
                    }

                    var rootItemsToDelete = GetItems(
                        itemTypesConfig.IndexedTypeName,
                        OperationTypes.DeleteRoot,
                        iMaxItemsCount - _iItemsCount);

                    if (rootItemsToDelete.Count > 0) {
                        itemsToDeleteRoot.AddRange(rootItemsToDelete);

                        context.WriteLogMsg(
                            string.Format(
                                GetItemsFromQueueMessage,
                                rootItemsToDelete.Count,
                                itemTypesConfig.IndexedTypeName,
                                OperationTypes.DeleteRoot));

                        _iItemsCount += rootItemsToDelete.Count;

                        rootItemsToDelete.Clear();
                    }

                    if (_iItemsCount >= iMaxItemsCount) {
                        break;
                    }

                    // Publishes the dashboard counters after each fully scanned type, and again
                    // after the type loop ends.
                    StateLog.Instance.Add(_sId, _iDashboardCountToProcess, _iDashboardCountOfProcessed);
                }

                StateLog.Instance.Add(_sId, _iDashboardCountToProcess, _iDashboardCountOfProcessed);

                if (!bIsRunning) {
                    context.WriteLogMsg("Depart", LogSeverity.Debug);
                    bFinishedUpdate = false;
                    return bFinishedUpdate;
                }

                // Add phase: Add/Update and AddRoot documents are sent together, sharing one
                // callback that tells them apart by isRootOperation.
                lstQueueRecordsToUpdate.Clear();
                itemsToIndex.Clear();

                itemsToIndex.AddRange(itemsToUpdate);

                if (!bIsRunning) {
                    context.WriteLogMsg("Depart", LogSeverity.Debug);
                    bFinishedUpdate = false;
                    return bFinishedUpdate;
                }

                itemsToIndex.AddRange(itemsToAddRoot);

                if (itemsToIndex.Count > 0) {
                    // Moves the gathered queue records out of NotStarted before processing starts,
                    // so later passes do not gather them again.
                    lstQueueRecordsToUpdate.AddRange(createQueueRecordsToUpdate(itemsToIndex));

                    context.solrQueueHelper.UpdateQueueRecords(lstQueueRecordsToUpdate);
                    context.solrQueueHelper.SendSolrUpdate();

                    // Runs onItemsAddCallback over the documents and waits for it to finish, so
                    // deletes never start before the adds of the same pass are done.
                    startProcessing(itemsToIndex, onItemsAddCallback);
                    waitForProcessingCompletion();

                    context.WriteLogMsg(
                        string.Format(
                            _sAddedItemsMessage,
                            itemsToIndex.Count),
                        LogSeverity.Debug);

                    // Clears the shared lists so the next pass does not resend these items.
                    lstQueueRecordsToUpdate.Clear();
                    itemsToUpdate.Clear();
                    itemsToAddRoot.Clear();
                    itemsToIndex.Clear();
                }

                if (!bIsRunning) {
                    context.WriteLogMsg("Depart", LogSeverity.Debug);
                    bFinishedUpdate = false;
                    return bFinishedUpdate;
                }

                // Delete phase mirrors the add phase, sending Delete and DeleteRoot documents
                // through onItemsDeleteCallback.
                itemsToIndex.AddRange(itemsToDelete);

                if (!bIsRunning) {
                    context.WriteLogMsg("Depart", LogSeverity.Debug);
                    bFinishedUpdate = false;
                    return bFinishedUpdate;
                }

                itemsToIndex.AddRange(itemsToDeleteRoot);

                if (itemsToIndex.Count > 0) {
                    lstQueueRecordsToUpdate.AddRange(createQueueRecordsToUpdate(itemsToIndex));

                    context.solrQueueHelper.UpdateQueueRecords(lstQueueRecordsToUpdate);
                    context.solrQueueHelper.SendSolrUpdate();

                    startProcessing(itemsToIndex, onItemsDeleteCallback);
                    waitForProcessingCompletion();
                    context.WriteLogMsg(
                        string.Format(
                            _sRemovedItemsMessage,
                            itemsToIndex.Count),
                        LogSeverity.Debug);

                    lstQueueRecordsToUpdate.Clear();
                    itemsToDelete.Clear();
                    itemsToDeleteRoot.Clear();
                    itemsToIndex.Clear();
                }
            } while (_iItemsCount > 0);

            context.WriteLogMsg("Depart", LogSeverity.Debug);
            bIsRunning = false;
            return bFinishedUpdate;
        }

        /// <summary>
        /// Builds one Solr update per item in the batch and sends them in a single request.
        /// Non-root items are merged with their currently indexed properties when their type is
        /// non-versionable. The request result decides whether queue records are cleared or flagged
        /// for reindex.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0")]
        protected virtual void onItemsAddCallback(List<Document> items, int threadIndex, int indexOfLastItem) {
            var context = (WorkflowContext)appContext;

            if (!bIsRunning) {
                bFinishedUpdate = false;
                return;
            }

            // Select non-versionable Ids to check if we have such items indexed
            var lstCheckIds = items.Where(item => context.searchConfiguration.lstNonVersionableItemTypes.Contains(item.sType)
                                                  && !ArasHelper.IsFileType(item.sType)
                                                  && !isRootOperation(item))
                                   .Select(item => item.sId)
                                   .ToList();

            var lstIndexedItems = context.arasHelper.GetDocPropValues(context.solrHelper.GetSolrDocuments(lstCheckIds));

            // For versionable items create empty list of properties
            var lstEmptyProperties = new List<KeyValuePair<string, object>>();

            // Counts non-root items, which are the only ones that affect the dashboard counters.
            var iSkippableItems = 0;

            var documents = new List<string>();

            foreach (var item in items) {
                if (!isRootOperation(item)) {
                    // This is AddItem operation
                    var indexedItem = lstIndexedItems.Find(x => x.sId == item.sId);

                    // For versionable items indexedItem == null, that's why we send empty list of properties
                    documents.Add(AddItem(item, indexedItem != null ? indexedItem.lstProperties : lstEmptyProperties));

                    // AddRoot items are not counted here, matching Run, which adds only Add/Update
                    // and Delete counts to the dashboard total.
                    ++iSkippableItems;
                }
                else {
                    // This is AddRoot operation
                    documents.Add(AddItem(item));
                }
            }

            // One request carries the whole batch, so a failure affects every item in it.
            var bSendSolrUpdate = context.solrHelper.SendSolrUpdate(documents);

            if (bSendSolrUpdate) {
                IndexLog.Instance.RemoveIndexedQueueRecords(items);

                _iDashboardCountOfProcessed += iSkippableItems;
            }
            else {
                // On failure the records are flagged for reindex, and the pending dashboard total
                // is lowered so that processed never lags behind a total that will not be reached.
                IndexLog.Instance.AddReindexIndexedQueueRecords(items);

                _iDashboardCountToProcess -= iSkippableItems;
            }

            context.WriteLogMsg(
                string.Format(
                    sFinishedMessage,
                    _sId,
                    typeName,
                    threadIndex,
                    indexOfLastItem,
                    _iCountToProcess));

            StateLog.Instance.Add(_sId, _iDashboardCountToProcess, _iDashboardCountOfProcessed);
            // Counts every item, root ones included, unlike the dashboard counters.
            _iCountOfProcessed += items.Count;
        }

        /// <summary>
        /// Splits the batch into root and non-root payloads built by deleteItem. Root payloads go
        /// through SendSolrUpdate and non-root ones through SendSolrDelete. The queue records are
        /// cleared only if both requests succeed.
        /// </summary>
        private void onItemsDeleteCallback(List<Document> items, int threadIndex, int indexOfLastItem) {
            var context = (WorkflowContext)appContext;
            context.WriteLogMsg("Started", LogSeverity.Info);

            var iSkippableItems = 0;
            if (!bIsRunning) {
                bFinishedUpdate = false;
                return;
            }

            var rootDocumentsToDelete = new List<string>();
            var versionableDocumentsToDelete = new List<string>();

            foreach (var item in items) {
                var currentQueueId = deleteItem(item);
                if (!isRootOperation(item)) {
                    ++iSkippableItems;
                    versionableDocumentsToDelete.Add(currentQueueId);
                }
                else {
                    rootDocumentsToDelete.Add(currentQueueId);
                }
            }

            // The non-short-circuit & makes sure the delete request is sent even when the update
            // request fails. The result is true only if both succeed.
            var bSendOperationSuccess = context.solrHelper.SendSolrUpdate(rootDocumentsToDelete)
                & context.solrHelper.SendSolrDelete(versionableDocumentsToDelete);

            if (bSendOperationSuccess) {
                IndexLog.Instance.RemoveIndexedQueueRecords(items);

                _iDashboardCountOfProcessed += iSkippableItems;
            }
            else {
                IndexLog.Instance.AddReindexIndexedQueueRecords(items);

                _iDashboardCountToProcess -= iSkippableItems;
            }

            context.WriteLogMsg(
                string.Format(
                    sFinishedMessage,
                    _sId,
                    typeName,
                    threadIndex,
                    indexOfLastItem,
                    _iCountToProcess));

            StateLog.Instance.Add(_sId, _iDashboardCountToProcess, _iDashboardCountOfProcessed);
            _iCountOfProcessed += items.Count;
        }

        /// <summary>
        /// Fetches NotStarted Add/Update records and loads their documents from Aras. Records
        /// without a matching document are marked InProgress so the next fetch skips them. This
        /// repeats until some documents load, the queue is empty, or marking fails. Example: 10
        /// records but 7 documents marks 3 and returns 7. 10 records and 0 documents marks all 10,
        /// then fetches again.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods")]
        public List<Document> GetItemsToLoad(
            ItemTypeConfiguration configuration,
            bool isRoot,
            List<string> fileTypeIds,
            int count
        ) {
            var context = (WorkflowContext)appContext;
            var operationTypes = new List<OperationTypes> {
                OperationTypes.Add,
                OperationTypes.Update
            };
            List<IndexedQueueRecord> queueRecords;
            var documents = new List<Document>();

            do {
                queueRecords = context.solrQueueHelper
                                      .GetNotStartedQueueRecords(
                                          configuration.IndexedTypeName,
                                          operationTypes,
                                          count,
                                          fileTypeIds);

                // The loop only repeats when documents is empty, so this returns an empty list.
                if (queueRecords.Count == 0) {
                    return documents;
                }

                documents =
                    context.arasHelper.GetItemsToLoad(queueRecords, configuration, isRoot, Vaults);

                if (queueRecords.Count != documents.Count) {
                    context.WriteLogMsg(
                        string.Format(
                            CultureInfo.InvariantCulture,
                            "IndexedType '{0}'. Found {1} queue record(s) in Solr, received {2} item(s) from Aras.",
                            configuration.IndexedTypeName,
                            queueRecords.Count,
                            documents.Count),
                        LogSeverity.Warn);

                    // A record counts as loaded only when a document matches both its indexed id
                    // and its root id.
                    var queueRecordsToUpdate = queueRecords
                        .Where(
                            x => documents.Find(
                                    y => string.Equals(y.sId, x.IndexedId) &&
                                         string.Equals(y.sRootId, x.RootId)) == null)
                        .ToList();

                    var unprocessableQueueRecords = new List<IndexedQueueRecord>();
                    for (var i = 0; i < queueRecordsToUpdate.Count; i++) {
                        unprocessableQueueRecords.Add(
                            new IndexedQueueRecord(queueRecordsToUpdate[i].Id) {
                                Status = IndexedQueueRecord.Statuses.InProgress,
                                StartedOn = DateTime.UtcNow
                            });
                    }

                    context.solrQueueHelper.UpdateQueueRecords(unprocessableQueueRecords);
                    // Returning here stops the loop from fetching the same unmarked records again
                    // and again.
                    if (!context.solrQueueHelper.SendSolrUpdate()) {
                        context.WriteLogMsg(
                            string.Format(
                                CultureInfo.InvariantCulture,
                                "Unable to move {0} queue record(s) of type {1} from NotStarted to InProgress state.",
                                unprocessableQueueRecords.Count,
                                configuration.IndexedTypeName),
                            LogSeverity.Warn);
                        return documents;
                    }
                }
            } while (documents.Count == 0);

            return documents;
        }

        /// <summary>
        /// Builds documents straight from queue records, without calling Aras and without a
        /// file-type filter. The indexed type is kept only for Delete, so AddRoot and DeleteRoot
        /// documents get an empty type.
        /// </summary>
        private List<Document> GetItems(
            string itemType,
            OperationTypes operationType,
            int count) {
            var itemsToAdd = new List<Document>();
            var context = (WorkflowContext)appContext;

            var lstOpTypes = new List<OperationTypes> {
                operationType
            };

            var queueRecords
                = context.solrQueueHelper.GetNotStartedQueueRecords(itemType, lstOpTypes, count, null);

            foreach (var queueRecord in queueRecords) {
                var indexedType = operationType.Equals(OperationTypes.Delete) ? queueRecord.IndexedType : string.Empty;

                var document = new Document(queueRecord.IndexedId,
                    queueRecord.RootId,
                    queueRecord.Id,
                    indexedType,
                    queueRecord.RootType);

                itemsToAdd.Add(document);
            }

            return itemsToAdd;
        }

        /// <summary>
        /// Builds the update payload for a non-root item, passing its previously indexed properties
        /// (empty for versionable items).
        /// </summary>
        private string AddItem(Document item, List<KeyValuePair<string, object>> lstOldProperties) {
            return ((WorkflowContext)appContext).solrHelper.UpdateSet(item, lstOldProperties);
        }

        /// <summary>
        /// Builds the payload for a root operation, without any previous properties.
        /// </summary>
        protected string AddItem(Document item) {
            return ((WorkflowContext)appContext).solrHelper.AddRoot(item);
        }

        private string deleteItem(Document item) {
            var context = (WorkflowContext)appContext;

            // Chooses the root or non-root delete payload by the same empty-type rule the
            // callbacks use.
            return !isRootOperation(item) ? context.solrHelper.Delete(item) : context.solrHelper.DeleteRoot(item);
        }

        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        private List<IndexedQueueRecord> createQueueRecordsToUpdate(List<Document> items) {
            var lstRecords = new List<IndexedQueueRecord>();
            foreach (var item in items) {
                lstRecords.Add(new IndexedQueueRecord(item.sQueueId) {
                    Status = IndexedQueueRecord.Statuses.InProgress,
                    StartedOn = DateTime.UtcNow
                });
            }

            return lstRecords;
        }

        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0")]
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        protected bool isRootOperation(Document document) {
            return string.IsNullOrEmpty(document.sType);
        }
    }
}
