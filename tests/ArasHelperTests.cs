/*
 * Checks ArasHelper against the in-memory Innovator database that each Stands instance seeds. Each
 * test opens its own Stands in a using block, so the seeded data lasts only for that test. The
 * tests cover loading the index configurations, finding an agent's crawlers, turning queue records
 * into Solr documents, reading and removing Innovator's own queue, permission codes and the
 * refused licence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArasES_Models;
using ElraBex;
using Xunit;

namespace Tests
{
    /// <summary>
    /// ArasHelper against the Innovator stand-in.
    /// </summary>
    public class ArasHelperTests
    {
        [Fact]
        public void ConfigurationsHoldTheRootWithItsChildTypesPropertiesAndFileExtensions()
        {
            using (var stands = new Stands())
            {
                List<ItemTypeConfiguration> configurations = stands.Aras().LoadConfigurations();
                // The order matters: configurations[1] is read further down as the Document
                // configuration.
                Assert.Equal(new[] { "Part", "Document", "File" }, configurations.Select(x => x.IndexedTypeName));
                ItemTypeConfiguration root = configurations.Single(x => x.IsRoot);
                // ResetOn comes back as a UTC DateTime, not a local one.
                Assert.Equal(new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), root.ResetOn);
                // Only the root lists its child types; Part is the single root, and Document and
                // File hang under it.
                Assert.Equal(new[] { "Document", "File" }, root.IndexedTypes.Select(x => x.IndexedTypeName));
                Assert.Equal(new[] { "txt" }, root.FileExtensions);
                // The property flags below are read by position, so this order is part of what the
                // test expects.
                Assert.Equal(new[] { "item_number", "name", "designer" }, root.Properties.Select(x => x.sName));
                Assert.True(root.Properties[0].bIsSearch && root.Properties[0].bIsFacet);
                Assert.True(root.Properties[1].bIsMLString);
                // The designer property, with bAddKeyedName set, points at the User type through
                // sSourceItemType.
                Assert.True(root.Properties[2].bAddKeyedName);
                Assert.Equal("User", root.Properties[2].sSourceItemType);
                Assert.Equal(new[] { "title" }, configurations[1].Properties.Select(x => x.sName));
            }
        }

        [Fact]
        public void ScenariosAreTheAgentsActiveCrawlersEachWithAState()
        {
            using (var stands = new Stands())
            {
                // CR_PERM's crawler_state is set to Active here so that it counts among the
                // agent's crawlers.
                stands.Edit("ES_Crawler", "CR_PERM", "crawler_state", "Active");
                List<ScenarioElement> scenarios = stands.Aras().GetAgentScenarios("AGENT");
                // Only crawlers of agent AGENT come back, in the order CR_CLEAN then CR_PERM.
                Assert.Equal(new[] { "CR_CLEAN", "CR_PERM" }, scenarios.Select(x => x.Id));
                ScenarioElement permissions = scenarios[1];
                Assert.Equal("ESPermissionCrawler", permissions.sRuntimeName);
                Assert.Equal("BrivaRen", permissions.sAssemblyName);
                Assert.Equal("ItemTypes:Part,Document", permissions.sParameters);
                Assert.Equal(60, permissions.iPeriod);
                // The lookup must leave exactly one ES_CrawlerState item for each crawler it
                // returns.
                Assert.Equal(1, stands.Get("ES_CrawlerState", "source_id", "CR_CLEAN").getItemCount());
                Assert.Equal(1, stands.Get("ES_CrawlerState", "source_id", "CR_PERM").getItemCount());
                // An unknown agent gives an empty list rather than null.
                Assert.Empty(stands.Aras().GetAgentScenarios("OTHER"));
            }
        }

        [Fact]
        public void ItemsToLoadHoldTheMappedPropertiesAndFiles()
        {
            using (var stands = new Stands())
            {
                ArasHelper aras = stands.Aras();
                ItemTypeConfiguration part = aras.LoadConfigurations()[0];
                // R2 names an item P9 that GetItemsToLoad is expected to skip: two records go in,
                // and Single demands exactly one Document back.
                var records = new List<IndexedQueueRecord>
                {
                    new IndexedQueueRecord("R1") { IndexedId = "P1", IndexedType = "Part", RootId = "P1", RootType = "Part", OperationType = IndexedQueueRecord.OperationTypes.Add },
                    new IndexedQueueRecord("R2") { IndexedId = "P9", IndexedType = "Part", RootId = "P9", RootType = "Part", OperationType = IndexedQueueRecord.OperationTypes.Add }
                };
                Document document = aras.GetItemsToLoad(records, part, true, new List<string>()).Single();
                // In order: the item id, the root id, the queue record's own Id (R1), the type and
                // the root type.
                Assert.Equal(new[] { "P1", "P1", "R1", "Part", "Part" }, new[] { document.sId, document.sRootId, document.sQueueId, document.sType, document.sRootType });
                // ToDictionary throws on a repeated key, so this also checks that each field name
                // occurs once in the document.
                var fields = document.lstProperties.ToDictionary(x => x.Key, x => x.Value.ToString());
                Assert.Equal("Part", fields["aes_doc_type"]);
                Assert.Equal(bool.TrueString, fields["aes_root"]);
                Assert.Equal("Part", fields["aes_root_types"]);
                // item_number, which is flagged both for search and facet, appears under both the
                // ai_s_s_ and the ai_d_s_ prefix.
                Assert.Equal("P-001", fields["ai_s_s_item_number"]);
                Assert.Equal("P-001", fields["ai_d_s_item_number"]);
                Assert.Equal("Bolt", fields["ai_d_s_name"]);
                // The multilingual name adds a second field whose name ends in _de.
                Assert.Equal("Schraube", fields["ai_d_s_name_de"]);
                Assert.Equal("U1", fields["ai_d_s_designer"]);
                // The designer field keeps the id U1, and bAddKeyedName adds a _keyed_name field
                // holding the user's keyed name.
                Assert.Equal("Alice", fields["ai_d_s_designer_keyed_name"]);

                // R3 sets no OperationType; its root is P1, of type Part.
                records = new List<IndexedQueueRecord> { new IndexedQueueRecord("R3") { IndexedId = "FL1", IndexedType = "File", RootId = "P1", RootType = "Part" } };
                // The last argument lists the vault ids that are accepted; here V1.
                Document file = aras.GetItemsToLoad(records, ItemTypeConfiguration.FileTypeConfiguration(), false, new List<string> { "V1" }).Single();
                Assert.Equal("notes.txt", file.sFileName);
                Assert.Equal("V1", file.sVaultId);
                // The path is the file: URL that Innovator.getFileUrls builds from
                // vault/FL1/notes.txt under the database folder.
                Assert.Equal(new Uri(System.IO.Path.Combine(stands.Folder, "vault", "FL1", "notes.txt")).AbsoluteUri, file.sFilePath);
                Assert.Contains(new KeyValuePair<string, object>("ai_s_s_filename_short", "notes"), file.lstProperties);
                Assert.Contains(new KeyValuePair<string, object>("ai_s_s_filename", "notes.txt"), file.lstProperties);
                // With the third argument false, the document gets no aes_root_types field.
                Assert.DoesNotContain(file.lstProperties, x => x.Key == "aes_root_types");
                // The same record with only V2 accepted yields nothing, so a file whose vault is
                // not listed is left out.
                Assert.Empty(aras.GetItemsToLoad(records, ItemTypeConfiguration.FileTypeConfiguration(), false, new List<string> { "V2" }));
            }
        }

        [Fact]
        public void InnovatorQueueRecordsAreMappedAndRemoved()
        {
            using (var stands = new Stands())
            {
                ArasHelper aras = stands.Aras();
                // Reads Innovator's own queue: Q1 maps to AddRoot for a Document, Q2 to Add for a
                // File with file type FT_TXT.
                List<IndexedQueueRecord> records = aras.GetQueueRecords();
                Assert.Equal(new[] { "Q1", "Q2" }, records.Select(x => x.Id));
                Assert.Equal(IndexedQueueRecord.OperationTypes.AddRoot, records[0].OperationType);
                Assert.Equal("Document", records[0].IndexedType);
                Assert.Equal(IndexedQueueRecord.OperationTypes.Add, records[1].OperationType);
                Assert.Equal("File", records[1].IndexedType);
                Assert.Equal("FT_TXT", records[1].FileTypeId);
                Assert.All(records, x => Assert.Equal(IndexedQueueRecord.Statuses.New, x.Status));
                Assert.Equal("P1", records[1].RootId);
                aras.RemoveQueueRecords(records);
                // A second read is empty, so RemoveQueueRecords deletes the records in Innovator
                // and does not just mark them.
                Assert.Empty(aras.GetQueueRecords());
                Assert.True(aras.IndexItems("Document", new List<string> { "D1" }));
            }
        }

        [Fact]
        public void PermissionsGiveTheUsersCodes()
        {
            using (var stands = new Stands())
            {
                // UsersStorage.Instance is shared by every test, so the codes are cleared first to
                // keep codes from other tests out of the results.
                UsersStorage.Instance.ClearUserCodes();
                UsersStorage.Instance.AddUser("U1", 11);
                UsersStorage.Instance.AddUser("U2", 12);
                // The last argument is a comma-separated list of item ids.
                List<Document> permissions = stands.Aras().GetPermissions("Part", 1, 10, "P1,P2");
                Assert.Equal(new[] { "P1", "P2" }, permissions.Select(x => x.sId));
                // P1's aes_can_disc values hold U1's code and then U2's, in that order.
                Assert.Equal(new object[] { 11, 12 }, permissions[0].lstProperties.Where(x => x.Key == "aes_can_disc").Select(x => x.Value));
                // Every property of P2 is selected here, so the document holds nothing but the
                // codes, with U2's code before U1's.
                Assert.Equal(new object[] { 12, 11 }, permissions[1].lstProperties.Select(x => x.Value));
                // For the Document type, P1 gives no permission documents.
                Assert.Empty(stands.Aras().GetPermissions("Document", 1, 10, "P1"));
            }
        }

        [Fact]
        public void TheLicenceIsRefusedAndLogged()
        {
            using (var stands = new Stands())
            {
                // Innovator.ConsumeLicense throws, and ArasHelper turns that into false and a log
                // line rather than letting the exception through.
                Assert.False(stands.Aras().ConsumeLicense());
                Assert.Contains("ConsumeLicense: Aras.EnterpriseSearch license hasn't activated.", stands.Log);
            }
        }
    }
}
