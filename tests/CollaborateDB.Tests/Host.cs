/*
 * Provides the single xUnit fixture that every test class shares. It holds one host application
 * with the add-in started on it, plus the cloud data. CloudStore, the sign-on settings in
 * ManageSSO and the DebugModeInterface switches are static, so Fill resets all of them and each
 * test constructor calls it again. The assembly attribute turns off parallel runs because every
 * test reads and writes those statics. Tests get documents from CloudDocument and LocalDocument,
 * get a newly built resource server from OpenWithNewServer, and check background work through
 * Journaled and WaitForJournal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using A360ExternalResources;
using Autodesk.C4R.Client.Entities;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Collaborate.Interface;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.UI.Collaborate;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CollaborateDB.Tests
{
    /// <summary>
    /// Links the "Host" collection name to this fixture, so xUnit creates a single Host for all
    /// classes marked with that collection.
    /// </summary>
    [CollectionDefinition("Host")]
    public class HostCollection : ICollectionFixture<Host> { }

    /// <summary>
    /// The CAD host's part: one application on which the add-in is started once, as the host does, and the cloud's
    /// data, refilled before each test.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Fixed guids rather than new ones, so they stay the same across Fill calls and tests can
        /// compare results with them.
        /// </summary>
        public static readonly Guid TowerGuid = new Guid("11111111-0000-0000-0000-000000000001");
        public static readonly Guid BridgeGuid = new Guid("11111111-0000-0000-0000-000000000002");
        public static readonly Guid OldTowerGuid = new Guid("11111111-0000-0000-0000-000000000003");
        public static readonly Guid ArchitectureGuid = new Guid("22222222-0000-0000-0000-000000000001");
        public static readonly Guid StructureGuid = new Guid("22222222-0000-0000-0000-000000000002");
        public static readonly Guid DeckGuid = new Guid("22222222-0000-0000-0000-000000000003");
        /// <summary>
        /// Tower's folder tree: root, then Project Files, then Structure; Archive sits directly
        /// under root. StructureItem is the lineage urn of the original Structure item.
        /// </summary>
        public const string TowerRoot = "urn:adsk.wip:fs.folder:tower-root";
        public const string ProjectFiles = "urn:adsk.wip:fs.folder:tower-files";
        public const string StructureFolder = "urn:adsk.wip:fs.folder:tower-structure";
        public const string ArchiveFolder = "urn:adsk.wip:fs.folder:tower-archive";
        public const string StructureItem = "urn:adsk.wip:dm.lineage:structure";
        public static readonly ExternalResourceType Link = ExternalResourceTypes.BuiltInExternalResourceTypes.RevitLink;
        public static readonly ExternalResourceType Keynote = ExternalResourceTypes.BuiltInExternalResourceTypes.KeynoteTable;

        public Host()
        {
            // A cache folder for each process id keeps this run's local copies apart from other
            // processes. It is set before the add-in starts.
            LocalCloudCache.CacheFolder = Path.Combine(Path.GetTempPath(), "collaborate-tests-" + Process.GetCurrentProcess().Id);
            // The store is filled before the add-in starts, so start-up already sees the regions
            // and hubs.
            Fill();
            // Version "2025" is the value the management projects' versions are compared with:
            // Tower and Bridge match it, Old Tower does not.
            Application = new Application("2025", "25.0.0.1");
            Controlled = new ControlledApplication(Application);
            AddIn = new CollaborateDBApplication();
            StartupResult = AddIn.OnStartup(Controlled);
        }

        public Application Application { get; }
        public ControlledApplication Controlled { get; }
        public CollaborateDBApplication AddIn { get; }
        public ExternalDBApplicationResult StartupResult { get; }

        public static ExternalService ResourceService => ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.ExternalResourceService);

        public static ICloudExternalServer CloudServer
        {
            get
            {
                var service = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.CloudExternalService);
                // Single throws unless exactly one cloud server is registered.
                return (ICloudExternalServer)service.GetServer(service.GetRegisteredServerIds().Single());
            }
        }

        /// <summary>Two hubs; Tower (two models, a folder tree), Bridge and an older release's project.</summary>
        public static void Fill()
        {
            // The collections are cleared before being rebuilt, so items added by a test do not
            // survive into the next one.
            CloudStore.Clear();
            CloudStore.AddRegion("US", "gateway", "management");
            CloudStore.AddRegion("EMEA", "gateway", "management");
            // The hub id prefixes matter: HasBIM360Accounts is true only while a "b." hub exists,
            // and Pavilion sits in the "a." hub.
            CloudStore.Hubs.Add(new StoredHub { Id = "b.1001", Name = "Contoso Design", Region = "US" });
            CloudStore.Hubs.Add(new StoredHub { Id = "a.2002", Name = "Studio Team", Region = "EMEA" });
            CloudStore.Projects.Add(new StoredProject { Id = "b.tower", Name = "Tower", Guid = TowerGuid, HubId = "b.1001", RootFolderId = TowerRoot });
            CloudStore.Projects.Add(new StoredProject { Id = "b.bridge", Name = "Bridge", Guid = BridgeGuid, HubId = "b.1001", RootFolderId = "urn:adsk.wip:fs.folder:bridge-root" });
            CloudStore.Projects.Add(new StoredProject { Id = "a.pavilion", Name = "Pavilion", Guid = Guid.NewGuid(), HubId = "a.2002", RootFolderId = "urn:adsk.wip:fs.folder:pavilion-root" });
            CloudStore.Folders.Add(new StoredFolder { Id = TowerRoot, Name = "root", ProjectId = "b.tower" });
            CloudStore.Folders.Add(new StoredFolder { Id = ProjectFiles, Name = "Project Files", ProjectId = "b.tower", ParentId = TowerRoot });
            CloudStore.Folders.Add(new StoredFolder { Id = StructureFolder, Name = "Structure", ProjectId = "b.tower", ParentId = ProjectFiles });
            // Archive grants only "read", which makes the cloud guid lookup return nothing for the
            // items in it.
            CloudStore.Folders.Add(new StoredFolder { Id = ArchiveFolder, Name = "Archive", ProjectId = "b.tower", ParentId = TowerRoot, Permissions = new List<string> { "read" } });
            CloudStore.Folders.Add(new StoredFolder { Id = "urn:adsk.wip:fs.folder:pavilion-files", Name = "Project Files", ProjectId = "a.pavilion" });
            // Two items share the name "Tower Architecture". The first is single-user, has a
            // random model guid and no original urn; the second carries ArchitectureGuid. The
            // lookup must pick the second.
            CloudStore.Items.Add(new StoredItem { Id = "urn:adsk.wip:dm.lineage:architecture-v1", DisplayName = "Tower Architecture", TipVersionName = "Tower Architecture v1", FolderId = ProjectFiles, ModelGuid = Guid.NewGuid(), ProjectGuid = TowerGuid, SingleUser = true });
            CloudStore.Items.Add(new StoredItem { Id = "urn:adsk.wip:dm.lineage:architecture", DisplayName = "Tower Architecture", TipVersionName = "Tower Architecture v2", FolderId = ProjectFiles, ModelGuid = ArchitectureGuid, ProjectGuid = TowerGuid, OriginalItemUrn = "urn:adsk.wip:dm.lineage:architecture" });
            // The Archive copy and the original both name StructureItem as their original item,
            // but only the original lies under Project Files.
            CloudStore.Items.Add(new StoredItem { Id = "urn:adsk.wip:dm.lineage:structure-copy", DisplayName = "Tower Structure (copy)", FolderId = ArchiveFolder, ModelGuid = StructureGuid, ProjectGuid = TowerGuid, OriginalItemUrn = StructureItem });
            CloudStore.Items.Add(new StoredItem { Id = StructureItem, DisplayName = "Tower Structure", FolderId = StructureFolder, ModelGuid = StructureGuid, ProjectGuid = TowerGuid, OriginalItemUrn = StructureItem });
            CloudStore.ManagementProjects.Add(new StoredManagementProject { Guid = TowerGuid, Name = "Tower", Version = 2025, ExternalProjectId = "b.tower", ExternalHubId = "b.1001" });
            CloudStore.ManagementProjects.Add(new StoredManagementProject { Guid = BridgeGuid, Name = "Bridge", Version = 2025, ExternalProjectId = "b.bridge", ExternalHubId = "b.1001" });
            // Old Tower's version 2024 differs from the application's 2025, so Execute rejects it.
            CloudStore.ManagementProjects.Add(new StoredManagementProject { Guid = OldTowerGuid, Name = "Old Tower", Version = 2024, ExternalProjectId = "b.oldtower", ExternalHubId = "b.1001" });
            CloudStore.Models.Add(new StoredModel { Guid = ArchitectureGuid, ProjectGuid = TowerGuid, Name = "Tower Architecture", UsersWithPermission = { "alex" } });
            CloudStore.Models.Add(new StoredModel
            {
                Guid = StructureGuid, ProjectGuid = TowerGuid, Name = "Tower Structure", Version = 4, ParentUrn = StructureFolder, LineageUrn = StructureItem,
                Users = { "alex" }, UsersWithPermission = { "alex", "sam" }
            });
            CloudStore.Models.Add(new StoredModel { Guid = DeckGuid, ProjectGuid = BridgeGuid, Name = "Bridge Deck", UsersWithPermission = { "alex" } });
            ManageSSO.UserId = "user-1";
            // Must match the names in the models' permission lists and in the expected publish
            // journal lines.
            ManageSSO.UserName = "alex";
            ManageSSO.AccessToken = "token-1";
            ManageSSO.Server = 0;
            // Tests turn these switches on, so each refill turns them off again.
            DebugModeInterface.EnableAttachedResourcesForA360 = false;
            DebugModeInterface.VerboseExceptionJournaling = false;
            DebugModeInterface.RegressionTestCloudBasedWorkflow = false;
        }

        /// <summary>A document of a cloud model of Tower.</summary>
        public Document CloudDocument(Guid modelGuid)
        {
            // Every cloud document is in Tower, is workshared, and uses the given model guid as
            // its central guid.
            return new Document(Application, "C:\\models\\cloud.rvt") { IsModelInCloud = true, IsWorkshared = true, WorksharingProjectGUID = TowerGuid, WorksharingCentralGUID = modelGuid };
        }

        /// <summary>A saved document that is not in the cloud and not workshared.</summary>
        public Document LocalDocument()
        {
            // Nothing exists at this path on disk, so file facts such as the modified date come
            // back as unknown.
            return new Document(Application, "C:\\models\\local.rvt");
        }

        /// <summary>Opens the document so that the add-in builds a new resource server, with or without keynote tables.</summary>
        public A360ResourceServer OpenWithNewServer(Document document, bool keynotes = false)
        {
            // Another document is opened first, which the summary gives as the way to make the
            // add-in build a new server. The keynote switch is on only while the target document
            // opens, so only that server sees it.
            Application.OpenDocument(LocalDocument());
            DebugModeInterface.EnableAttachedResourcesForA360 = keynotes;
            Application.OpenDocument(document);
            DebugModeInterface.EnableAttachedResourcesForA360 = false;
            // The server is read back from the resource service under its fixed id.
            return (A360ResourceServer)ResourceService.GetServer(A360ResourceServer.ServerId);
        }

        public bool Journaled(string text)
        {
            // Matches any substring in any journal comment of the shared application. Fill does
            // not clear the journal, so lines written earlier in the session also match.
            return Application.GetJournalComments().Any(c => c.Contains(text));
        }

        /// <summary>Waits for a background job's journal line.</summary>
        public void WaitForJournal(string text)
        {
            // Polls at most 100 times with 100 ms between checks, about ten seconds in all, and
            // then asserts so that a missing line fails with the text it was waiting for.
            for (int i = 0; i < 100 && !Journaled(text); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(Journaled(text), "The journal has no line with: " + text);
        }
    }
}
