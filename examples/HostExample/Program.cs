// The host's part, and no more: fills the cloud replacement's store with a little data, starts the
// add-in the way the CAD host does, opens a cloud document, uses the servers the add-in registered,
// shuts the add-in down and prints what it saw and the journal.
using System;
using System.Linq;
using Autodesk.C4R.Client.Entities;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.Revit.UI.Collaborate;

static class Program
{
    static void Main()
    {
        Guid towerGuid = Guid.NewGuid(), architectureGuid = Guid.NewGuid(), structureGuid = Guid.NewGuid();
        CloudStore.AddRegion("US", "gateway", "management");
        CloudStore.AddRegion("EMEA", "gateway", "management");
        CloudStore.Hubs.Add(new StoredHub { Id = "b.1001", Name = "Contoso Design", Region = "US" });
        CloudStore.Hubs.Add(new StoredHub { Id = "a.2002", Name = "Studio Team", Region = "EMEA" });
        // RootFolderId must equal the Id of a stored folder for the data-management stub to find
        // that project's top folders. Only Tower gets folders below, so Bridge and Pavilion have
        // none.
        CloudStore.Projects.Add(new StoredProject { Id = "b.tower", Name = "Tower", Guid = towerGuid, HubId = "b.1001", RootFolderId = "urn:adsk.wip:fs.folder:tower-root" });
        CloudStore.Projects.Add(new StoredProject { Id = "b.bridge", Name = "Bridge", Guid = Guid.NewGuid(), HubId = "b.1001", RootFolderId = "urn:adsk.wip:fs.folder:bridge-root" });
        CloudStore.Projects.Add(new StoredProject { Id = "a.pavilion", Name = "Pavilion", Guid = Guid.NewGuid(), HubId = "a.2002", RootFolderId = "urn:adsk.wip:fs.folder:pavilion-root" });
        CloudStore.Folders.Add(new StoredFolder { Id = "urn:adsk.wip:fs.folder:tower-root", Name = "root", ProjectId = "b.tower" });
        CloudStore.Folders.Add(new StoredFolder { Id = "urn:adsk.wip:fs.folder:tower-files", Name = "Project Files", ProjectId = "b.tower", ParentId = "urn:adsk.wip:fs.folder:tower-root" });
        // The management project shares Tower's Guid and points back to its data-management
        // project and hub. CloudStore.SaveModel returns null for any project Guid that has no
        // entry here.
        CloudStore.ManagementProjects.Add(new StoredManagementProject { Guid = towerGuid, Name = "Tower", Version = 2025, ExternalProjectId = "b.tower", ExternalHubId = "b.1001" });
        // architectureGuid is also the document's WorksharingCentralGUID, so
        // CloudStore.FindModel(towerGuid, architectureGuid) finds this model. It keeps the default
        // Version of 1, while the structure model starts at 4.
        CloudStore.Models.Add(new StoredModel { Guid = architectureGuid, ProjectGuid = towerGuid, Name = "Tower Architecture" });
        CloudStore.Models.Add(new StoredModel { Guid = structureGuid, ProjectGuid = towerGuid, Name = "Tower Structure", Version = 4 });
        // ForgeClient answers every request with a 401 status while ManageSSO.getAccessToken()
        // gives null or empty, so the signed-in user is set before any cloud call.
        ManageSSO.UserId = "user-1";
        ManageSSO.UserName = "alex";
        ManageSSO.AccessToken = "token-1";

        var application = new Application("2025", "25.0.0.1");
        var controlledApplication = new ControlledApplication(application);
        var addIn = new CollaborateDBApplication();
        // Startup comes first because the servers queried below are those the add-in registers
        // here.
        Console.WriteLine("OnStartup: " + addIn.OnStartup(controlledApplication));

        // The GUIDs tie this document to the Tower management project and the Tower Architecture
        // model seeded above.
        var document = new Document(application, "/models/Tower Architecture.rvt")
        {
            IsModelInCloud = true, IsWorkshared = true, WorksharingProjectGUID = towerGuid, WorksharingCentralGUID = architectureGuid
        };
        application.OpenDocument(document);

        var resourceService = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.ExternalResourceService);
        // Single throws unless exactly one server is registered for the resource service.
        var resourceServer = (IExternalResourceServer)resourceService.GetServer(resourceService.GetRegisteredServerIds().Single());
        Console.WriteLine("Resource server: " + resourceServer.GetName() + " (" + resourceServer.GetDescription() + ")");
        var link = ExternalResourceTypes.BuiltInExternalResourceTypes.RevitLink;
        var root = new ExternalResourceBrowserData(link, "/");
        resourceServer.SetupBrowserData(root);
        Console.WriteLine("Browse /: " + string.Join(", ", root.SubFolders));
        // First throws when browsing "/" listed no subfolders. The child path is "/" followed by
        // the first folder's name.
        var projectFolder = new ExternalResourceBrowserData(link, "/" + root.SubFolders.First());
        resourceServer.SetupBrowserData(projectFolder);
        Console.WriteLine("Browse " + projectFolder.FolderPath + ": " + string.Join(", ", projectFolder.Resources.Select(r => r.Key)));

        var linked = projectFolder.Resources.First();
        // The Value of the first resource listed in the project folder becomes the reference's
        // information. The reference is tied to this server's id.
        var reference = new ExternalResourceReference(resourceServer.GetServerId(), linked.Value, "", "");
        var content = new LinkLoadContent();
        resourceServer.LoadResource(Guid.NewGuid(), link, reference, new ExternalResourceLoadContext(LoadOperationType.Explicit), content);
        // The cast throws unless the loaded link data path is a FilePath.
        Console.WriteLine("Load " + resourceServer.GetInSessionPath(reference, "") + ": " + content.LoadStatus + " at " + ((FilePath)content.GetLinkDataPath()).Path);

        var cloudService = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.CloudExternalService);
        // As with the resource service, Single requires exactly one registered cloud server.
        var cloudServer = (ICloudExternalServer)cloudService.GetServer(cloudService.GetRegisteredServerIds().Single());
        foreach (var hub in cloudServer.GetHubs())
        {
            var projects = cloudServer.GetProjects(hub.Id, hub.Region);
            Console.WriteLine("Hub " + hub.Name + " (" + hub.Id + ", " + hub.Region + "): " + string.Join(", ", projects.Select(p => p.Name)));
        }

        // The document is closed before shutdown, and the journal is read last so it holds what
        // both steps wrote.
        application.CloseDocument(document);
        Console.WriteLine("OnShutdown: " + addIn.OnShutdown(controlledApplication));
        Console.WriteLine("Journal:");
        foreach (var comment in application.GetJournalComments())
        {
            Console.WriteLine("  " + comment);
        }
    }
}
