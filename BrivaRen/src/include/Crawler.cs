using ElraBex;
using ArasES_Models;
using ArasES_Runtime;
using ArasES_TaskManager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace BrivaRen
{
	public abstract class Crawler : ArasES_Runtime.WorkflowInterface
	{
		private const int CheckCrawlerStatePeriod = 30;
		protected const int CheckThreadPeriod = 2;
		protected const int DefaultProcessingTimeout = 90;
		protected const int MaxCountOfRepeats = 5;
		protected const char chValueSeparatorSymbol = ',';
		protected const string sStarSymbol = "*";
		protected const char chNotLikeSymbol = '-';
		protected const string sFinishedMessage = "{0} {1} thread {2} finished {3} from {4}.";
		protected const string sStartedMessage = "{0} {1} thread {2} started processing {3} from {4}";
		protected delegate void OnThreadStart(List<Document> items, int threadIndex, int indexOfLastItem);

		// properties
		public AppContext appContext
		{
			get { return _appContext; }
			set { _appContext = value; }
		}

		public bool bIsRunning
		{
			get
			{
				if (_bIsRunning == true)
				{
					return checkCrawlerState();
				}
				return _bIsRunning;
			}

			set { _bIsRunning = value; }
		}

		public bool bFinishedUpdate
		{
			get { return _bFinishedUpdate; }
			set { _bFinishedUpdate = value; }
		}

		// Fields
		protected AppContext _appContext;
		protected bool _bFinishedUpdate;
		protected bool _bIsRunning;
		protected List<Thread> _lstThreads;
		protected int _iCountToProcess;
		protected int _iCountOfProcessed;
#if CODE_ANALYSIS
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "sId")]
#endif
		protected string _sId;
		protected int _iPaging;
		protected int _iThreadsCount;
		protected string typeName;
		protected int _iDashboardCountToProcess;
		protected int _iDashboardCountOfProcessed;
		protected List<Document> itemsToUpdate;
		protected List<Document> itemsToAddRoot;
		protected List<Document> itemsToDelete;
		protected List<Document> itemsToDeleteRoot;

		// Contstructors
		protected Crawler(AppContext anAppContext)
		{
			_appContext = anAppContext;
			_lstThreads = new List<Thread>();
			_iCountToProcess = 0;
			_iCountOfProcessed = 0;
			_iDashboardCountToProcess = 0;
			_iDashboardCountOfProcessed = 0;
			itemsToUpdate = new List<Document>();
			itemsToAddRoot = new List<Document>();
			itemsToDelete = new List<Document>();
			itemsToDeleteRoot = new List<Document>();
			typeName = GetType().Name;
		}

		// Methods
		public abstract bool Run();

#if CODE_ANALYSIS
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods")]
#endif
		protected void startProcessing(List<Document> items, OnThreadStart onThreadStartCallback)
		{
			if (_iPaging < 1)
			{
				_iPaging = 100;
			}
			if (_iThreadsCount < 1)
			{
				_iThreadsCount = 1;
			}
			_lstThreads.Clear();
			_iCountToProcess = items.Count;
			_iCountOfProcessed = 0;

			int iStartIndex = 0;
			while (iStartIndex < items.Count)
			{
				int iCount;
				if (iStartIndex + _iPaging < items.Count)
				{
					iCount = _iPaging;
				}
				else
				{
					iCount = items.Count - iStartIndex;
				}

				if (_lstThreads.Count < _iThreadsCount)
				{
					// The thread is not outside the limits
					Thread objThread = startNewThread(onThreadStartCallback, items, iStartIndex, iCount, _lstThreads.Count + 1);
					_lstThreads.Add(objThread);
					iStartIndex += iCount;
				}
				else
				{
					// Check if a thread is not running
					bool isThreadStarted = false;
					for (int i = 0; i < _lstThreads.Count; i++)
					{
						if (Equals(_lstThreads[i].ThreadState, ThreadState.Stopped))
						{
							_lstThreads[i] = startNewThread(onThreadStartCallback, items, iStartIndex, iCount, i + 1);
							iStartIndex += iCount;
							isThreadStarted = true;
							break;
						}
					}
					if (!isThreadStarted)
					{
						AppSleep.ForSeconds(CheckThreadPeriod);
					}
				}
			}
		}

		protected void waitForProcessingCompletion()
		{
			while (_iCountToProcess > _iCountOfProcessed && _bIsRunning)
			{
				AppSleep.ForSeconds(CheckThreadPeriod);
			}
		}

		private Thread startNewThread(OnThreadStart onThreadStartCallback, List<Document> items, int i, int count, int threadIndex)
		{
			Thread objThread =
				new Thread(
					() => onThreadStart(onThreadStartCallback, items, i, count, threadIndex)
				);
			objThread.Start();
			return objThread;
		}

		private void onThreadStart(OnThreadStart onThreadStartCallback, List<Document> items, int i, int count, int threadIndex)
		{
			try
			{
				appContext.WriteLogMsg(String.Format(sStartedMessage, _sId, typeName, threadIndex, i + 1, _iCountToProcess), ArasES_TaskManager.AppConst.LogSeverity.Information);
				List<Document> itemsToProcess = items.GetRange(i, count);
				onThreadStartCallback(itemsToProcess, threadIndex, i + count);
			}
			catch (Exception ex)
			{
				appContext.WriteLogMsg(String.Format("{0} Source: {1} StackTrace: {2} ID: {3} Type: {4} Thread index: {5} Index of first item: {6} Count: {7} Full count items in array: {8} Count of processed: {9} Count to process: {10}", ex.Message, ex.Source, ex.StackTrace, _sId, typeName, threadIndex, i, count, items.Count, _iCountOfProcessed, _iCountToProcess), ArasES_TaskManager.AppConst.LogSeverity.Failure);
			}
		}

		private bool checkCrawlerState()
		{
			// prepare the data for the crawler's dashboard
			StateLog.Instance.Add(_sId, _iDashboardCountToProcess, _iDashboardCountOfProcessed);

			ArasHelper anArasHelper = ((RuntimeContext)appContext).arasHelper;
			CrawlersStates crawlersStates = ((RuntimeContext)appContext).crawlersStates;
			bool bCheckCrawlerState = true;

			while (bCheckCrawlerState == true)
			{
				bCheckCrawlerState = false;
				String sCrawlerState = crawlersStates.Get(_sId);

				switch (sCrawlerState)
				{
				case "Pause":
					{
						bCheckCrawlerState = true;
						AppSleep.ForSeconds(CheckCrawlerStatePeriod);
						continue;
					}

				case "Resume":
					{
						// we need to check the state again b/c it may be changed since the previous step
						sCrawlerState = crawlersStates.Get(_sId);
						if (!String.Equals(sCrawlerState, "Resume"))
						{
							continue;
						}

						anArasHelper.ImmediatelyUpdateCrawlerState(_sId, "Run", " ");
						crawlersStates.Set(_sId, "Run", null);

						continue;
					}

				case "Restart":
				case "New":
				case "Stop current iteration":
					{
						_bIsRunning = false;
						break;
					}

				default:
					{
						continue;
					}
				}
			}

			return _bIsRunning;
		}

