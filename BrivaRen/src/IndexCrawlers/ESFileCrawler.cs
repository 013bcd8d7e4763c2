/*
 * Sends file items to File processors chosen per vault, and handles root operations by adding
 * their root ids to a batch of Solr updates. onItemsAddCallback groups a batch by vault and makes
 * repeated passes, sleeping between them, until every queue id is marked processed. Each file goes
 * through addFileItem, which asks FileProcessorsBalancer for a processor and writes the remaining
 * capacity back to FileProcessorsStorage. Root ids collected along the way are sent to Solr in one
 * update at the end. The outcome of that send decides whether root records leave IndexLog or are
 * marked for reindexing.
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
    public class ESFileCrawler : ESItemCrawler
    {
        /// <summary>
        /// Seconds to sleep after each full pass over the batch, giving busy File processors time
        /// to free capacity.
        /// </summary>
        private const int _iWaitForFreeFileProcessorPeriod = 10;

        /// <summary>
        /// Filled by addFileItem in this order: processor id, current agent instance power, current
        /// FP instance power, rate.
        /// </summary>
        private const string FILE_PROCESSOR_INFO = "File processor with id='{0}', "
            + "current instance power {1}, instance power {2} and rate='{3}' "
            + "has been selected.";

        public ESFileCrawler(AppContext anAppContext) : base(anAppContext) { }

        /// <summary>
        /// The configured type list is ignored: an item type counts as correct only when ArasHelper
        /// recognises it as a file type.
        /// </summary>
        protected override bool IsItemTypeCorrect(List<string> lstItemTypes, string sItemType)
        {
            return ArasHelper.IsFileType(sItemType);
        }

        /// <summary>
        /// The crawler can run when it has at least one file type id or at least one vault.
        /// </summary>
        protected override bool AreListReady
        {
            get { return FileTypeIds.Count > 0 || Vaults.Count > 0; }
        }

        /// <summary>
        /// Processes one batch and loops until every queue id in it is either added, given up on
        /// after retries, or handled as a root operation. Dashboard and state counters are updated
        /// only after that loop ends.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0")]
        protected override void onItemsAddCallback(List<Document> items, int threadIndex, int indexOfLastItem)
        {
            var ctx = (WorkflowContext)appContext;

            //Check if we have to break
            if (!bIsRunning) 
            {
                bFinishedUpdate = false; 
                return;
            }

            var success = false;
            var processedItemCount = 0;
            var fileOperationCount = 0;
            var timeoutErrorCount = 0;
            // Grouping by vault lets each group's processing stop at its first failure without
            // holding up the other vaults in the same pass.
            var groupedByVault = items.GroupBy(itm => itm.sVaultId);

            var processedItemIds = new List<string>();
            var rootIdsToIndex = new List<string>();
            // Counts failed attempts per item id (sId), not per queue id, and lives across passes
            // of the do loop.
            var retryTracker = new Dictionary<string, int>();

            // Each pass revisits only items whose queue id is not yet in processedItemIds. The
            // loop ends only when that list's count equals the batch size.
            do
            {
                foreach (var itemGroup in groupedByVault)
                {
                    //Get items that haven't been processed yet
                    var itemsToProcess = itemGroup.Where(
                        itm => !processedItemIds.Contains(itm.sQueueId));

                    // Reset per vault group, so a failure in one vault does not block the next
                    // one.
                    success = true;

                    //Add each file separately, so we can control if quota for the File processor has been filled
                    foreach (var item in itemsToProcess)
                    {
                        if (!isRootOperation(item))
                        {
                            //when several files fail to add, skip other file processor requests
                            if (!success)
                            {
                                break;
                            }

                            // A false result covers both a missing or full File processor and a
                            // stop request (bIsRunning false) inside addFileItem.
                            success = addFileItem(item);

                            if (success)
                            {
                                //Increment counter
                                processedItemCount++;

                                if (!String.IsNullOrEmpty(item.sRootId))
                                {
                                    // UpdateAdd returns a string that is queued for the single
                                    // SendSolrUpdate call after the loop. Nothing is sent per item
                                    // here.
                                    rootIdsToIndex.Add(
                                        ctx.solrHelper.UpdateAdd(item.sRootId, "aes_branch_ids", item.sId, true));
                                }

                                //mark queueRecord as processed
                                processedItemIds.Add(item.sQueueId);
                            }
                            else
                            {
                                //retry a failed file several times, then mark it for reindexing
                                if (retryTracker.ContainsKey(item.sId))
                                {
                                    // With MaxCountOfRepeats = 3, for example, the first failure
                                    // sets the count to 1 and later failures raise it to 2 and
                                    // then 3. At the next failure 3 is not below 3, so the item is
                                    // sent for reindexing. Breaking leaves the rest of the group
                                    // for the next pass.
                                    if (retryTracker[item.sId] < MaxCountOfRepeats)
                                    {
                                        retryTracker[item.sId]++;
                                        break;
                                    }
                                    else
                                    {
                                        // Giving up still marks the queue id processed, so the
                                        // outer loop can finish. The item is subtracted from the
                                        // dashboard's to-process count below.
                                        IndexLog.Instance.AddReindexIndexedQueueRecord(item);
                                        timeoutErrorCount++;
                                        //mark queueRecord as processed
                                        processedItemIds.Add(item.sQueueId);
                                    }
                                }
                                else
                                {
                                    // First failure: no break here, but success is now false, so
                                    // the next non-root item in this group breaks out.
                                    retryTracker[item.sId] = 1;
                                }
                            }
                        }
                        else
                        {
                            // Root operations bypass the File processor and retry logic: AddItem's
                            // result joins the Solr update batch and the item is processed at
                            // once.
                            rootIdsToIndex.Add(AddItem(item));

                            //mark queueRecord as processed
                            processedItemIds.Add(item.sQueueId);

                            fileOperationCount++;
                        }
                    }
                }

                // The sleep also runs after the final pass, so every call takes at least this many
                // seconds.
                AppSleep.ForSeconds(_iWaitForFreeFileProcessorPeriod);
            } while (processedItemIds.Count != items.Count);

            if (rootIdsToIndex.Count > 0)
            {
                // Root records are removed from or re-queued in IndexLog as a group, based on this
                // one send result.
                bool sendOk = ctx.solrHelper.SendSolrUpdate(rootIdsToIndex);

                //Remove root records from the log on success, otherwise mark them for reindexing
                var rootItems = items.Where(itm => isRootOperation(itm));
                if (sendOk)
                {
                    IndexLog.Instance.RemoveIndexedQueueRecords(rootItems);
                }
                else
                {
                    IndexLog.Instance.AddReindexIndexedQueueRecords(rootItems);
                }
            }

            //Increment Dashboard counters
            _iDashboardCountOfProcessed += processedItemCount;
            // Items that exhausted their retries are dropped from the to-process total, while
            // successes raise the processed total.
            _iDashboardCountToProcess -= timeoutErrorCount;

            ctx.WriteLogMsg(String.Format(sFinishedMessage, _sId, typeName, threadIndex, indexOfLastItem, _iCountToProcess), AppConst.LogSeverity.Info, "onItemsAddCallback");
            // _iCountOfProcessed below grows by the whole batch size, including items given up on.
            StateLog.Instance.Add(_sId, _iDashboardCountToProcess, _iDashboardCountOfProcessed);

            //Increment counter
            _iCountOfProcessed += items.Count;
        }

        /// <summary>
        /// Returns true only when a processor was found and accepted the file. The processor's
        /// stored power is updated either way once a request is made.
        /// </summary>
        private bool addFileItem(ArasES_Models.Document item)
        {
            var ctx = (WorkflowContext)appContext;

            //Check if we have to break
            if (!bIsRunning) 
            {
                bFinishedUpdate = false; 
                return false;
            }

            var bOk = false;

            // A null result means no processor is available for this vault, and false is returned
            // without a request.
            var fileProcessor = FileProcessorsBalancer.Instance.GetFileProcessor(item.sVaultId);
            if (fileProcessor != null)
            {
                //found an available File processor that can accept requests
                ctx.WriteLogMsg(string.Format(FILE_PROCESSOR_INFO,
                                        fileProcessor.Id,
                                        fileProcessor.CurrentAgentInstancePower,
                                        fileProcessor.CurrentFPInstancePower,
                                        fileProcessor.Rate),
                                        AppConst.LogSeverity.Info, "addFileItem");

                //do the request; a negative result means the File processor is not available
                var quotaUsed = ctx.fileProcessorHelper.AddFile(item, fileProcessor.Url);

                // A negative result from AddFile stores -1 as the current power, keeping the
                // maximum as the second value.
                if (quotaUsed < 0)
                {
                    FileProcessorsStorage.Instance.SetInstancePower(fileProcessor.Id, -1, fileProcessor.MaxInstancePower);
                }
                else
                {
                    //remaining capacity of the File processor
                    var remainQuota = fileProcessor.MaxInstancePower - quotaUsed;

                    // Example: MaxInstancePower 10 and quotaUsed 4 give 6, stored as both values
                    // passed to SetInstancePower.
                    FileProcessorsStorage.Instance.SetInstancePower(fileProcessor.Id, remainQuota, remainQuota);

                    bOk = true;
                }
            }

            return bOk;
        }
    }
}
