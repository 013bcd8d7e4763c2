/*
 * Checks the rules the jobs rest on without a server: crawler states and start times, how user
 * codes are handed out and flushed in pages, comparison of user groups, the mapping of field
 * names, the service log, and parsing of a crawler's item type list. Only the item type test opens
 * a Stands, because the list is read against the configurations it holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ArasES_Models;
using ArasES_Runtime;
using BrivaRen;
using ElraBex;
using MimeVio.Common;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The rules the jobs rest on that need no server.
    /// </summary>
    public class RulesTests
    {
        [Fact]
        public void CrawlersStatesKeepActionsAndStartTimes()
        {
            var states = new CrawlersStates();
            // An unknown crawler is New and due to start at once.
            Assert.Equal(CrawlersStates.CrawlerStateNew, states.Get("C"));
            Assert.True(states.IsTimeToStart("C", 5));

            states.Set("C", CrawlersStates.CrawlerStateRun, DateTime.UtcNow);
            // Setting a state without a time keeps the start time from the earlier run.
            states.Set("C", CrawlersStates.CrawlerStatePause);
            Assert.Equal(CrawlersStates.CrawlerStatePause, states.Get("C"));
            Assert.NotNull(states.GetStartTime("C"));
            // A crawler started within the last 5 minutes is not due yet; a start 6 minutes back
            // makes it due.
            Assert.False(states.IsTimeToStart("C", 5));

            states.Set("C", CrawlersStates.CrawlerStateRun, DateTime.UtcNow.AddMinutes(-6));
            Assert.True(states.IsTimeToStart("C", 5));

            // Remove forgets the state and the start time alike.
            states.Remove("C");
            Assert.Equal(CrawlersStates.CrawlerStateNew, states.Get("C"));
            Assert.Null(states.GetStartTime("C"));
        }

        [Fact]
        public void UsersGetConsecutiveCodesAfterTheTopCode()
        {
            var users = new UsersStorage();
            Assert.True(users.AddUser("U1", 7));
            // The top code is taken from U1's code, 7.
            users.CalculateTopCodeValue();
            // A user who already has a code keeps it, and new users get 8 and then 9.
            Assert.Equal(7, users.TryCalcNewCode("U1"));
            Assert.Equal(8, users.TryCalcNewCode("U2"));
            Assert.Equal(9, users.TryCalcNewCode("U3"));

            List<Document> documents = users.FlushUsersDocuments();
            // The flush returns only the users given new codes, never U1.
            Assert.Equal(new[] { "U2", "U3" }, documents.Select(x => x.sId).OrderBy(x => x));
            // Asking again for U3 gives the same 9 and puts U3 up for flushing once more.
            Assert.Equal(9, users.TryCalcNewCode("U3"));
            Assert.Equal(new[] { "U3" }, users.FlushUsersDocuments().Select(x => x.sId));
            Assert.Contains(new KeyValuePair<string, object>("ai_d_i_code", 9), documents.First(x => x.sId == "U3").lstProperties);
            // PushTempUsers stores the flushed codes: U3 keeps 9 and the next new user gets 10.
            users.PushTempUsers(documents);
            Assert.Equal(9, users.GetCode("U3"));
            Assert.Equal(10, users.TryCalcNewCode("U4"));
            // Pushing the same documents a second time throws.
            Assert.Throws<FieldAccessException>(() => users.PushTempUsers(documents));
        }

        [Fact]
        public void UsersDocumentsAreFlushedByPages()
        {
            var users = new UsersStorage();
            for (int i = 0; i < UsersStorage.Paging + 5; i++)
            {
                users.TryCalcNewCode("U" + i);
            }
            // The flush hands out at most Paging documents at a time: Paging+5 users take a full
            // page, then 5, then nothing.
            Assert.Equal(UsersStorage.Paging, users.FlushUsersDocuments().Count);
            Assert.Equal(5, users.FlushUsersDocuments().Count);
            Assert.Empty(users.FlushUsersDocuments());
        }

        [Fact]
        public void UserGroupsEqualOnTheSameSetOfUsers()
        {
            var group = new UserGroup(1, new List<int> { 3, 1, 2 });
            // The comparison ignores order, and both a subset and a superset count as different.
            Assert.True(group.EqualUsers(new List<int> { 1, 2, 3 }));
            Assert.False(group.EqualUsers(new List<int> { 1, 2 }));
            Assert.False(group.EqualUsers(new List<int> { 1, 2, 3, 4 }));
        }

        [Fact]
        public void FieldNamesAreMappedAsSolrHelperReadsThem()
        {
            Assert.Equal("ai_d_i_code", Utils.MapFieldName("code", "integer", false));
            // The third argument changes the name, and so does the type.
            Assert.NotEqual(Utils.MapFieldName("code", "integer", false), Utils.MapFieldName("code", "integer", true));
            Assert.NotEqual(Utils.MapFieldName("code", "integer"), Utils.MapFieldName("code", "string"));
        }

        [Fact]
        public void QueuedLogLinesArePushedToServiceLog()
        {
            string path = Path.Combine(Stands.Bin, "service.log");
            // The log is deleted first, so only the two lines written here are read back.
            File.Delete(path);
            var logger = new ServiceLogger();
            logger.WriteLogMsg("first line");
            logger.WriteLogErrorMsg("second line");
            // The lines are held until PushLogs writes them out.
            logger.PushLogs();
            string[] lines = File.ReadAllLines(path);
            Assert.Equal(2, lines.Length);
            // Each line starts with its level and ends with its message.
            Assert.StartsWith("Information", lines[0]);
            Assert.EndsWith("first line", lines[0]);
            Assert.StartsWith("Error", lines[1]);
        }

        /// <summary>
        /// Subclasses Crawler only to reach its protected static GetItemTypesList.
        /// </summary>
        private class ItemTypesCrawler : Crawler
        {
            public ItemTypesCrawler() : base(null)
            {
            }

            public static List<string> ItemTypes(WorkflowContext context)
            {
                return GetItemTypesList(context);
            }

            public override bool Run()
            {
                return true;
            }
        }

        [Fact]
        public void CrawlerItemTypesAreAllAListOrAllButExcluded()
        {
            using (var stands = new Stands())
            {
                var configuration = new SearchConfiguration(stands.Aras());
                Func<string, List<string>> itemTypes = value => ItemTypesCrawler.ItemTypes(new WorkflowContext
                {
                    workflowData = new Dictionary<string, string> { { "ItemTypes", value } },
                    searchConfiguration = configuration
                });
                Assert.Equal(new[] { "Part", "Task" }, itemTypes("Part,Task"));
                // A leading '-' keeps the configured types not listed after it.
                Assert.Equal(new[] { "Part" }, itemTypes("-Document,File"));
                // '*' gives all configured types in configuration order.
                Assert.Equal(new[] { "Part", "Document", "File" }, itemTypes("*"));
            }
        }
    }
}
