/*
 * Exercises the cloud external server that the host's registry holds against the in-memory cloud
 * data, which Host.Fill rebuilds before each test. Each test calls the server directly and then
 * checks its out values, the CloudStore collections, or lines in the host application's journal.
 * Several tests edit the store: they drop permissions, endpoints, hubs or items, or add projects.
 * They depend on the constructor's refill so that those edits do not carry into the next test. The
 * shared "Host" collection runs the tests one after another.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.C4R.Client.Entities;
using Autodesk.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.UI.Collaborate;
using Xunit;

namespace CollaborateDB.Tests
{
    /// <summary>
    /// Joins the collection whose single Host fixture is shared by every test class, so the add-in
    /// is started only once.
    /// </summary>
    [Collection("Host")]
    public class CloudExternalServerTests
    {
        private readonly Host host;
        /// <summary>
        /// xUnit makes a new instance for each test, so the server is looked up again each time;
        /// Host.CloudServer throws unless exactly one server is registered.
        /// </summary>
        private readonly ICloudExternalServer server = Host.CloudServer;

        public CloudExternalServerTests(Host host)
        {
            this.host = host;
            // The fixture is built once, so each test instance refills the store itself to undo
            // what earlier tests changed.
            Host.Fill();
        }

        /// <summary>
        /// Always asks for the Tower project in region "US". The six out values are returned in a
        /// fixed order (hub id, project id, project name, folder urn, model urn, model name) so
        /// that a test can compare them with one array.
        /// </summary>
        private string[] ModelInfo(bool forceToTraverse, Guid modelGuid)
        {
            server.GetCloudModelInfo(forceToTraverse, "US", Host.TowerGuid, modelGuid, out var hubId, out var projectId, out var projectName, out var folderUrn, out var modelUrn, out var modelName);
            return new[] { hubId, projectId, projectName, folderUrn, modelUrn, modelName };
        }

        [Fact] // J8
        public void ExecuteFindsOrAddsTheCloudProjectOfTheHubAndProjectIds()
        {
            // Tower is already a management project whose external id is "b.tower", so Execute
            // writes its stored guid and version back into the info object.
            var tower = new CloudProjectInfo { HubId = "b.1001", ProjectId = "b.tower", ProjectName = "Tower" };
            server.Execute(tower);
            Assert.Equal(Host.TowerGuid, tower.ProjectGuid);
            Assert.Equal(2025, tower.ProjectVersion);

            // No stored project has the id "b.annex", so Execute adds one; the test finds it by
            // that id and checks that its guid was copied back and that its name and version 2025
            // are as expected.
            var annex = new CloudProjectInfo { HubId = "b.1001", ProjectId = "b.annex", ProjectName = "Annex" };
            server.Execute(annex);
            var added = CloudStore.ManagementProjects.Single(p => p.ExternalProjectId == "b.annex");
            Assert.Equal(new object[] { added.Guid, "Annex", 2025 }, new object[] { annex.ProjectGuid, added.Name, added.Version });
        }

        [Fact]
        public void ExecuteRejectsAProjectOfAnotherVersionAndIgnoresMissingIds()
        {
            // The stored "b.oldtower" project has version 2024, while the host application reports
            // "2025", so Execute throws and leaves ProjectGuid empty.
            var old = new CloudProjectInfo { HubId = "b.1001", ProjectId = "b.oldtower", ProjectName = "Old Tower" };
            Assert.Throws<Autodesk.Revit.Exceptions.InvalidOperationException>(() => server.Execute(old));
            Assert.Equal(Guid.Empty, old.ProjectGuid);
            Assert.True(host.Journaled("Collaborate: GetProjectGuid: Failed to add cloud project due to"));

            // A null info and an info with no ProjectId both return without adding anything, so
            // the project count is unchanged.
            int projects = CloudStore.ManagementProjects.Count;
            server.Execute(null);
            server.Execute(new CloudProjectInfo { HubId = "b.1001" });
            Assert.Equal(projects, CloudStore.ManagementProjects.Count);
        }

        [Fact] // J9
        public void FolderLocationInformationFillsHubRegionAndProject()
        {
            // The region "US" is not passed in; it comes from the stored hub "b.1001", while the
            // name and guid come from the Tower project.
            var data = new CloudProjectInfo();
            server.GetProjectInfoFromFolderLocationInformation("b.1001", "b.tower", data);
            Assert.Equal(new object[] { "b.1001", "US", "b.tower", "Tower", Host.TowerGuid },
                new object[] { data.HubId, data.Region, data.ProjectId, data.ProjectName, data.ProjectGuid });

            // An unknown hub or an unknown project each raise ArgumentException, and the journal
            // records the invalid ids.
            Assert.Throws<ArgumentException>(() => server.GetProjectInfoFromFolderLocationInformation("b.9999", "b.tower", new CloudProjectInfo()));
            Assert.Throws<ArgumentException>(() => server.GetProjectInfoFromFolderLocationInformation("b.1001", "b.unknown", new CloudProjectInfo()));
            Assert.True(host.Journaled("Collaborate: GetProjectInfoFromFolderLocationInformation: Invalid cloud ids."));
        }

        [Fact] // J10
        public void CloudGuidsComeFromTheNewestItemOfThatName()
        {
            // Two items in Project Files share the name "Tower Architecture"; the result must
            // carry ArchitectureGuid, which belongs to the second item added, not the first. The
            // dictionary keys hold guid strings.
            var guids = server.GetCloudGUIDsByCloudModelInfo("US", "b.tower", Host.ProjectFiles, "Tower Architecture");
            Assert.Equal(Host.ArchitectureGuid.ToString(), guids["ModelGuid"]);
            Assert.Equal(Host.TowerGuid.ToString(), guids["ProjectGuid"]);
            // "Tower" is not the display name of any item in the folder, so the dictionary is
            // empty.
            Assert.Empty(server.GetCloudGUIDsByCloudModelInfo("US", "b.tower", Host.ProjectFiles, "Tower"));
        }

        [Fact]
        public void CloudGuidsNeedCreatePermissionAndTeamProjectsGiveNone()
        {
            // The copy lives in the Archive folder, whose only permission is "read", so no guids
            // come back even though the item exists.
            Assert.Empty(server.GetCloudGUIDsByCloudModelInfo("US", "b.tower", Host.ArchiveFolder, "Tower Structure (copy)"));
            // The Pavilion item has guids of its own, but it belongs to hub "a.2002", and the
            // lookup still gives an empty result.
            CloudStore.Items.Add(new StoredItem { Id = "urn:adsk.wip:dm.lineage:pavilion", DisplayName = "Pavilion", FolderId = "urn:adsk.wip:fs.folder:pavilion-files", ModelGuid = Guid.NewGuid(), ProjectGuid = Guid.NewGuid() });
            Assert.Empty(server.GetCloudGUIDsByCloudModelInfo("EMEA", "a.pavilion", "urn:adsk.wip:fs.folder:pavilion-files", "Pavilion"));
        }

        [Fact] // J11
        public void ModelInfoComesFromTheManagementAndModelServices()
        {
            // Without traversal, the folder and item urns match the stored Structure model's
            // ParentUrn and LineageUrn.
            Assert.Equal(new[] { "b.1001", "b.tower", "Tower", Host.StructureFolder, Host.StructureItem, "Tower Structure" }, ModelInfo(false, Host.StructureGuid));
        }

        [Fact]
        public void WhenForcedOrRefusedTheFoldersAreSearchedForTheOriginalItem()
        {
            var expected = new[] { "b.1001", "b.tower", "Tower", Host.StructureFolder, Host.StructureItem, "Tower Structure" };
            // ParentUrn is pointed elsewhere, yet forced traversal still reports StructureFolder,
            // so traversal finds the item by searching the folders rather than reading ParentUrn.
            CloudStore.FindModel(Host.TowerGuid, Host.StructureGuid).ParentUrn = "urn:adsk.wip:fs.folder:elsewhere";
            Assert.Equal(expected, ModelInfo(true, Host.StructureGuid));

            // The signed-in user name set by Fill is taken off the model's permission list; the
            // unforced call then falls back to traversal, journals that it did so, and gets the
            // same answer.
            CloudStore.FindModel(Host.TowerGuid, Host.StructureGuid).UsersWithPermission.Remove("alex");
            Assert.Equal(expected, ModelInfo(false, Host.StructureGuid));
            Assert.True(host.Journaled("is about to try with traverse mode."));

            // The permission is still missing, so the call traverses again; with the original item
            // gone it finds nothing and throws ArgumentException.
            CloudStore.Items.RemoveAll(i => i.Id == Host.StructureItem);
            Assert.Throws<ArgumentException>(() => ModelInfo(false, Host.StructureGuid));
        }

        [Fact] // J12
        public async Task HubsAndProjectsAreListedSortedAndTheClientsServeEachRegion()
        {
            // Hub names are paired with their region, so each hub's region is checked as well.
            Assert.Equal(new[] { "Contoso Design/US", "Studio Team/EMEA" }, server.GetHubs().Select(h => h.Name + "/" + h.Region));
            var projects = server.GetProjects("b.1001", "US");
            // Tower was added before Bridge, so this order shows that the list is sorted by name;
            // Pavilion belongs to another hub and is left out.
            Assert.Equal(new[] { "Bridge", "Tower" }, projects.Select(p => p.Name));
            // After sorting, Tower is at index 1 and carries its management guid.
            Assert.Equal(Host.TowerGuid, projects[1].Guid);
            Assert.True(server.HasBIM360Accounts());
            Assert.True(server.EnsureGatewayClientInitialized());
            // A folder urn is accepted and an https address is not.
            Assert.True(server.IsValidUrn(Host.ProjectFiles));
            Assert.False(server.IsValidUrn("https://files.example/tower"));

            var manager = CollaborateDBApplication.CloudResourceManager;
            Assert.NotNull(await manager.GetChannelClient("EMEA"));
            Assert.NotNull(await manager.GetFeatureFlagsClient());
            Assert.NotNull(await manager.GetForgeClientAsync("US"));
            // No region "MARS" was registered, so no client is created for it.
            Assert.Null(await manager.GetForgeClientAsync("MARS"));
        }

        [Fact]
        public void ProjectsAreReadPageByPageAndAFailedPageGivesNone()
        {
            // Adds 450 projects to the hub, giving 452 in all with Bridge and Tower. The names are
            // zero-padded so that "P000" to "P449" sort between "Bridge" and "Tower".
            for (int i = 0; i < 450; i++)
            {
                CloudStore.Projects.Add(new StoredProject { Id = "b.p" + i, Name = "P" + i.ToString("000"), HubId = "b.1001", RootFolderId = "urn:adsk.wip:fs.folder:p" + i });
            }
            // Every one of the 452 must come back, whatever page size the client uses.
            var projects = server.GetProjects("b.1001", "US");
            Assert.Equal(452, projects.Count);
            Assert.Equal(new[] { "Bridge", "P000", "P001" }, projects.Take(3).Select(p => p.Name));
            Assert.Equal("Tower", projects.Last().Name);

            // An unknown hub fails on the first page request (page 0); the failure is journaled
            // and the list is empty.
            Assert.Empty(server.GetProjects("b.9999", "US"));
            Assert.True(host.Journaled("GetProjectsAsync(page#=0, correlationId="));
        }

        [Fact]
        public async Task TheGatewayNeedsADefaultEndpointAndBusinessHubsStartWithB()
        {
            // Removing the US endpoint leaves the default gateway endpoint null, as the journal
            // line shows, so a freshly built manager cannot initialise its gateway.
            CloudStore.Endpoints.Remove("US");
            Assert.False(await new CloudResourceManager().EnsureGatewayClientInitializedAsync());
            Assert.True(host.Journaled("the default gateway endpoint is null"));

            // Only hub "a.2002" remains once every "b." hub is removed, and HasBIM360Accounts
            // turns false.
            CloudStore.Hubs.RemoveAll(h => h.Id.StartsWith("b."));
            Assert.False(server.HasBIM360Accounts());
        }

        [Fact]
        public void RequestsTheServiceRefusesGiveNothing()
        {
            // Without an access token the service answers 401; GetHubs journals the status and
            // returns an empty list, and GetProjects also returns an empty list.
            ManageSSO.AccessToken = null;
            Assert.Empty(server.GetHubs());
            Assert.True(host.Journaled("Collaborate: CloudResourceManager.GetHubs: get hubs failed (correlation id ''): status 401 Unauthorized"));
            Assert.Empty(server.GetProjects("b.1001", "US"));
        }

        [Fact] // J13
        public void PublishingAModelPathJournalsTheNewVersionOrAnInvalidGuid()
        {
            // Publishing runs in the background, so the test polls the journal. The store holds
            // version 4, so the journal line names version 5.
            var document = host.CloudDocument(Host.StructureGuid);
            server.PublishModel(document, new CloudPath(Host.TowerGuid, "Tower", Host.StructureGuid, "Tower Structure"));
            host.WaitForJournal("Collaborate: PublishModelOnA360: User alex published model " + Host.StructureGuid + "(Version 5) successfully at ");

            // An empty model guid is rejected with a journal line.
            server.PublishModel(document, new CloudPath(Host.TowerGuid, "Tower", Guid.Empty, "Nothing"));
            Assert.True(host.Journaled("Collaborate: PublishModel: Invalid model guid."));
        }
    }
}
