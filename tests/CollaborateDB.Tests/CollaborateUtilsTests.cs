/*
 * Tests the static CollaborateUtils helpers against the same refilled cloud store and the shared
 * host application. Each test builds documents through the Host fixture, calls a helper, and
 * checks the document's flags, the models and management projects in the store, the journal, or
 * the last analytics record. The Tower project object is read in the constructor after the refill
 * and passed to the helpers that save into the cloud.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.Bcg.Diagnostics;
using Autodesk.C4R;
using Autodesk.C4R.Client.Entities;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Collaborate.Interface;
using DBManagedServices;
using Xunit;

namespace CollaborateDB.Tests
{
    [Collection("Host")]
    public class CollaborateUtilsTests
    {
        private readonly Host host;
        private readonly IProject tower;

        public CollaborateUtilsTests(Host host)
        {
            this.host = host;
            Host.Fill();
            // Read after Fill so that it reflects the freshly rebuilt Tower management project.
            tower = SynchronousManagementClientAccess.GetProject(Host.TowerGuid);
        }

        /// <summary>
        /// Returns null when no stored model has the name, and throws if two models share it.
        /// </summary>
        private static StoredModel Model(string name)
        {
            return CloudStore.Models.SingleOrDefault(m => m.Name == name);
        }

        [Fact] // J14
        public void EnablingCloudCollaborationSavesTheModelInTheCloudAndSynchronizesItsAttachedResources()
        {
            var document = host.LocalDocument();
            // With this switch on, enabling commits the "Attached Resources" transaction, which
            // the test checks below.
            DebugModeInterface.EnableAttachedResourcesForA360 = true;
            // A saved, local, non-workshared document is moved into Tower; the document's central
            // guid must then match the new stored model, which ends at version 2.
            Assert.True(CollaborateUtils.EnableCloudCollaboration(document, "Tower Interiors", tower));
            Assert.True(document.IsModelInCloud);
            Assert.Equal(document.WorksharingCentralGUID, Model("Tower Interiors").Guid);
            Assert.Equal(new[] { "Initiate Collaboration: Attached Resources" }, document.CommittedTransactions);
            Assert.Equal(2, Model("Tower Interiors").Version);

            // A document that already names Tower as its worksharing project takes the
            // EnableWorkshareForCloud path and also gets a stored model.
            var workshared = host.LocalDocument();
            workshared.WorksharingProjectGUID = Host.TowerGuid;
            Assert.True(CollaborateUtils.EnableWorkshareForCloud(workshared, "Tower Services", tower));
            Assert.NotNull(Model("Tower Services"));
            // Saving to the cache under a fresh guid also creates a stored model at version 2.
            Assert.True(CollaborateUtils.SaveToCache(host.LocalDocument(), "Tower Site", tower, Guid.NewGuid()));
            Assert.Equal(2, Model("Tower Site").Version);
        }

        [Fact]
        public void EachFailedStepOfEnablingGivesFalse()
        {
            // A project that is not in the store, used to make the save step fail.
            var unknown = new IProject { Id = Guid.NewGuid(), Name = "Unknown" };
            // Each call below fails at a different check: already in the cloud, never saved (empty
            // path), not workshareable, unknown project, already in the cloud for the workshare
            // path, and unknown project for the cache save.
            Assert.False(CollaborateUtils.EnableCloudCollaboration(host.CloudDocument(Host.StructureGuid), "In Cloud", tower));
            Assert.False(CollaborateUtils.EnableCloudCollaboration(new Document(host.Application, ""), "Never Saved", tower));
            Assert.False(CollaborateUtils.EnableCloudCollaboration(new Document(host.Application, "C:\\f.rfa") { IsWorkshareable = false }, "Family", tower));
            Assert.False(CollaborateUtils.EnableCloudCollaboration(host.LocalDocument(), "Nowhere", unknown));
            Assert.False(CollaborateUtils.EnableWorkshareForCloud(host.CloudDocument(Host.StructureGuid), "In Cloud", tower));
            Assert.False(CollaborateUtils.SaveToCache(host.LocalDocument(), "Nowhere", unknown, Guid.NewGuid()));
            // Fill adds three models, so a count of 3 shows that none of the failed calls left a
            // model behind.
            Assert.Equal(3, CloudStore.Models.Count);
        }

        [Fact] // J15
        public void SaveToCloudSavesAndPublishesInTheBackground()
        {
            // The document is already Tower Structure in the cloud, so its own guid is returned.
            // The store starts at version 4 and the awaited background journal line names version
            // 6.
            Guid modelGuid = CollaborateUtils.SaveToCloud(host.CloudDocument(Host.StructureGuid), "Tower Structure", tower);
            Assert.Equal(Host.StructureGuid, modelGuid);
            host.WaitForJournal("User alex published model " + Host.StructureGuid + "(Version 6) successfully");

            var unknown = new IProject { Id = Guid.NewGuid(), Name = "Unknown" };
            // Saving into an unknown project returns Guid.Empty and journals the failed save.
            Assert.Equal(Guid.Empty, CollaborateUtils.SaveToCloud(host.LocalDocument(), "Nowhere", unknown));
            Assert.True(host.Journaled("Collaborate: EnableCloudCollaboration: failed save as cloud shared model."));
        }

        [Fact] // J16
        public void CloudProjectsAreCreatedWithARegressionSuffixAndListedNamelessFirst()
        {
            var document = host.LocalDocument();
            // With the regression switch off, the project keeps exactly the name it was given.
            Assert.Equal("Annex", CollaborateUtils.CreateCloudProject(document, "Annex").Name);
            // With the switch on, the name becomes "Annex " plus a positive number. That number
            // and the new project id are the last two journal substitutions, in that order.
            DebugModeInterface.RegressionTestCloudBasedWorkflow = true;
            var project = CollaborateUtils.CreateCloudProject(document, "Annex");

            string suffix = project.Name.Substring("Annex ".Length);
            Assert.True(long.Parse(suffix) > 0);
            Assert.Equal(2025, project.Version);
            Assert.Equal(new[] { suffix, project.Id.ToString() }, Journaling.Substitutions.Skip(Journaling.Substitutions.Count - 2));

            // Adds a management project with no name, to show where nameless projects are placed
            // in the list.
            CloudStore.ManagementProjects.Add(new StoredManagementProject { Guid = Guid.NewGuid(), Version = 2025 });
            var names = CollaborateUtils.GetCloudProjects(document).Select(p => p.Name);
            // The null name comes first and the others follow in ordinal order, so "Annex" comes
            // before "Annex <n>". Old Tower is listed even though its version is 2024.
            Assert.Equal(new[] { null, "Annex", project.Name, "Bridge", "Old Tower", "Tower" }, names);
        }

        [Fact] // J17
        public void DocumentChecksAndFactsAreReadFromTheDocumentAndItsFile()
        {
            string path = Path.Combine(Path.GetTempPath(), "collaborate-tests-" + Guid.NewGuid() + ".rvt");
            // 1,572,864 bytes is 1.5 MiB; DocumentFileSize reports this as "2".
            File.WriteAllBytes(path, new byte[1572864]);
            var document = new Document(host.Application, path);
            // Each element that is constructed is counted by GetElementCount, which gives 2 here.
            new Element(document);
            new Element(document);

            Assert.True(CollaborateUtils.CanEnableCloudCollaboration(document));
            Assert.False(CollaborateUtils.DocumentWasNeverSaved(document));
            Assert.True(CollaborateUtils.IsNoCollaborationEnabled(document));
            Assert.False(CollaborateUtils.IsEnterpriseCollaborationEnabled(document));
            Assert.False(CollaborateUtils.IsModelInCloud(document));
            Assert.True(CollaborateUtils.IsValidModelName("Tower Structure"));
            // A slash is not allowed in a project name.
            Assert.False(CollaborateUtils.IsValidProjectName("Tower/Structure"));
            // Only the file name is returned, without its folder.
            Assert.Equal("local.rvt", CollaborateUtils.DocumentFileName(host.LocalDocument()));
            Assert.Equal("2", CollaborateUtils.DocumentFileSize(document));
            var modified = File.GetLastWriteTime(path);
            // The modified date is the file's last write time, written as the short date, a space,
            // and the short time.
            Assert.Equal(modified.ToShortDateString() + " " + modified.ToShortTimeString(), CollaborateUtils.DocumentFileDateModified(document));
            // LocalDocument's path does not exist on disk, so the date is "Unknown".
            Assert.Equal("Unknown", CollaborateUtils.DocumentFileDateModified(host.LocalDocument()));
            Assert.Equal(2, CollaborateUtils.GetElementCount(document));
            File.Delete(path);
        }

        [Fact]
        public void EnterpriseCollaborationAddsTheTwoWorksetsOnlyToANonCollaborativeDocument()
        {
            var document = host.LocalDocument();
            // A local, non-workshared document gets exactly these two worksets, in this order.
            CollaborateUtils.EnableEnterpriseCollaboration(document);
            Assert.Equal(new[] { "Levels and Grids", "Non-Shared Levels and Grids" }, document.Worksets);
            Assert.True(CollaborateUtils.IsEnterpriseCollaborationEnabled(document));

            // Calling again on the same document and calling on a workshared cloud document both
            // add nothing; the count stays 2 and the refusal is journaled.
            CollaborateUtils.EnableEnterpriseCollaboration(document);
            CollaborateUtils.EnableEnterpriseCollaboration(host.CloudDocument(Host.StructureGuid));
            Assert.Equal(2, document.Worksets.Count);
            Assert.True(host.Journaled("can't turn on worksets because model is already workshared."));
        }

        [Fact] // J18
        public void TheJournalGetsExceptionTextOnlyWhenVerboseAndAnalyticsGetEveryProperty()
        {
            var error = new InvalidOperationException("cloud down");
            // With verbose journaling off, only the caller and prefix are written, with none of
            // the exception's text.
            CollaborateUtils.JournalCollaborationException(host.Application, "Caller", "quiet: ", error);
            Assert.Contains("Collaborate: Caller: quiet: ", host.Application.GetJournalComments());
            DebugModeInterface.VerboseExceptionJournaling = true;
            // With verbose journaling on, the exception's full type name and message follow the
            // prefix.
            CollaborateUtils.JournalCollaborationException("Caller", "verbose: ", error);
            Assert.Contains("Collaborate: Caller: verbose: System.InvalidOperationException: cloud down", host.Application.GetJournalComments());

            var model = new IModel { Id = Host.StructureGuid, Name = "Tower Structure" };
            // Each property is written as " Name: value" with a leading space; null gives
            // "<null>".
            Assert.Equal(" Id: " + Host.StructureGuid + " Name: Tower Structure", CollaborateUtils.ObjectPropertiesAsString(model));
            Assert.Equal("<null>", CollaborateUtils.ObjectPropertiesAsString(null));

            // The item's message is stored as the "message" property next to the item's own
            // properties, and the true argument sets ClearData on the record.
            var item = new LogItem("link loaded");
            item.Properties["model"] = "Tower Structure";
            CollaborateUtils.LogAnalytics(item, true);
            var record = Skyscraper.Records.Last();
            Assert.Equal(new[] { "link loaded", "Tower Structure" }, new[] { record.Properties["message"], record.Properties["model"] });
            Assert.True(record.ClearData);
        }
    }
}
