/*
 * Tests the resource server that serves linked cloud models and, when the switch allows, keynote
 * tables. Each test opens a Tower cloud document through Host.OpenWithNewServer to get a server
 * built for that document. It then browses, loads or queries references made by LinkTo, and checks
 * load statuses, local cache copies read with BasicFileInfo, collected exceptions, and the
 * server's descriptive values. Loading compares the version of the local copy with the version in
 * the store, so several tests change the store's version between loads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using A360ExternalResources;
using Autodesk.C4R.Client.Entities;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Collaborate.Interface;
using Xunit;

namespace CollaborateDB.Tests
{
    [Collection("Host")]
    public class ResourceServerTests
    {
        private readonly Host host;

        public ResourceServerTests(Host host)
        {
            this.host = host;
            Host.Fill();
        }

        /// <summary>
        /// The server fills SubFolders and Resources of the data it receives for this resource type
        /// and path.
        /// </summary>
        private static ExternalResourceBrowserData Browse(IExternalResourceServer server, ExternalResourceType type, string path)
        {
            var data = new ExternalResourceBrowserData(type, path);
            server.SetupBrowserData(data);
            return data;
        }

        /// <summary>
        /// A link reference is only these two keys, each holding a guid string, with both path
        /// strings left empty.
        /// </summary>
        private static ExternalResourceReference LinkTo(Guid projectGuid, Guid modelGuid)
        {
            var info = new Dictionary<string, string> { { "LinkedModelProjectId", projectGuid.ToString() }, { "LinkedModelModelId", modelGuid.ToString() } };
            return new ExternalResourceReference(A360ResourceServer.ServerId, info, "", "");
        }

        /// <summary>
        /// Uses a new load request id and a new content object for each load; the load type
        /// defaults to Explicit.
        /// </summary>
        private static LinkLoadContent Load(IExternalResourceServer server, ExternalResourceReference reference, LoadOperationType type = LoadOperationType.Explicit)
        {
            var content = new LinkLoadContent();
            server.LoadResource(Guid.NewGuid(), Host.Link, reference, new ExternalResourceLoadContext(type), content);
            return content;
        }

        [Fact] // J3
        public void BrowsingLinksListsTheHostProjectThenItsModelsExceptTheHostModel()
        {
            var document = host.CloudDocument(Host.ArchitectureGuid);
            var server = host.OpenWithNewServer(document);

            // The root lists only the host document's project, even though the hub has others.
            Assert.Equal(new[] { "Tower" }, Browse(server, Host.Link, "/").SubFolders);
            // Tower has two models, but the host model Tower Architecture is left out, so only
            // Tower Structure is listed, keyed by name with a reference dictionary as its value.
            var model = Assert.Single(Browse(server, Host.Link, "/Tower").Resources);
            Assert.Equal("Tower Structure", model.Key);
            Assert.Equal(Host.TowerGuid.ToString(), model.Value["LinkedModelProjectId"]);
            Assert.Equal(Host.StructureGuid.ToString(), model.Value["LinkedModelModelId"]);

            // After the host document is closed, the root is empty.
            host.Application.CloseDocument(document);
            Assert.Empty(Browse(server, Host.Link, "/").SubFolders);
        }

        [Fact] // J4
        public void KeynoteTablesAreBrowsedOnlyWhenTheSwitchWasOnAtConstructionAndCloudFailuresListNothing()
        {
            var document = host.CloudDocument(Host.ArchitectureGuid);
            // This server was built with the keynote switch off, so keynote browsing lists
            // nothing.
            Assert.Empty(Browse(host.OpenWithNewServer(document), Host.Keynote, "/").SubFolders);

            var server = host.OpenWithNewServer(document, keynotes: true);
            // With the switch on, keynote browsing lists every management project in stored order,
            // Old Tower included.
            Assert.Equal(new[] { "Tower", "Bridge", "Old Tower" }, Browse(server, Host.Keynote, "/").SubFolders);
            // Without an access token the cloud call fails, and the listing is empty rather than
            // an error.
            ManageSSO.AccessToken = null;
            Assert.Empty(Browse(server, Host.Keynote, "/").SubFolders);
        }

        [Fact] // J5
        public void LoadingALinkOfTheHostProjectCreatesTheLocalCopyAtItsCachePath()
        {
            var server = host.OpenWithNewServer(host.CloudDocument(Host.ArchitectureGuid));
            string localCopy = LocalCloudCache.getLinkedModel(Host.TowerGuid, Host.StructureGuid);
            // The copy is deleted so that the load must create it at the path the cache gives.
            File.Delete(localCopy);

            var content = Load(server, LinkTo(Host.TowerGuid, Host.StructureGuid));

            Assert.Equal(ExternalResourceLoadStatus.Succeeded, content.LoadStatus);
            Assert.Equal(localCopy, ((FilePath)content.GetLinkDataPath()).Path);
            // The new local copy carries the store's version 4.
            Assert.Equal(4, BasicFileInfo.Extract(localCopy).LatestCentralVersion);
        }

        [Fact]
        public void ALinkToAnotherProjectFailsAndKeepsTheReasonWithTheNames()
        {
            var server = host.OpenWithNewServer(host.CloudDocument(Host.ArchitectureGuid));
            // Clears exceptions left over from opening, so only this load's exception is counted.
            server.GetAndClearAllExceptions();

            // The host document is in Tower, but the link points to a Bridge model, so the load
            // fails.
            var content = Load(server, LinkTo(Host.BridgeGuid, Host.DeckGuid));

            Assert.Equal(ExternalResourceLoadStatus.LoadFailure, content.LoadStatus);
            var invalid = Assert.IsType<InvalidLinkBetweenDifferentA360Projects>(Assert.Single(server.GetAndClearAllExceptions()));
            Assert.Equal(new[] { "Tower", "Tower Architecture", "Bridge Deck" }, new[] { invalid.HostProject, invalid.HostModel, invalid.LinkedModel });
            // Reading the exceptions also clears them, so a second read is empty.
            Assert.Empty(server.GetAndClearAllExceptions());
        }

        [Fact]
        public void AStaleLocalCopyIsRecreatedExceptOnAnAutomaticLoadWithAHostDocument()
        {
            var server = host.OpenWithNewServer(host.CloudDocument(Host.ArchitectureGuid));
            string localCopy = LocalCloudCache.getLinkedModel(Host.TowerGuid, Host.StructureGuid);
            Load(server, LinkTo(Host.TowerGuid, Host.StructureGuid));
            // The central moves ahead to version 7, while the local copy stays at 4.
            CloudStore.FindModel(Host.TowerGuid, Host.StructureGuid).Version = 7;

            // An automatic load keeps the stale copy at 4, because a host document is open.
            Assert.Equal(ExternalResourceLoadStatus.Succeeded, Load(server, LinkTo(Host.TowerGuid, Host.StructureGuid), LoadOperationType.Automatic).LoadStatus);
            Assert.Equal(4, BasicFileInfo.Extract(localCopy).LatestCentralVersion);

            // An explicit load replaces the copy with version 7.
            Assert.Equal(ExternalResourceLoadStatus.Succeeded, Load(server, LinkTo(Host.TowerGuid, Host.StructureGuid)).LoadStatus);
            Assert.Equal(7, BasicFileInfo.Extract(localCopy).LatestCentralVersion);
        }

        [Fact]
        public void ACopyAheadOfARolledBackCentralOrABrokenCopyIsRefetched()
        {
            var server = host.OpenWithNewServer(host.CloudDocument(Host.ArchitectureGuid));
            string localCopy = LocalCloudCache.getLinkedModel(Host.TowerGuid, Host.StructureGuid);
            Load(server, LinkTo(Host.TowerGuid, Host.StructureGuid));
            // The central goes back to version 2, behind the copy's 4.
            CloudStore.FindModel(Host.TowerGuid, Host.StructureGuid).Version = 2;

            // A copy ahead of its central also counts as out of date and is fetched again at 2;
            // the check is journaled.
            Assert.Equal(ExternalResourceLoadStatus.Succeeded, Load(server, LinkTo(Host.TowerGuid, Host.StructureGuid)).LoadStatus);
            Assert.Equal(2, BasicFileInfo.Extract(localCopy).LatestCentralVersion);
            Assert.True(host.Journaled("Collaborate: IsUpToDate in NeedToUpdateLocalCopy:"));

            // A copy that can no longer be read as a model is fetched again as well.
            File.WriteAllText(localCopy, "not a model");
            Assert.Equal(ExternalResourceLoadStatus.Succeeded, Load(server, LinkTo(Host.TowerGuid, Host.StructureGuid)).LoadStatus);
            Assert.Equal(2, BasicFileInfo.Extract(localCopy).LatestCentralVersion);
        }

        [Fact]
        public void ContentThatIsNotLinkContentFailsAndAnUnservedTypeIsLeftUntouched()
        {
            var server = host.OpenWithNewServer(host.CloudDocument(Host.ArchitectureGuid));
            var notLink = new ExternalResourceLoadContent();
            // A link load needs LinkLoadContent; a plain load content fails.
            server.LoadResource(Guid.NewGuid(), Host.Link, LinkTo(Host.TowerGuid, Host.StructureGuid), new ExternalResourceLoadContext(LoadOperationType.Explicit), notLink);
            Assert.Equal(ExternalResourceLoadStatus.LoadFailure, notLink.LoadStatus);

            var keynote = new KeyBasedTreeEntriesLoadContent();
            // The server does not support keynotes, so the keynote content is left Uninitialized
            // rather than marked failed.
            server.LoadResource(Guid.NewGuid(), Host.Keynote, LinkTo(Host.TowerGuid, Host.StructureGuid), new ExternalResourceLoadContext(LoadOperationType.Explicit), keynote);
            Assert.Equal(ExternalResourceLoadStatus.Uninitialized, keynote.LoadStatus);
        }

        [Fact] // J6
        public void InSessionPathsNameTheProjectAndModelAfreshOrKeepTheSavedPath()
        {
            var server = host.OpenWithNewServer(host.CloudDocument(Host.ArchitectureGuid), keynotes: true);
            var keynoteInfo = new Dictionary<string, string> { { "ProjectId", Host.TowerGuid.ToString() }, { "ResourceId", Guid.NewGuid().ToString() } };

            Assert.Equal("A360://Tower/Tower Structure", server.GetInSessionPath(LinkTo(Host.TowerGuid, Host.StructureGuid), "saved"));
            CloudStore.FindModel(Host.TowerGuid, Host.StructureGuid).Name = "Tower Frame";
            Assert.Equal("A360://Tower/Tower Frame", server.GetInSessionPath(LinkTo(Host.TowerGuid, Host.StructureGuid), "saved"));
            // A reference with a "ProjectId" key gives only the project part of the path.
            Assert.Equal("A360://Tower", server.GetInSessionPath(new ExternalResourceReference(A360ResourceServer.ServerId, keynoteInfo, "", ""), "saved"));
            // A reference with neither kind of key falls back to the saved path.
            Assert.Equal("saved", server.GetInSessionPath(new ExternalResourceReference(A360ResourceServer.ServerId, new Dictionary<string, string>(), "", ""), "saved"));
        }

        [Fact] // J7
        public void TheServerNamesItselfAndChecksItsReferences()
        {
            var server = host.OpenWithNewServer(host.CloudDocument(Host.ArchitectureGuid));
            var reference = LinkTo(Host.TowerGuid, Host.StructureGuid);

            Assert.True(server.IsResourceWellFormed(reference));
            Assert.True(server.SupportsExternalResourceType(Host.Link));
            // Even with the keynote switch available, this server was built with it off and
            // reports no support for keynotes.
            Assert.False(server.SupportsExternalResourceType(Host.Keynote));
            Assert.Equal(ResourceVersionStatus.Current, server.GetResourceVersionStatus(reference));
            Assert.True(server.HasResource(reference));
            Assert.Equal(A360ResourceServer.ServerId, server.GetServerId());
            Assert.Equal(new[] { "A360", "A360", "ADSK" }, new[] { server.GetName(), server.GetShortName(), server.GetVendorId() });
            Assert.Equal("Collaborate Cloud Experience", server.GetDescription());
            // The icon path must point to a file that exists, named CollaborateDB.ico.
            Assert.True(File.Exists(server.GetIconPath()));
            Assert.Equal("CollaborateDB.ico", Path.GetFileName(server.GetIconPath()));
            Assert.StartsWith("http", server.GetInformationLink());
        }

        [Fact]
        public void AReferenceIsWellFormedOnlyWithBothKeysAsGuidsAndTheSameOnlyWithEqualKeysAndValues()
        {
            var server = host.OpenWithNewServer(host.CloudDocument(Host.ArchitectureGuid));
            var missing = new Dictionary<string, string> { { "LinkedModelProjectId", Host.TowerGuid.ToString() } };
            var notGuid = new Dictionary<string, string> { { "LinkedModelProjectId", Host.TowerGuid.ToString() }, { "LinkedModelModelId", "model" } };
            // Both keys must be present and hold guids: a missing key fails, and so does a value
            // of "model".
            Assert.False(server.IsResourceWellFormed(new ExternalResourceReference(A360ResourceServer.ServerId, missing, "", "")));
            Assert.False(server.IsResourceWellFormed(new ExternalResourceReference(A360ResourceServer.ServerId, notGuid, "", "")));

            var reversed = notGuid.Reverse().ToDictionary(p => p.Key, p => p.Value);
            // Key order does not matter, but a missing key does, and values are compared
            // case-sensitively: "model" and "Model" differ.
            Assert.True(server.AreSameResources(notGuid, reversed));
            Assert.False(server.AreSameResources(notGuid, missing));
            reversed["LinkedModelModelId"] = "Model";
            Assert.False(server.AreSameResources(notGuid, reversed));
        }
    }
}
