/*
 * Starts the service executable as its own mono process, and drives TaskManager rounds against a
 * local Solr process and a copied innovator.xml database. Each test builds these through a fresh
 * Stands and disposes it at the end. Crawler state is read in two places: ES_CrawlerState items
 * through Stands.State, and the process-wide CrawlersStates.Instance, which tests clear with
 * Remove first so an entry from an earlier test does not carry over. Commands are sent by editing
 * next_action and then calling RunRound. A run that ends in the background is awaited by polling
 * ca_finish with Stands.WaitFor.
 */
using System;
using System.Diagnostics;
using System.IO;
using ArasES_Models;
using ArasES_TaskManager;
using ElraBex;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The start and the scheduler of BrivaRen.exe on the stand-ins.
    /// </summary>
    public class SchedulerTests
    {
        [Fact]
        public void TheStartEndsOnTheRefusedLicence()
        {
            // The old log is deleted first, so the Contains check can only match text written by
            // this start; File.Delete does nothing when the file is absent.
            string log = Path.Combine(Stands.Bin, "service.log");
            File.Delete(log);
            string root = Stands.Bin;
            // Climbs from the bin folder until a directory holding ArasES.slnx is found, and the
            // process runs there. If no ancestor has it, root becomes null and Path.Combine
            // throws.
            while (!File.Exists(Path.Combine(root, "ArasES.slnx")))
            {
                // TrimEnd matters when the path ends in a separator: GetDirectoryName("/a/bin/")
                // gives "/a/bin", the same folder, while "/a/bin" gives "/a".
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }
            // The executable path is quoted so that a path with spaces reaches mono as one
            // argument.
            var start = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Stands.Bin, "BrivaRen.exe") + "\"") { UseShellExecute = false, WorkingDirectory = root });
            // WaitForExit returns false after 60 seconds, so a process that never ends fails the
            // test instead of hanging it.
            Assert.True(start.WaitForExit(60000));
            Assert.Equal(1, start.ExitCode);
            Assert.Contains("Aras.EnterpriseSearch license hasn't activated.", File.ReadAllText(log));
        }

        [Fact]
        public void ARoundRunsTheAssignedCleanerAndUpdatesItsStateAndTheAgentState()
        {
            using (var stands = new Stands())
            {
                // D1 links to root P1, while D2 has no aes_root_ids; after the round only D2 is
                // gone, and both remaining documents keep their aes_doc_type.
                stands.Seed(Stands.Doc("P1", "Part"), Stands.Doc("D1", "Document", "aes_root_ids", "P1"), Stands.Doc("D2", "Document"));
                // Clearing the singleton entry lets the final check show that a finished run
                // leaves CrawlerStateEmpty, not a value from an earlier test.
                CrawlersStates.Instance.Remove("CR_CLEAN");
                stands.Agent().RunRound();
                // RunRound returns before the crawler finishes, so the stored ca_finish is polled
                // until it is filled.
                Stands.WaitFor(() => stands.State("CR_CLEAN", "ca_finish") != string.Empty);
                Assert.Null(stands.Values("D2", "id"));
                Assert.Equal(new[] { "Document" }, stands.Values("D1", "aes_doc_type"));
                Assert.Equal(new[] { "Part" }, stands.Values("P1", "aes_doc_type"));
                Assert.Equal(" ", stands.State("CR_CLEAN", "current_action"));
                Assert.Equal("1", stands.State("CR_CLEAN", "is_iteration_finished"));
                Assert.Equal("0", stands.State("CR_CLEAN", "has_errors"));
                Assert.NotEqual(string.Empty, stands.State("CR_CLEAN", "ca_start"));
                Assert.NotEqual(string.Empty, stands.Get("ES_AgentState", "source_id", "AGENT").getProperty("last_update", string.Empty));
                Assert.Equal(CrawlersStates.CrawlerStateEmpty, CrawlersStates.Instance.Get("CR_CLEAN"));
            }
        }

        [Fact]
        public void ARunningCrawlerPausesResumesAndStops()
        {
            // Without the file processor, the Solr process gets only its port as an argument.
            using (var stands = new Stands(withFileProcessor: false))
            {
                SolrHelper solr = stands.Solr();
                solr.AddQueueRecord(new IndexedQueueRecord { IndexedId = "FL1", IndexedType = "File", RootId = "P1", RootType = "Part", FileTypeId = "FT_TXT",
                    Status = IndexedQueueRecord.Statuses.NotStarted, OperationType = IndexedQueueRecord.OperationTypes.Add });
                Assert.True(solr.SendSolrUpdate());
                // The same TaskManager is kept for the later rounds, so each command reaches the
                // agent that started CR_FILE.
                TaskManager agent = stands.Start("CR_FILE");
                Assert.Equal("Run", stands.State("CR_FILE", "current_action"));

                // Each command is stored in next_action and applied by the next round; right after
                // that round the singleton already holds the command's name.
                foreach (var command in new[] { "Pause", "Resume" })
                {
                    stands.Edit("ES_CrawlerState", stands.Get("ES_CrawlerState", "source_id", "CR_FILE").getID(), "next_action", command);
                    agent.RunRound();
                    Assert.Equal(command, CrawlersStates.Instance.Get("CR_FILE"));
                }
                // The stored current_action goes back to Run only later, so it is polled rather
                // than asserted at once.
                Stands.WaitFor(() => stands.State("CR_FILE", "current_action") == "Run");
                Assert.Equal("Run", CrawlersStates.Instance.Get("CR_FILE"));

                stands.Edit("ES_CrawlerState", stands.Get("ES_CrawlerState", "source_id", "CR_FILE").getID(), "next_action", "Stop current iteration");
                agent.RunRound();
                Stands.WaitFor(() => stands.State("CR_FILE", "ca_finish") != string.Empty);
                // A stopped iteration ends with is_iteration_finished "0", unlike the completed
                // clean run, which stores "1".
                Assert.Equal("0", stands.State("CR_FILE", "is_iteration_finished"));
            }
        }

        [Fact]
        public void TheBalancerPicksAnAvailableProcessorOfTheVault()
        {
            using (var stands = new Stands())
            {
                // Fills the storage singleton from the processors registered in Solr; the balancer
                // then chooses among them.
                FileProcessorsStorage.Instance.Reload(stands.Solr(), new FileProcessorHelper(stands.Logger, stands.SolrUrl, "admin", "hash", "db"));
                FileProcessor processor = FileProcessorsBalancer.Instance.GetFileProcessor("V1");
                // 4 is the power the Solr process was started with for vault V1.
                Assert.Equal(4, processor.CurrentFPInstancePower);
                Assert.Null(FileProcessorsBalancer.Instance.GetFileProcessor("V2"));
                // With the current power set to -1, the V1 processor no longer counts as
                // available, so the balancer finds none.
                FileProcessorsStorage.Instance.SetInstancePower(processor.Id, -1, processor.MaxInstancePower);
                Assert.Null(FileProcessorsBalancer.Instance.GetFileProcessor("V1"));
            }
        }
    }
}
