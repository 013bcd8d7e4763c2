/*
 * Calls SolrHelper and FileProcessorHelper directly against the Solr process that Stands starts,
 * and reads results back through Stands.Values. Stands.Values goes through
 * SolrHelper.GetSolrDocuments and then ArasHelper.GetDocPropValues. SolrHelper is used in two
 * ways. One passes update or delete strings straight to SendSolrUpdate or SendSolrDelete. The
 * other queues work with UpdateSet, Delete and the queue-record methods, and then flushes it with
 * the parameterless overloads. The tests cover root and branch links, paging, queue-record
 * queries, user and group storage, behaviour while Solr is down, and file text extraction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using ArasES_Models;
using ElraBex;
using MimeVio.Common.VO;
using MimeVio_Communicator;
using MimeVio_Communicator.Helpers;
using Xunit;
using static ArasES_Models.IndexedQueueRecord;

namespace Tests
{
    /// <summary>
    /// SolrHelper and FileProcessorHelper against the Solr and file processor stand-in.
    /// </summary>
    public class SolrHelperTests
    {
        [Fact]
        public void DocumentsAreSetLinkedAndRemoved()
        {
            using (var stands = new Stands())
            {
                SolrHelper solr = stands.Solr();
                // P1 is stored on its own first, so it exists when D1, which names it as root, is
                // sent.
                Assert.True(solr.SendSolrUpdate(Stands.Doc("P1", "Part")));
                // With an empty old-property list, UpdateSet only builds the update string.
                // Sending D1 with aes_root_ids P1 also writes the reverse link D1 into P1's
                // aes_branch_ids.
                Assert.True(solr.SendSolrUpdate(new List<string> { solr.UpdateSet(Stands.Doc("D1", "Document", "ai_d_s_title", "Old", "ai_d_s_color", "red", "aes_root_ids", "P1", "aes_root_types", "Part"), new List<KeyValuePair<string, object>>()) }));
                Assert.Equal(new[] { "D1" }, stands.Values("P1", "aes_branch_ids"));

                // D1's stored properties are read back to serve as the old properties of the next
                // update.
                var oldProperties = stands.Aras().GetDocPropValues(solr.GetSolrDocuments(new List<string> { "D1" })).Single().lstProperties;
                // The new D1 has no ai_d_s_color and no aes_root_ids. Given the old properties,
                // the update clears the colour but leaves aes_root_ids at P1, so root links
                // survive a set that omits them.
                Assert.True(solr.SendSolrUpdate(new List<string> { solr.UpdateSet(Stands.Doc("D1", "Document", "ai_d_s_title", "New", "aes_root_types", "Part"), oldProperties) }));
                Assert.Equal(new[] { "New" }, stands.Values("D1", "ai_d_s_title"));
                Assert.Empty(stands.Values("D1", "ai_d_s_color"));
                Assert.Equal(new[] { "Part" }, stands.Values("D1", "aes_root_types"));
                Assert.Equal(new[] { "P1" }, stands.Values("D1", "aes_root_ids"));
                // Two queued sets for the same id go out in one flush; the later value, Newest, is
                // what Solr keeps.
                solr.UpdateSet("D1", Stands.Doc("D1", "Document", "ai_d_s_title", "Older").lstProperties);
                solr.UpdateSet("D1", Stands.Doc("D1", "Document", "ai_d_s_title", "Newest").lstProperties);
                Assert.True(solr.SendSolrUpdate());
                Assert.Equal(new[] { "Newest" }, stands.Values("D1", "ai_d_s_title"));

                // UpdateAdd gives back nothing to send, because D1 is already among P1's branches.
                Assert.Empty(solr.UpdateAdd("P1", "aes_branch_ids", "D1"));
                // The Document arguments follow Doc's order: id, root id, "Q", type (here empty),
                // root type. AddRoot sets D2's root to P1 and appends D2 after D1 in P1's branch
                // list.
                Assert.True(solr.SendSolrUpdate(new List<string> { solr.AddRoot(new Document("D2", "P1", "Q", string.Empty, "Part")) }));
                Assert.Equal(new[] { "P1" }, stands.Values("D2", "aes_root_ids"));
                Assert.Equal(new[] { "D1", "D2" }, stands.Values("P1", "aes_branch_ids"));
                // DeleteRoot empties D2's aes_root_ids.
                Assert.True(solr.SendSolrUpdate(new List<string> { solr.DeleteRoot(new Document("D2", "P1", "Q", string.Empty, "Part")) }));
                Assert.Empty(stands.Values("D2", "aes_root_ids"));

                // Deleting D1 removes the document and also drops its id from P1's aes_branch_ids,
                // leaving only D2.
                Assert.True(solr.SendSolrDelete(new List<string> { solr.Delete(new Document("D1")) }));
                Assert.Null(stands.Values("D1", "id"));
                Assert.Equal(new[] { "D2" }, stands.Values("P1", "aes_branch_ids"));

                // The permissions document carries just an integer property. The reset stores it
                // as "5" and keeps P1's aes_doc_type.
                var permissions = new Document("P1");
                permissions.AddProperty("aes_can_disc", 5);
                Assert.True(solr.SendSolrUpdate(solr.ResetPermissions(permissions)));
                Assert.Equal(new[] { "5" }, stands.Values("P1", "aes_can_disc"));
                Assert.Equal(new[] { "Part" }, stands.Values("P1", "aes_doc_type"));

                // Delete(id) only queues the removal; the parameterless SendSolrDelete sends it.
                solr.Delete("P1");
                Assert.True(solr.SendSolrDelete());
                Assert.Null(stands.Values("P1", "id"));
            }
        }

        [Fact]
        public void DocumentsAreCountedFoundPagedAndCleaned()
        {
            using (var stands = new Stands())
            {
                SolrHelper solr = stands.Solr();
                // Three Parts, D1 linked to P1, and the unlinked D2 are queued, then flushed
                // together.
                foreach (var item in new[] { Stands.Doc("P1", "Part", "aes_branch_ids", "D1"), Stands.Doc("P2", "Part"), Stands.Doc("P3", "Part"),
                    Stands.Doc("D1", "Document", "aes_root_ids", "P1"), Stands.Doc("D2", "Document") })
                {
                    solr.UpdateSet(item.sId, item.lstProperties);
                }
                Assert.True(solr.SendSolrUpdate());
                // Count takes a raw Solr query, not a field and value pair.
                Assert.Equal(3, solr.Count("aes_doc_type:\"Part\""));
                // IsMultiValueExist checks a single value inside a multi-valued field of one
                // document.
                Assert.True(solr.IsMultiValueExist("P1", "aes_branch_ids", "D1"));
                Assert.False(solr.IsMultiValueExist("P2", "aes_branch_ids", "D1"));
                Assert.Equal(new[] { "P1" }, solr.QueryByField("aes_branch_ids", "D1"));

                var filter = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("aes_doc_type", "Part") };
                // With a page size of 2, sorted by id, the filter on Part gives P1, P2 from offset
                // 0 and P3 from offset 2.
                var firstPage = stands.Aras().GetDocPropValues(solr.GetSolrDocuments(string.Empty, filter, "id", 2, 0));
                var secondPage = stands.Aras().GetDocPropValues(solr.GetSolrDocuments(string.Empty, filter, "id", 2, 2));
                Assert.Equal(new[] { "P1", "P2", "P3" }, firstPage.Concat(secondPage).Select(x => x.sId));
                // P3 comes back with an empty property list, although it was stored with
                // aes_doc_type.
                Assert.Empty(secondPage[0].lstProperties);
                var facet = new Facet { Name = "aes_doc_type" };
                facet.AddValue("Part", 0, false);
                // The query matches all five documents, and the Part facet value added with 0 and
                // false does not narrow the count.
                Assert.Equal(5, ResponseHelper.GetResultItems(ServerMethods.AgentSearch(new Uri(stands.SolrUrl), "aes_doc_type:[* TO *]", new List<Facet> { facet }, "id", 10, 0)).getItemCount());
                // This overload, given an empty list, yields no items.
                Assert.Equal(0, ResponseHelper.GetResultItems(ServerMethods.AgentSearch(new Uri(stands.SolrUrl), new List<string>(), "id", 0, 10, "id")).getItemCount());

                // Only D2, a Document without a root, is removed; D1 and the three Parts stay.
                Assert.Equal(1, solr.RemoveItemsWithoutRoot("Document"));
                Assert.Equal(new[] { "D1" }, solr.QueryByField("aes_doc_type", "Document"));
                Assert.Equal(3, solr.Count("aes_doc_type:\"Part\""));
            }
        }

        [Fact]
        public void QueueRecordsAreFoundByStatusOperationTypeAndAge()
        {
            using (var stands = new Stands())
            {
                SolrHelper solr = stands.Solr();
                // Every record built here has root P1 of type Part.
                Func<string, string, Statuses, OperationTypes, IndexedQueueRecord> record = (id, type, status, operation) =>
                    new IndexedQueueRecord { IndexedId = id, IndexedType = type, RootId = "P1", RootType = "Part", Status = status, OperationType = operation };
                var records = new List<IndexedQueueRecord>
                {
                    record("P1", "Part", Statuses.NotStarted, OperationTypes.Add),
                    record("P2", "Part", Statuses.NotStarted, OperationTypes.Update),
                    record("P3", "Part", Statuses.NotStarted, OperationTypes.Delete),
                    record("FL1", "File", Statuses.NotStarted, OperationTypes.Add),
                    record("FL2", "File", Statuses.NotStarted, OperationTypes.Add),
                    record("P4", "Part", Statuses.Preparing, OperationTypes.Add),
                    record("D1", "Document", Statuses.Preparing, OperationTypes.Upgrade),
                    record("P6", "Part", Statuses.Preparing, OperationTypes.RootAdd),
                    record("P7", "Part", Statuses.InProgress, OperationTypes.Add),
                    record("P8", "Part", Statuses.InProgress, OperationTypes.Add),
                    record("P9", "Part", Statuses.Paused, OperationTypes.Add)
                };
                // Indexes 3 and 4 are FL1 and FL2, which get different file types so the type
                // filter can be checked.
                records[3].FileTypeId = "FT_TXT";
                records[4].FileTypeId = "FT_PDF";
                // P7 (InProgress) and P9 (Paused) started two hours ago, while P8 (InProgress)
                // starts now.
                records[8].StartedOn = records[10].StartedOn = DateTime.UtcNow.AddHours(-2);
                records[9].StartedOn = DateTime.UtcNow;
                solr.AddQueueRecords(records);
                Assert.True(solr.SendSolrUpdate());

                // Ids are sorted so that the checks do not depend on the order Solr returns them
                // in.
                Func<List<IndexedQueueRecord>, IEnumerable<string>> ids = found => found.Select(x => x.IndexedId).OrderBy(x => x);
                // Only NotStarted Part records with Add or Update match; P3 is a Delete, and FL1
                // and FL2 are Files.
                Assert.Equal(new[] { "P1", "P2" }, ids(solr.GetNotStartedQueueRecords("Part", new List<OperationTypes> { OperationTypes.Add, OperationTypes.Update }, 10)));
                // The file type list keeps FL1 (FT_TXT) and drops FL2 (FT_PDF).
                Assert.Equal(new[] { "FL1" }, ids(solr.GetNotStartedQueueRecords("File", new List<OperationTypes> { OperationTypes.Add }, 10, new List<string> { "FT_TXT" })));
                // For type Part only P4 comes back, not P6, which is also Preparing but is a
                // RootAdd.
                Assert.Equal(new[] { "P4" }, ids(solr.GetPreparingQueueRecords("Part", 10)));
                // Without a type, every Preparing record is returned: D1, P4 and P6.
                Assert.Equal(new[] { "D1", "P4", "P6" }, ids(solr.GetPreparingQueueRecords(10)));
                // With 90, the two records started two hours ago count as outdated, P9 included
                // though it is Paused; P8, started now, does not.
                Assert.Equal(new[] { "P7", "P9" }, ids(solr.GetOutdatedInProgressQueueRecords(90, 10)));
                // Records are matched by indexed id, and the unknown id X is simply left out.
                Assert.Equal(new[] { "P1", "P8" }, ids(solr.QueueRecordsExist(new List<string> { "P1", "P8", "X" })));

                // The record carries only the Id, the new Status and StartedOn. After the flush,
                // OperationType and RootType keep their stored values, so the update is partial.
                solr.UpdateQueueRecord(new IndexedQueueRecord(records[0].Id) { Status = Statuses.InProgress, StartedOn = DateTime.UtcNow });
                Assert.True(solr.SendSolrUpdate());
                IndexedQueueRecord updated = solr.QueueRecordsExist(new List<string> { "P1" }).Single();
                Assert.Equal(Statuses.InProgress, updated.Status);
                Assert.Equal(OperationTypes.Add, updated.OperationType);
                Assert.Equal("Part", updated.RootType);
                Assert.True(updated.StartedOn > DateTime.UtcNow.AddMinutes(-5));

                // Take(2) queues P1 and P2 for deletion.
                solr.RemoveQueueRecords(records.Take(2).ToList());
                Assert.True(solr.SendSolrDelete());
                Assert.Empty(solr.QueueRecordsExist(new List<string> { "P1", "P2" }));
            }
        }

        [Fact]
        public void UsersAndUserGroupsAreStoredPagedAndObsoleteGroupsFound()
        {
            using (var stands = new Stands())
            {
                SolrHelper solr = stands.Solr();
                // UsersStorage hands out codes from 0 in call order, so U1, U2 and U3 get 0, 1 and
                // 2.
                var users = new UsersStorage();
                users.Init(solr);
                foreach (var user in new[] { "U1", "U2", "U3" })
                {
                    users.NewCode(user);
                }
                // Reads a page of at most 2 users from the given offset, as a map from user name
                // to code.
                Func<int, Dictionary<string, int>> page = start => ArasHelper.GetUsersFromItem(solr.GetUsers(users.QueueTypeFieldName, users.CodeFieldName, 2, start), users.CodeFieldName);
                Assert.Equal(new Dictionary<string, int> { { "U1", 0 }, { "U2", 1 } }, page(0));
                Assert.Equal(new Dictionary<string, int> { { "U3", 2 } }, page(2));
                // TryCalcNewCode returns 3 and takes it: the next NewCode gets 4, not 3.
                Assert.Equal(3, users.TryCalcNewCode("U4"));
                Assert.Equal(4, users.NewCode("U5"));

                // Each group has a code and the codes of its users.
                var used = new UserGroup(1, new List<int> { 0, 1 });
                var unused = new UserGroup(2, new List<int> { 2 });
                solr.AddUserGroup(used);
                solr.AddUserGroup(unused);
                List<UserGroup> groups = solr.GetUserGroups(0, 10);
                Assert.Equal(new[] { 1, 2 }, groups.Select(x => x.Code).OrderBy(x => x));
                Assert.Equal(new[] { 0, 1 }, groups.Single(x => x.Code == 1).Users);

                // P1 stores aes_can_disc 1, so group 1 is used by a document and group 2 is not.
                Assert.True(solr.SendSolrUpdate(solr.ResetPermissions(Stands.Doc("P1", "Part", "aes_can_disc", "1"))));
                List<UserGroup> obsolete = solr.GetObsoleteUserGroups(groups);
                Assert.Equal(new[] { 2 }, obsolete.Select(x => x.Code));
                // The removal is visible at once, without a separate send.
                solr.RemoveUserGroups(obsolete);
                Assert.Equal(new[] { 1 }, solr.GetUserGroups(0, 10).Select(x => x.Code));
            }
        }

        [Fact]
        public void AStoppedSolrIsNotReadyItsUpdatesFailAndThePendingOnesWait()
        {
            using (var stands = new Stands())
            {
                SolrHelper solr = stands.Solr();
                var users = new UsersStorage();
                users.Init(solr);
                // bIsReady follows the process: true while it runs, false once it is killed.
                Assert.True(solr.bIsReady);
                stands.StopSolr();
                Assert.False(solr.bIsReady);
                Assert.False(solr.SendSolrUpdate(Stands.Doc("P1", "Part")));
                // The logger stores "method: message", so this entry shows the failure was logged
                // from sendQuery.
                Assert.Contains(stands.Log, x => x.StartsWith("sendQuery: "));
                Assert.Contains("bIsReady: Waiting for connection with Solr Cluster Service.", stands.Log);
                // With Solr down, a new code fails with FieldAccessException, while a lookup
                // returns -1.
                Assert.Throws<FieldAccessException>(() => users.NewCode("U1"));
                Assert.Equal(-1, users.GetCode("U1"));

                // The update of P2 and the delete of P3 are queued while Solr is down. Both
                // flushes fail, but the work stays queued. After the restart, P3 is first stored
                // directly and then removed by the pending delete, and P2 appears.
                solr.UpdateSet("P2", Stands.Doc("P2", "Part").lstProperties);
                solr.Delete("P3");
                Assert.False(solr.SendSolrUpdate());
                Assert.False(solr.SendSolrDelete());
                stands.StartSolr();
                Assert.True(solr.SendSolrUpdate(Stands.Doc("P3", "Part")));
                Assert.True(solr.SendSolrUpdate());
                Assert.True(solr.SendSolrDelete());
                Assert.Equal(new[] { "Part" }, stands.Values("P2", "aes_doc_type"));
                Assert.Null(stands.Values("P3", "id"));
            }
        }

        [Fact]
        public void TheFileProcessorPutsTheFileTextIntoSolr()
        {
            using (var stands = new Stands())
            {
                SolrHelper solr = stands.Solr();
                // The one registered processor serves vault V1 with power 4, at the same port as
                // Solr.
                FileProcessor processor = ArasHelper.GetFileProcessorsFromItem(solr.GetFileProcessors()).Single();
                Assert.Equal("V1", processor.VaultId);
                Assert.Equal(4, processor.MaxInstancePower);
                Assert.Equal(new Uri(string.Format("http://127.0.0.1:{0}/", stands.Port)), processor.Url);
                var helper = new FileProcessorHelper(stands.Logger, stands.SolrUrl, "admin", "hash", "db");
                Assert.Equal(4, helper.GetFileProcessorStatus(processor.Url));

                // FL1 is queued twice, once InProgress and once NotStarted. After AddFile, only
                // the NotStarted record is found.
                solr.AddQueueRecords(new List<IndexedQueueRecord>
                {
                    new IndexedQueueRecord { IndexedId = "FL1", IndexedType = "File", Status = Statuses.InProgress },
                    new IndexedQueueRecord { IndexedId = "FL1", IndexedType = "File", Status = Statuses.NotStarted }
                });
                Assert.True(solr.SendSolrUpdate());
                Document file = Stands.Doc("FL1", "File", "ai_s_s_filename_short", "notes");
                // The path is given as a file URI to the copy of notes.txt in the test folder.
                file.sFilePath = new Uri(Path.Combine(stands.Folder, "vault", "FL1", "notes.txt")).AbsoluteUri;
                file.sFileName = "notes.txt";
                // 0 means the file was taken. Solr's content field then holds the text of
                // notes.txt, and the document's own fields are stored alongside it.
                Assert.Equal(0, helper.AddFile(file, processor.Url));
                Assert.Equal(new[] { "Torque values for the bolt assembly.\n" }, stands.Values("FL1", "content"));
                Assert.Equal(new[] { "notes" }, stands.Values("FL1", "ai_s_s_filename_short"));
                Assert.Equal(Statuses.NotStarted, solr.QueueRecordsExist(new List<string> { "FL1" }).Single().Status);

                // A document without a path or name gives -1.
                Assert.Equal(-1, helper.AddFile(new Document("FL2"), processor.Url));

                // A one-shot listener on a free port receives the single AddFile request and
                // answers with a load of 1, which AddFile returns.
                var url = new Uri(string.Format("http://127.0.0.1:{0}/", Stands.FreePort()));
                var listener = new HttpListener();
                listener.Prefixes.Add(url.ToString());
                listener.Start();
                string body = null;
                var answer = new Thread(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    byte[] bytes = Encoding.UTF8.GetBytes("<response><int name=\"load\">1</int></response>");
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                });
                answer.Start();
                Assert.Equal(1, new FileProcessorHelper(stands.Logger, stands.SolrUrl, "admin", "Secret-Hash", "db").AddFile(file, url));
                // Join waits for the thread to finish reading the request, so body is complete
                // before it is checked.
                answer.Join();
                listener.Stop();
                // The request body must contain neither the user name nor the hash that the helper
                // was built with.
                Assert.DoesNotContain("admin", body);
                Assert.DoesNotContain("Secret-Hash", body);
                stands.StopSolr();
                // The processor shares Solr's port, so stopping Solr makes the status query fail
                // with -1.
                Assert.Equal(-1, helper.GetFileProcessorStatus(processor.Url));
            }
        }
    }
}