#if CODE_ANALYSIS
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods")]
#endif
		protected void CheckSolrConnection(WorkflowContext workflowContext)
		{
			if (workflowContext.solrHelper.bIsReady == false)
			{
				// Move the crawler state to "New"
				workflowContext.crawlersStates.Set(_sId, "New", null);

				// Stop the search
				_bIsRunning = false;
			}
		}

#if CODE_ANALYSIS
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods")]
#endif
		protected static List<string> GetItemTypesList(WorkflowContext workflowContext)
		{
			string sItemTypes = string.Empty;
			workflowContext.workflowData.TryGetValue("ItemTypes", out sItemTypes);
			List<string> lstItemTypesToProcess = new List<string>();
			if (!string.IsNullOrEmpty(sItemTypes))
			{
				int iIndexOfExceptionChar = sItemTypes.IndexOf(chNotLikeSymbol);
				if (iIndexOfExceptionChar == 0)
				{
					iIndexOfExceptionChar++;
					sItemTypes = sItemTypes.Substring(iIndexOfExceptionChar, sItemTypes.Length - iIndexOfExceptionChar);
					List<string> lstIncorrectItemTypes = new List<string>(sItemTypes.Split(chValueSeparatorSymbol));
					lstItemTypesToProcess = new List<string>(workflowContext.searchConfiguration.lstItemTypes);
					lstItemTypesToProcess.RemoveAll(delegate (string x) { return lstIncorrectItemTypes.Contains(x); });
				}
				else
				{
					if (String.Equals(sItemTypes, sStarSymbol))
					{
						return workflowContext.searchConfiguration.lstItemTypes;
					}
					lstItemTypesToProcess = new List<string>(sItemTypes.Split(chValueSeparatorSymbol));
				}
			}
			return lstItemTypesToProcess;
		}

#if CODE_ANALYSIS
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods")]
#endif
		protected static List<string> GetVaultsList(WorkflowContext workflowContext)
		{
			string sVaults = string.Empty;
			workflowContext.workflowData.TryGetValue("Vaults", out sVaults);
			List<string> lstVaults = new List<string>();
			if (!string.IsNullOrEmpty(sVaults))
			{
				string[] vaults = sVaults.Split(',');
				foreach (string vault in vaults)
				{
					if (string.Equals(vault, sStarSymbol))
					{
						lstVaults.Add(vault);
						break; // no need to analize the further items - all vaults will be added
					}
					string sVaultId = workflowContext.arasHelper.GetVaultId(vault);
					if (!string.IsNullOrEmpty(sVaultId))
					{
						lstVaults.Add(sVaultId);
					}
				}
			}
			return lstVaults;
		}

#if CODE_ANALYSIS
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods")]
#endif
		protected static List<string> GetFileTypesList(WorkflowContext workflowContext)
		{
			string sTypes = string.Empty;
			workflowContext.workflowData.TryGetValue("Types", out sTypes);
			List<string> lstItemTypesToProcess = new List<string>();
			if (!string.IsNullOrEmpty(sTypes))
			{
				lstItemTypesToProcess = new List<string>(sTypes.Split(chValueSeparatorSymbol));
			}
			return lstItemTypesToProcess;
		}

#if CODE_ANALYSIS
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "0")]
#endif
		protected static int GetProcessingTimeout(WorkflowContext workflowContext)
		{
			int processingTimeout;
			string sProcessingTimeout;
			workflowContext.workflowData.TryGetValue("ProcessingTimeout", out sProcessingTimeout);

			if (!String.IsNullOrEmpty(sProcessingTimeout) && Int32.TryParse(sProcessingTimeout, out processingTimeout))
			{
				return processingTimeout;
			}

			return DefaultProcessingTimeout;
		}
	}
}
