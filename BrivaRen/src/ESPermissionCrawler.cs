using ElraBex;
using ArasES_Models;
using ArasES_Runtime;
using ArasES_TaskManager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace BrivaRen
{
	public class ESPermissionCrawler : Crawler
	{
		private const string _sSetPermissionsMessage = "Set permissions in Solr for {0} items.";
		private const int InternalPaging = 100;

		public ESPermissionCrawler(AppContext anAppContext)
			: base(anAppContext)
		{
		}

		public override bool Run()
		{
			bIsRunning = true;
			bFinishedUpdate = true;

			WorkflowContext workflowContext = (WorkflowContext)appContext;

			// get id of crawler
			workflowContext.workflowData.TryGetValue("id", out _sId);
			workflowContext.WriteLogMsg("Enter", ArasES_TaskManager.AppConst.LogSeverity.Trace);

			CheckSolrConnection(workflowContext);
			if (bIsRunning == false)
			{
				workflowContext.WriteLogMsg("Depart", ArasES_TaskManager.AppConst.LogSeverity.Trace);
				bFinishedUpdate = false;
				return bFinishedUpdate;
			}

			calculateUserCodes();
			pushUsersDocumentsToSolr();
			// reload all groups to check unaccessibility of previous groups
			UserGroupsStorage.Instance.Reload();

			// Get paging
			string value = string.Empty;
			workflowContext.workflowData.TryGetValue("paging", out value);
			_iPaging = Int32.Parse(value);

			// Get threads count
			workflowContext.workflowData.TryGetValue("threads_count", out value);
			_iThreadsCount = Int32.Parse(value);

			int maxItemsCount = _iPaging * _iThreadsCount;

			// Get item types
			List<string> lstItemTypes = GetItemTypesList(workflowContext);
			if (lstItemTypes.Count == 0)
			{
				workflowContext.WriteLogMsg("Depart", ArasES_TaskManager.AppConst.LogSeverity.Trace);
				bFinishedUpdate = true;
				return bFinishedUpdate;
			}

			foreach (string itemType in lstItemTypes)
			{
				if (bIsRunning == false)
				{
					workflowContext.WriteLogMsg("Depart", ArasES_TaskManager.AppConst.LogSeverity.Trace);
					bFinishedUpdate = false;
					return bFinishedUpdate;
				}

				int totalItemsReceived = 0;
				int receivedItemsCount = 0;

				do
				{
					if (bIsRunning == false)
					{
						workflowContext.WriteLogMsg("Depart", ArasES_TaskManager.AppConst.LogSeverity.Trace);
						bFinishedUpdate = false;
						return bFinishedUpdate;
					}

					workflowContext.WriteLogMsg(String.Format("Search in Solr {0} items of type {1} (start index {2}).", maxItemsCount, itemType, totalItemsReceived), ArasES_TaskManager.AppConst.LogSeverity.Information);
					List<KeyValuePair<string, string>> sqPropertiesValues = new List<KeyValuePair<string, string>>
					{
						new KeyValuePair<string, string>("aes_doc_type", itemType)
					};
					List<Document> lstDocumentsFromSolr = workflowContext.arasHelper.GetDocPropValues(workflowContext.solrHelper.GetSolrDocuments("", sqPropertiesValues, string.Format("id,{0},{1}", "aes_doc_type", "aes_can_disc"), maxItemsCount, totalItemsReceived));
					receivedItemsCount = lstDocumentsFromSolr.Count;
					if (receivedItemsCount > 0)
					{
						workflowContext.WriteLogMsg(String.Format("Found in Solr {0} items of type {1} (start index {2}).", receivedItemsCount, itemType, totalItemsReceived), ArasES_TaskManager.AppConst.LogSeverity.Information);
						totalItemsReceived += receivedItemsCount;
						_iDashboardCountToProcess += receivedItemsCount;
						// prepare the data for the crawler's dashboard
						StateLog.Instance.Add(_sId, _iDashboardCountToProcess, _iDashboardCountOfProcessed);
						workflowContext.WriteLogMsg(String.Format("Started updating permissions for {0} items of type {1} in Solr.", receivedItemsCount, itemType), ArasES_TaskManager.AppConst.LogSeverity.Information);

						startProcessing(lstDocumentsFromSolr, onItemsAddCallback);
						waitForProcessingCompletion();
						workflowContext.WriteLogMsg(String.Format("Finished updating permissions for {0} items of type {1} in Solr.", receivedItemsCount, itemType), ArasES_TaskManager.AppConst.LogSeverity.Information);
					}
				}
				while (receivedItemsCount > 0);

				// prepare the data for the crawler's dashboard
				StateLog.Instance.Add(_sId, _iDashboardCountToProcess, _iDashboardCountOfProcessed);
			}

			removeObsoleteUserGroups(InternalPaging);

			// prepare the data for the crawler's dashboard
			StateLog.Instance.Add(_sId, _iDashboardCountToProcess, _iDashboardCountOfProcessed);
			workflowContext.WriteLogMsg("Depart", ArasES_TaskManager.AppConst.LogSeverity.Trace);
			bIsRunning = false;
			return bFinishedUpdate;
		}

#if CODE_ANALYSIS
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "bQueryResult")]
#endif
		private void onItemsAddCallback(List<Document> items, int threadIndex, int indexOfLastItem)
		{
			WorkflowContext workflowContext = (WorkflowContext)appContext;
			if (bIsRunning == false)
			{
				bFinishedUpdate = false;
				return;
			}
			string solrDocs = addItems(items);
			bool bQueryResult = false;
			int iCurrentRepeatNumber = 0;
			if (bIsRunning == false)
			{
				bFinishedUpdate = false;
				return;
			}
			do
			{
				bQueryResult = workflowContext.solrHelper.SendSolrUpdate(solrDocs, 1);
				iCurrentRepeatNumber++;
			} while (iCurrentRepeatNumber < MaxCountOfRepeats && !bQueryResult);

			if (!bQueryResult)
			{
				workflowContext.WriteLogMsg(String.Format("{0} {1} thread {2} couldn't update permisions from {3} to {4} (count of attempts: {5}, total count of permissions: {6}).", _sId, typeName, threadIndex, (indexOfLastItem - items.Count) + 1, indexOfLastItem, iCurrentRepeatNumber, _iCountToProcess), ArasES_TaskManager.AppConst.LogSeverity.Information);
			}
			// prepare the data for the crawler's dashboard
			Interlocked.Add(ref _iDashboardCountOfProcessed, items.Count);
			workflowContext.WriteLogMsg(String.Format(sFinishedMessage, _sId, typeName, threadIndex, indexOfLastItem, _iCountToProcess), ArasES_TaskManager.AppConst.LogSeverity.Information);
			StateLog.Instance.Add(_sId, _iDashboardCountToProcess, _iDashboardCountOfProcessed);
			Interlocked.Add(ref _iCountOfProcessed, items.Count);
		}

		private string addItems(List<Document> solrDocs)
		{
			WorkflowContext workflowContext = (WorkflowContext)appContext;
			StringBuilder sbSolrDocs = new StringBuilder();
			if (solrDocs == null)
			{
				return sbSolrDocs.ToString();
			}

			List<string> itemIds = new List<string>();
			string sType = "";
			if (solrDocs.Count > 0)
			{
				var type = (from x in solrDocs.First().lstProperties where String.Equals(x.Key, "aes_doc_type") select x.Value).FirstOrDefault();
				sType = type != null ? type.ToString() : "";
			}

			int paging = InternalPaging;
			int iStartIndex = 0;
			while (iStartIndex < solrDocs.Count)
			{
				if (iStartIndex + paging < solrDocs.Count)
				{
					paging = InternalPaging;
				}
				else
				{
					paging = solrDocs.Count - iStartIndex;
				}

				itemIds = solrDocs.GetRange(iStartIndex, paging).Select(item => item.sId).ToList();
				iStartIndex += paging;
				workflowContext.WriteLogMsg(string.Format("Started getting permissions for {0} items of type {1} from Aras.", paging, sType), ArasES_TaskManager.AppConst.LogSeverity.Information);
				List<Document> itemsUsersFromAras = workflowContext.arasHelper.GetPermissions(sType, 1, _iPaging, string.Join(",", itemIds));
				workflowContext.WriteLogMsg(string.Format("Received permissions for {0} items of type {1} from Aras.", paging, sType), ArasES_TaskManager.AppConst.LogSeverity.Information);
				foreach (Document itemUsersFromAras in itemsUsersFromAras)
				{
					Document itemUsersFromSolr = solrDocs.FirstOrDefault(x => x.EqualIds(itemUsersFromAras));
					if (itemUsersFromSolr != null)
					{
						int iPermissionFromSolr = Convert.ToInt32((from x in itemUsersFromSolr.lstProperties where String.Equals(x.Key, "aes_can_disc") select x.Value).FirstOrDefault());
						List<int> lstPermissionsToCalculate = (from p in itemUsersFromAras.lstProperties
															   where string.Equals(p.Key, "aes_can_disc")
															   select int.Parse(p.Value.ToString())).ToList();
						int iPermissionFromAras = UserGroupsStorage.Instance.GetGroupId(lstPermissionsToCalculate);
						if (iPermissionFromSolr != iPermissionFromAras)
						{
							itemUsersFromSolr.lstProperties.Clear();
							itemUsersFromSolr.AddProperty("aes_can_disc", iPermissionFromAras);
							sbSolrDocs.Append(workflowContext.solrHelper.ResetPermissions(itemUsersFromSolr));
						}
					}
				}
			}

			return sbSolrDocs.ToString();
		}

		private void calculateUserCodes()
		{
			RuntimeContext runtimeContext = (RuntimeContext)appContext;
			UsersStorage.Instance.Init(runtimeContext.solrQueueHelper);
			int UsersReceivedCount = 0;
			int startIndex = 0;
			int usersAddedInDictionary = 0;
			int totalUsersReceived = 0;
			do
			{
				runtimeContext.WriteLogMsg(string.Format("Started getting users from Solr."), AppConst.LogSeverity.Information);
				Dictionary<string, int> users = ArasHelper.GetUsersFromItem(runtimeContext.solrQueueHelper.GetUsers(UsersStorage.Instance.QueueTypeFieldName, UsersStorage.Instance.CodeFieldName, UsersStorage.Paging, startIndex), UsersStorage.Instance.CodeFieldName);
				UsersReceivedCount = users.Count;
				totalUsersReceived += UsersReceivedCount;
				
				runtimeContext.WriteLogMsg(string.Format("Received {0} users from Solr.", UsersReceivedCount), AppConst.LogSeverity.Information);
				startIndex += UsersStorage.Paging;

				foreach (KeyValuePair<string, int> user in users)
				{
					bool result = true;
					if (UsersStorage.Instance.GetCode(user.Key) == -1)
						result = UsersStorage.Instance.AddUser(user.Key, user.Value);
					if (!result)
						runtimeContext.WriteLogMsg(string.Format("Couldn't add to the dictionary a User with id={0} and code={1}.", user.Key, user.Value), AppConst.LogSeverity.Failure);
				}
			} while (UsersReceivedCount > 0);
			if (totalUsersReceived == 0)
			{
				UsersStorage.Instance.ClearUserCodes();
			}
			UsersStorage.Instance.CalculateTopCodeValue();
			List<string> usersTotalList = new List<string>
			{
				"World"
			};
			int pageNumber = 1;
			do
			{
				runtimeContext.WriteLogMsg(string.Format("Started getting users from Aras."), AppConst.LogSeverity.Information);
				usersTotalList.AddRange(runtimeContext.arasHelper.GetUsers(pageNumber, UsersStorage.Paging));
				UsersReceivedCount = usersTotalList.Count;
				runtimeContext.WriteLogMsg(string.Format("Received {0} users from Aras.", UsersReceivedCount), AppConst.LogSeverity.Information);
				usersAddedInDictionary = 0;
				pageNumber += 1;

				foreach (string userId in usersTotalList)
				{
					if (UsersStorage.Instance.GetCode(userId) == -1)
					{
						UsersStorage.Instance.TryCalcNewCode(userId);
						usersAddedInDictionary++;
					}
				}

				usersTotalList.Clear();
				if (usersAddedInDictionary > 0)
				{
					runtimeContext.WriteLogMsg(string.Format("Calculated codes for {0} users.", usersAddedInDictionary), AppConst.LogSeverity.Debug);
				}
			} while (UsersReceivedCount > 0);
		}

		private void pushUsersDocumentsToSolr()
		{
			RuntimeContext runtimeContext = (RuntimeContext)appContext;

			int UsersDocumentsToAddCount = 0;
			do
			{
				List<Document> UsersDocumentsListCopy = UsersStorage.Instance.FlushUsersDocuments();
				UsersDocumentsToAddCount = UsersDocumentsListCopy.Count;
				if (UsersDocumentsToAddCount > 0)
				{
					runtimeContext.WriteLogMsg(string.Format("Started adding {0} users to Solr.", UsersDocumentsToAddCount), AppConst.LogSeverity.Information);
					foreach (Document item in UsersDocumentsListCopy)
					{
						runtimeContext.solrQueueHelper.UpdateSet(item.sId, item.lstProperties);
					}

					if (runtimeContext.solrQueueHelper.SendSolrUpdate())
					{
						// we must clear docs only after confirmation that they all pushed into solr
						// because these docs can be added in the parallel thread during the sent request
						UsersStorage.Instance.PushTempUsers(UsersDocumentsListCopy);
						runtimeContext.WriteLogMsg(string.Format("Added {0} new users to Solr.", UsersDocumentsToAddCount), AppConst.LogSeverity.Information);
						UsersDocumentsListCopy.Clear();
					}
				}
			} while (UsersDocumentsToAddCount > 0);
		}

		private void removeObsoleteUserGroups(int pageSize = 100)
		{
			WorkflowContext workflowContext = (WorkflowContext)appContext;
			workflowContext.WriteLogMsg(String.Format("Started removing obsolete user groups in Solr."), AppConst.LogSeverity.Information);

			List<UserGroup> lstObsoleteUserGroups = new List<UserGroup>();
			List<UserGroup> listUserGroups = UserGroupsStorage.Instance.UserGroups.FindAll(x => !x.IsActive);

			if (listUserGroups.Any())
			{
				// Calculate obsolete user groups
				int iStartIndex = 0;
				do
				{
					int currentCount = (listUserGroups.Count - iStartIndex) > pageSize ? pageSize : (listUserGroups.Count - iStartIndex);
					lstObsoleteUserGroups.AddRange(workflowContext.solrHelper.GetObsoleteUserGroups(listUserGroups.GetRange(iStartIndex, currentCount)));
					iStartIndex += currentCount;
				} while (iStartIndex < listUserGroups.Count);

				// Remove obsolete user groups in storage and Solr
				UserGroupsStorage.Instance.RemoveUserGroups(lstObsoleteUserGroups);
			}

			workflowContext.WriteLogMsg(String.Format("Finished removing {0} obsolete user groups in Solr.", lstObsoleteUserGroups.Count), AppConst.LogSeverity.Information);
		}
	}
}
