/*
 * Runs the scheduler rounds on the caller's thread and each crawler run on a thread of its own. A
 * round reloads the file processors, re-inits the shared storages when the Solr URL changes,
 * copies Innovator's commands into CrawlersStates, starts due crawlers with a fresh
 * WorkflowContext, drops vanished crawlers, then sends the flushed StateLog counts and the logs.
 * Crawler threads share CrawlersStates and the ArasHelper with the round, while _dictThreads is
 * touched only by RunRound and startCrawler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using ArasES_Models;
using ArasES_Runtime;
using ElraBex;

namespace ArasES_TaskManager
{
    /// <summary>
    /// The agent's scheduler. Each round sends the heartbeat, obeys the commands set in the crawlers' states in Innovator,
    /// starts in a thread of its own each crawler of this agent whose time has come, and sends the crawlers' states and logs.
    /// </summary>
    public class TaskManager
    {
        private const string ParametersSeparator = ";";
        private const char ParameterValueSeparator = ':';

        private readonly Delegate _logger;
        private readonly ArasHelper _arasHelper;
        private readonly CrawlersStates _crawlersStates;
        private readonly string _sAgentId;
        private readonly string _sLogin;
        private readonly string _sPasswordHash;
        private readonly string _sDatabase;
        /// <summary>
        /// Maps a crawler id to its last thread; a finished thread stays here until a new start
        /// replaces it or the crawler leaves the scenario list.
        /// </summary>
        private readonly Dictionary<string, Thread> _dictThreads;
        /// <summary>
        /// Starts null, so the first round that gets a URL inits IndexLog and UserGroupsStorage.
        /// </summary>
        private string _sSolrUrl;

        public TaskManager(Delegate logger, ArasHelper arasHelper, string sAgentId, string sLogin, string sPasswordHash, string sDatabase)
        {
            _logger = logger;
            _arasHelper = arasHelper;
            _crawlersStates = CrawlersStates.Instance;
            _sAgentId = sAgentId;
            _sLogin = sLogin;
            _sPasswordHash = sPasswordHash;
            _sDatabase = sDatabase;
            _dictThreads = new Dictionary<string, Thread>();
        }

        public void RunRound()
        {
            _arasHelper.UpdateAgentState(_sAgentId);

            string sSolrUrl = _arasHelper.GetVariableValue(ArasHelper.UrlVariableName);
            var fileProcessorHelper = new FileProcessorHelper(_logger, sSolrUrl, _sLogin, _sPasswordHash, _sDatabase);
            FileProcessorsStorage.Instance.Reload(new SolrHelper(_logger, sSolrUrl), fileProcessorHelper);

            // the shared storages keep a Solr helper of their own, made anew only when the Solr URL changes;
            // UsersStorage gets its helper from the permission crawler, which alone uses it
            if (sSolrUrl != _sSolrUrl)
            {
                _sSolrUrl = sSolrUrl;
                var storageHelper = new SolrHelper(_logger, sSolrUrl);
                IndexLog.Instance.Init(storageHelper);
                UserGroupsStorage.Instance.Init(storageHelper);
            }

            List<ScenarioElement> lstScenarios = _arasHelper.GetAgentScenarios(_sAgentId);
            foreach (var scenario in lstScenarios)
            {
                if (!string.IsNullOrEmpty(scenario.sNextAction))
                {
                    _arasHelper.ImmediatelyUpdateCrawlerState(scenario.Id, scenario.sNextAction, CrawlersStates.CrawlerStateEmpty);
                    // The command lands in CrawlersStates before the start check below, so New or
                    // Restart starts an idle crawler in this same round.
                    _crawlersStates.Set(scenario.Id, scenario.sNextAction);
                }

                string sState = _crawlersStates.Get(scenario.Id);
                // A thread whose Run has returned is no longer alive, so its crawler may start
                // again; a live one is never started twice.
                bool bIsRunning = _dictThreads.ContainsKey(scenario.Id) && _dictThreads[scenario.Id].IsAlive;
                if (!bIsRunning && (sState == CrawlersStates.CrawlerStateNew || sState == CrawlersStates.CrawlerStateRestart
                    || _crawlersStates.IsTimeToStart(scenario.Id, scenario.iPeriod)))
                {
                    // Each start builds a new context, so SearchConfiguration is reloaded from
                    // Innovator and the run gets Solr helpers of its own.
                    startCrawler(scenario, createContext(scenario, sSolrUrl, fileProcessorHelper));
                }
            }

            // a crawler that is no longer active stops, as its state reads "New"
            foreach (var sId in _dictThreads.Keys.Where(x => !lstScenarios.Exists(s => s.Id == x)).ToList())
            {
                // The keys are copied by ToList so entries can be removed inside the loop; a
                // thread still alive stays and is checked again next round, with its state removed
                // again.
                _crawlersStates.Remove(sId);
                if (!_dictThreads[sId].IsAlive)
                {
                    _dictThreads.Remove(sId);
                }
            }

            // Only counts added since the last round are sent, as Flush removes what it returns.
            _arasHelper.UpdateCrawlerState(StateLog.Instance.Flush());
            ServiceLogger.Instance.PushLogs();
        }

        private WorkflowContext createContext(ScenarioElement scenario, string sSolrUrl, FileProcessorHelper fileProcessorHelper)
        {
            var dictWorkflowData = new Dictionary<string, string>
            {
                { "id", scenario.Id },
                { "paging", scenario.iPaging.ToString() },
                { "threads_count", scenario.iThreads.ToString() }
            };
            foreach (var sParameter in scenario.sParameters.Split(new[] { ParametersSeparator }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] arrParameter = sParameter.Split(new[] { ParameterValueSeparator }, 2);
                // Later entries overwrite earlier ones and also the built-in id, paging and
                // threads_count, since the dictionary indexer replaces values.
                dictWorkflowData[arrParameter[0].Trim()] = arrParameter.Length > 1 ? arrParameter[1].Trim() : string.Empty;
            }

            var context = new WorkflowContext
            {
                workflowData = dictWorkflowData,
                arasHelper = _arasHelper,
                crawlersStates = _crawlersStates,
                solrQueueHelper = new SolrHelper(_logger, sSolrUrl),
                solrHelper = new SolrHelper(_logger, sSolrUrl),
                searchConfiguration = new SearchConfiguration(_arasHelper),
                fileProcessorHelper = fileProcessorHelper
            };
            return context;
        }

        private void startCrawler(ScenarioElement scenario, WorkflowContext context)
        {
            DateTime dtStart = DateTime.UtcNow;
            // The Run state is set before the thread exists, so runCrawler's check at its end
            // finds it unless the state was changed meanwhile.
            _crawlersStates.Set(scenario.Id, CrawlersStates.CrawlerStateRun, dtStart);
            _arasHelper.ImmediatelyUpdateCrawlerState(scenario.Id, CrawlersStates.CrawlerStateRun, CrawlersStates.CrawlerStateEmpty,
                dtStart, null, false, true, false);

            var thread = new Thread(() => runCrawler(scenario, context, dtStart));
            _dictThreads[scenario.Id] = thread;
            thread.Start();
        }

        private void runCrawler(ScenarioElement scenario, WorkflowContext context, DateTime dtStart)
        {
            bool bIsIterationFinished = false;
            bool bHasErrors = false;
            try
            {
                // Loads the type "<assembly>.<runtime name>" from the named assembly; for example,
                // assembly Crawlers and runtime FileCrawler give Crawlers.FileCrawler. A missing
                // type throws.
                Type crawlerType = Assembly.Load(scenario.sAssemblyName).GetType(scenario.sAssemblyName + "." + scenario.sRuntimeName, true);
                // The type needs a constructor that takes the WorkflowContext and must implement
                // WorkflowInterface; otherwise the exception is caught below.
                var crawler = (WorkflowInterface)Activator.CreateInstance(crawlerType, context);
                bIsIterationFinished = crawler.Run();
            }
            catch (Exception exception)
            {
                // Any failure counts as an error run, with bIsIterationFinished left false.
                bHasErrors = true;
                context.WriteLogMsg(string.Format("{0} {1}: {2}", scenario.sRuntimeName, scenario.Id, exception), AppConst.LogSeverity.Error);
            }

            // Only Run is cleared, so a state set during the run, such as a command copied in by a
            // round, survives for the next round; Innovator gets an empty state either way.
            if (_crawlersStates.Get(scenario.Id) == CrawlersStates.CrawlerStateRun)
            {
                _crawlersStates.Set(scenario.Id, CrawlersStates.CrawlerStateEmpty);
            }
            _arasHelper.ImmediatelyUpdateCrawlerState(scenario.Id, CrawlersStates.CrawlerStateEmpty, CrawlersStates.CrawlerStateEmpty,
                dtStart, DateTime.UtcNow, bIsIterationFinished, false, bHasErrors);
        }
    }
}
