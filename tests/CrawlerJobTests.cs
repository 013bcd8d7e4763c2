/*
 * Runs each crawler job through Stands on seeded Innovator and Solr data, then reads the outcome
 * back from Solr's queue and documents and from Innovator. The record helper builds queue records,
 * queue writes them to Solr and commits them, and queued reads them back as sorted one-line
 * strings, so a whole queue state can be compared as one array. Each test seeds the data, runs one
 * crawler by its id, and then checks the fields, the queue lines and the crawler state it expects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArasES_Models;
using ElraBex;
using Xunit;
using static ArasES_Models.IndexedQueueRecord;

namespace Tests
{
    /// <summary>
    /// Each crawler job, run by the scheduler on seeded stand-ins, read back from Solr and Innovator.
    /// </summary>
    public class CrawlerJobTests
    {
        /// <summary>
        /// rootId defaults to P1, of type Part, so most records hang under that root; the record's
        /// own Id is not set.
        /// </summary>
        private static IndexedQueueRecord record(string id, string type, Statuses status, OperationTypes operation, string rootId = "P1")
        {
            return new IndexedQueueRecord { IndexedId = id, IndexedType = type, RootId = rootId, RootType = "Part", Status = status, OperationType = operation };
        }

        private static void queue(Stands stands, params IndexedQueueRecord[] records)
        {
            SolrHelper solr = stands.Solr();
            // AddQueueRecords only collects the records; SendSolrUpdate must succeed before later
            // reads can see them, and the assertion fails the test at once if Solr refuses.
            solr.AddQueueRecords(records.ToList());
            Assert.True(solr.SendSolrUpdate());
        }

        private static List<string> queued(Stands stands, params string[] ids)
        {
            // Each line joins IndexedId, IndexedType, RootId, Status, OperationType and FileTypeId
            // with spaces; Trim drops the trailing space when there is no file type, giving "P4
            // Part P1 InProgress Add". The sort makes the result independent of Solr's order, and
            // ids that are not queued simply don't appear.
            return stands.Solr().QueueRecordsExist(ids.ToList())
                .Select(x => string.Join(" ", x.IndexedId, x.IndexedType, x.RootId, x.Status, x.OperationType, x.FileTypeId).Trim()).OrderBy(x => x).ToList();
        }

        [Fact]
        public void TheQueueCrawlerFillsTheQueueAndMovesInnovatorsQueue()
        {
            using (var stands = new Stands())
            {
                var outdated = record("P7", "Part", Statuses.InProgress, OperationTypes.Add);
                // P7 is InProgress with a start two hours back, so the run treats it as outdated
                // and sets it back to NotStarted.
                outdated.StartedOn = DateTime.UtcNow.AddHours(-2);
                // P4 is Preparing; after the run it is expected to be InProgress.
                queue(stands, outdated, record("P4", "Part", Statuses.Preparing, OperationTypes.Add));
                stands.Run("CR_QUEUE");
                // Innovator's queue records D1 and FL1 are copied as New; P1, D1 and FL1 get a
                // Pending RootAdd, and P2 a Pending RootUpdate. FL3 is queried but is not expected
                // in the queue.
                Assert.Equal(new[]
                {
                    "D1 Document P1 New AddRoot",
                    "D1 Document P1 Pending RootAdd",
                    "FL1 File P1 New Add FT_TXT",
                    "FL1 File P1 Pending RootAdd FT_TXT",
                    "P1 Part P1 Pending RootAdd",
                    "P2 Part P2 Pending RootUpdate",
                    "P4 Part P1 InProgress Add",
                    "P7 Part P1 NotStarted Add"
                }, queued(stands, "P1", "P2", "D1", "FL1", "FL3", "P4", "P7"));
                // Innovator's own queue is emptied once its records are in Solr.
                Assert.Empty(stands.Aras().GetQueueRecords());
                Assert.Equal("1", stands.State("CR_QUEUE", "is_iteration_finished"));

                stands.Agent().RunRound();
                // After one agent round the crawler state of CR_QUEUE shows 4 items to process.
                Assert.Equal("4", stands.State("CR_QUEUE", "total_to_process"));
            }
        }

        [Fact]
        public void AlreadyQueuedRootsOfASharedTypeGetABranchChange()
        {
            using (var stands = new Stands())
            {
                // Adds a second configuration C2 whose root type is IT_DOC and whose types link
                // ESIT_DOC and ESIT_PART.
                foreach (var item in new[] { "<Item type='ES_IndexedConfiguration' id='C2'><root_type>IT_DOC</root_type></Item>",
                    "<Item type='ES_IndexedConfigurationType' id='CT3'><source_id>C2</source_id><related_id>ESIT_DOC</related_id></Item>",
                    "<Item type='ES_IndexedConfigurationType' id='CT4'><source_id>C2</source_id><related_id>ESIT_PART</related_id></Item>" })
                {
                    var add = stands.Innovator.newItem();
                    add.loadAML(item);
                    // Each add must succeed, or the test would go on over data that was never
                    // seeded.
                    Assert.False(add.apply("add").isError());
                }
                // P1 is already in the queue as a NotStarted Update before the crawler runs.
                queue(stands, record("P1", "Part", Statuses.NotStarted, OperationTypes.Update));
                stands.Run("CR_QUEUE");
                // The already queued root gets a Pending BranchChange instead of the RootAdd it
                // got in the first test.
                Assert.Contains("P1 Part P1 Pending BranchChange", queued(stands, "P1"));
                Assert.DoesNotContain("P1 Part P1 Pending RootAdd", queued(stands, "P1"));
            }
        }

        [Fact]
        public void WhenSolrRefusesUpdatesTheQueueAndItemCrawlersEndTheirRuns()
        {
            using (var stands = new Stands())
            {
                var outdated = record("P7", "Part", Statuses.InProgress, OperationTypes.Add);
                outdated.StartedOn = DateTime.UtcNow.AddHours(-2);
                // The records are queued before Solr starts refusing, because queue asserts that
                // the update succeeds.
                queue(stands, outdated, record("P4", "Part", Statuses.Preparing, OperationTypes.Add), record("P9", "Part", Statuses.NotStarted, OperationTypes.Add, "P9"));
                // From here on every Solr update fails.
                stands.RefuseSolrUpdates();
                stands.Run("CR_QUEUE");
                stands.Run("CR_ITEM");
                // No record moves: P4 stays Preparing, the outdated P7 stays InProgress and P9
                // stays NotStarted, since neither crawler could save its changes.
                Assert.Equal(new[] { "P4 Part P1 Preparing Add", "P7 Part P1 InProgress Add", "P9 Part P9 NotStarted Add" }, queued(stands, "P4", "P7", "P9"));
            }
        }

        [Fact]
        public void TheItemCrawlerAddsUpdatesLinksAndRemovesDocuments()
        {
            using (var stands = new Stands())
            {
                // Seeds P1 with D5 as a branch, D5 with P1 as its root, and D6 with P1 as its root
                // of type Part.
                stands.Seed(Stands.Doc("P1", "Part", "aes_branch_ids", "D5"), Stands.Doc("D5", "Document", "aes_root_ids", "P1"), Stands.Doc("D6", "Document", "aes_root_ids", "P1", "aes_root_types", "Part"));
                // D1 is queued twice, as an Update and as an AddRoot; P9 is its own root.
                queue(stands, record("P1", "Part", Statuses.NotStarted, OperationTypes.Add), record("D1", "Document", Statuses.NotStarted, OperationTypes.Update),
                    record("D1", "Document", Statuses.NotStarted, OperationTypes.AddRoot), record("P9", "Part", Statuses.NotStarted, OperationTypes.Add, "P9"),
                    record("D5", "Document", Statuses.NotStarted, OperationTypes.Delete), record("D6", "Document", Statuses.NotStarted, OperationTypes.DeleteRoot));
                stands.Run("CR_ITEM");

                Assert.Equal(new[] { "P-001" }, stands.Values("P1", "ai_s_s_item_number"));
                Assert.Equal(new[] { "Schraube" }, stands.Values("P1", "ai_d_s_name_de"));
                Assert.Equal(new[] { "Alice" }, stands.Values("P1", "ai_d_s_designer_keyed_name"));
                Assert.Equal(new[] { bool.TrueString }, stands.Values("P1", "aes_root"));
                Assert.Equal(new[] { "Part" }, stands.Values("P1", "aes_root_types"));
                // D5 has gone from P1's branches and D1 has taken its place.
                Assert.Equal(new[] { "D1" }, stands.Values("P1", "aes_branch_ids"));
                Assert.Equal(new[] { "Assembly guide" }, stands.Values("D1", "ai_d_s_title"));
                Assert.Equal(new[] { bool.FalseString }, stands.Values("D1", "aes_root"));
                Assert.Equal(new[] { "P1" }, stands.Values("D1", "aes_root_ids"));
                // Values gives null for a document that does not exist, so D5 has been deleted.
                Assert.Null(stands.Values("D5", "id"));
                // D6 is still in Solr, but its root ids are emptied by DeleteRoot.
                Assert.Empty(stands.Values("D6", "aes_root_ids"));
                // Each handled record leaves the queue; only P9 remains, now InProgress.
                Assert.Equal(new[] { "P9 Part P9 InProgress Add" }, queued(stands, "P1", "D1", "D5", "D6", "P9"));
            }
        }

        [Fact]
        public void TheFileCrawlerPutsTheFileTextIntoSolr()
        {
            using (var stands = new Stands())
            {
                // P1 is seeded so that the file can be linked to it as a branch.
                stands.Seed(Stands.Doc("P1", "Part"));
                var file = record("FL1", "File", Statuses.NotStarted, OperationTypes.Add);
                file.FileTypeId = "FT_TXT";
                queue(stands, file);
                stands.Run("CR_FILE");
                // The content keeps the file's text as it is, trailing newline included.
                Assert.Equal(new[] { "Torque values for the bolt assembly.\n" }, stands.Values("FL1", "content"));
                Assert.Equal(new[] { "notes" }, stands.Values("FL1", "ai_s_s_filename_short"));
                // After indexing, the file is added to its root's branches.
                Assert.Equal(new[] { "FL1" }, stands.Values("P1", "aes_branch_ids"));
                // The handled record is removed from the queue.
                Assert.Empty(queued(stands, "FL1"));
            }
        }

        [Fact]
        public void WithoutAFileProcessorTheFilesAreGivenUp()
        {
            // Stands is built without a file processor, so files cannot be read.
            using (var stands = new Stands(withFileProcessor: false))
            {
                var file = record("FL1", "File", Statuses.NotStarted, OperationTypes.Add);
                file.FileTypeId = "FT_TXT";
                queue(stands, file);
                stands.Run("CR_FILE");
                // The run still marks its iteration as finished.
                Assert.Equal("1", stands.State("CR_FILE", "is_iteration_finished"));
                Assert.Null(stands.Values("FL1", "id"));
                // No document is made, and the record stays in the queue as InProgress rather than
                // being removed.
                Assert.Equal(new[] { "FL1 File P1 InProgress Add FT_TXT" }, queued(stands, "FL1"));
            }
        }

        [Fact]
        public void ThePermissionCrawlerGivesEachDocumentTheGroupOfItsUsers()
        {
            using (var stands = new Stands())
            {
                stands.Seed(Stands.Doc("P1", "Part"), Stands.Doc("P2", "Part"), Stands.Doc("D1", "Document"));
                // Group 99 holds only user 5; the run is expected to remove it.
                stands.Solr().AddUserGroup(new UserGroup(99, new List<int> { 5 }));
                stands.Run("CR_PERM");

                UsersStorage users = UsersStorage.Instance;
                // Reads the first page of up to 10 user documents from Solr and turns them into a
                // map from user id to code.
                Func<Dictionary<string, int>> codes = () => ArasHelper.GetUsersFromItem(stands.Solr().GetUsers(users.QueueTypeFieldName, users.CodeFieldName, 10, 0), users.CodeFieldName);
                Dictionary<string, int> userCodes = codes();
                Assert.Equal(new[] { "U1", "U2", "World" }, userCodes.Keys.OrderBy(x => x));
                // Each of the three users gets a code of its own.
                Assert.Equal(3, userCodes.Values.Distinct().Count());
                string[] group = stands.Values("P1", "aes_can_disc");
                Assert.Equal(group, stands.Values("P2", "aes_can_disc"));
                // P1 and P2 share one group, and D1 is in another.
                Assert.NotEqual(group, stands.Values("D1", "aes_can_disc"));
                List<UserGroup> groups = stands.Solr().GetUserGroups(0, 10);
                // The shared group holds exactly the codes of U1 and U2.
                Assert.Equal(new[] { userCodes["U1"], userCodes["U2"] }.OrderBy(x => x), groups.Single(x => x.Code.ToString() == group.Single()).Users.OrderBy(x => x));
                Assert.DoesNotContain(groups, x => x.Code == 99);

                // With the codes gone from memory, the second run must load them back from Solr.
                users.ClearUserCodes();
                stands.Run("CR_PERM");
                // The second run gives the same user codes and the same group, rather than new
                // ones.
                Assert.Equal(userCodes, codes());
                Assert.Equal(group, stands.Values("P1", "aes_can_disc"));
            }
        }
    }
}
