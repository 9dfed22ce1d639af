/*
 * Tests the add-in's startup and shutdown, and how it handles document events through the shared
 * Host fixture. The constructor keeps the fixture and calls Host.Fill before each test.
 */
using System;
using System.Collections.Generic;
using A360ExternalResources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Collaborate.Interface;
using Autodesk.Revit.UI.Collaborate;
using Autodesk.RevitServer.Versioning.Client;
using CloudServer;
using Xunit;

namespace CollaborateDB.Tests
{
    [Collection("Host")]
    public class StartupTests
    {
        private readonly Host host;

        public StartupTests(Host host)
        {
            this.host = host;
            Host.Fill();
        }

        [Fact] // J1
        public void StartupJoinsTheAddInAndShutdownDetachesItsHandlers()
        {
            // The fixture records the result of its own OnStartup call. The static settings
            // checked below are set during that startup.
            Assert.Equal(ExternalDBApplicationResult.Succeeded, host.StartupResult);
            Assert.True(DebugModeInterface.EnableCloudCollaboration);
            Assert.Equal("CAD Host 2025", ManagementClientInterface.ProductName);
            Assert.Equal("25.0.0.1", VersioningClientFactory.ProductBuild);
            Assert.NotNull(CollaborateDBApplication.CloudResourceManager);
            Assert.IsType<CloudExternalServer>(Host.CloudServer);
            // Journal comments are written as "Collaborate: <tag>: <message>".
            CollaborateUtils.JournalCollaborationStatus("StartupTests", "through the journal logger");
            Assert.Contains("Collaborate: StartupTests: through the journal logger", host.Application.GetJournalComments());

            host.Application.OpenDocument(host.LocalDocument());
            // Opening a local document registers no A360 resource server.
            Assert.False(Host.ResourceService.IsRegisteredServerId(A360ResourceServer.ServerId));
            Assert.Equal(ExternalDBApplicationResult.Succeeded, host.AddIn.OnShutdown(host.Controlled));
            // The finally block starts the add-in again, so later tests in the collection find its
            // handlers attached.
            try
            {
                // No handler is still attached: opening a cloud document registers nothing.
                host.Application.OpenDocument(host.CloudDocument(Host.ArchitectureGuid));
                Assert.False(Host.ResourceService.IsRegisteredServerId(A360ResourceServer.ServerId));
            }
            finally
            {
                host.AddIn.OnStartup(host.Controlled);
            }
        }

        [Fact] // J2
        public void DocumentEventsKeepOneResourceServerForCloudDocumentsAndSavedAsUnloadsItsLinks()
        {
            var cloud = host.CloudDocument(Host.ArchitectureGuid);
            host.Application.OpenDocument(host.LocalDocument());
            Assert.False(Host.ResourceService.IsRegisteredServerId(A360ResourceServer.ServerId));

            host.Application.OpenDocument(cloud);
            var server = (A360ResourceServer)Host.ResourceService.GetServer(A360ResourceServer.ServerId);
            // Opening a cloud document registers the A360 server and points it at that document.
            Assert.Same(cloud, server.CurrentDocument);
            host.Application.CloseDocument(cloud);
            // Closing the document keeps the same server registered but clears its current
            // document.
            Assert.Same(server, Host.ResourceService.GetServer(A360ResourceServer.ServerId));
            Assert.Null(server.CurrentDocument);

            var info = new Dictionary<string, string>();
            // One link refers to the A360 server and the other to an unrelated server id.
            var ours = new RevitLinkType(cloud, new ExternalResourceReference(A360ResourceServer.ServerId, info, "", ""));
            var others = new RevitLinkType(cloud, new ExternalResourceReference(Guid.NewGuid(), info, "", ""));
            // Save As points the server at the document again, and only unloads links that refer
            // to the A360 server.
            host.Application.SaveDocumentAs(cloud, "C:\\models\\copy.rvt");
            Assert.Same(cloud, server.CurrentDocument);
            Assert.False(ours.Loaded);
            Assert.True(others.Loaded);
        }
    }
}
