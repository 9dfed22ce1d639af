using System;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Collaborate.Interface;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.ExternalService;
using Autodesk.RevitServer.Versioning.Client;
using System.Linq;
using A360ExternalResources;
using CloudServer;
using Diagnostics;

namespace Autodesk.Revit.UI.Collaborate
{
    /// <summary>
    /// Manage collaboration commands for Revit.
    /// </summary>
    public class CollaborateDBApplication : IExternalDBApplication
    {
        #region Collaboration Stuff for Revit

        /// <summary>
        /// The environment variable that holds the suffix of the cloud context tenant.
        /// </summary>
        private const string ContextTenantSuffixVariable = "COLLABORATE_CONTEXT_TENANT_SUFFIX";

        private static string s_revitVersion;

        /// <summary>
        /// The cloud resource manager made at start-up and shared by the cloud external server and the navigation.
        /// </summary>
        public static CloudResourceManager CloudResourceManager { get; private set; }

        /// <summary>
        /// The version number of the host application, read at start-up, e.g. "2025".
        /// </summary>
        public static string GetRevitVersion()
        {
            return s_revitVersion;
        }

        /// <summary>
        /// The suffix of the cloud context tenant from its setting; empty when unset.
        /// </summary>
        public static string ReadContextTenantSuffix()
        {
            return Environment.GetEnvironmentVariable(ContextTenantSuffixVariable) ?? "";
        }

        public ExternalDBApplicationResult OnStartup(ControlledApplication application)
        {
            JournalLoggerRegistration.RegisterLoggerInstance(application);
            s_revitVersion = application.VersionNumber;
            // Must run before any handler fires, because publishing relies on the versioning
            // client created here.
            CollaborateUtils.Initialize();
            ManagementClientInterface.AddProductInformation(application.VersionName, application.VersionBuild);
            VersioningClientFactory.AddProductInformation(application.VersionName, application.VersionBuild);
            application.DocumentOpening += application_DocumentOpening;
            application.DocumentSavedAs += application_DocumentSavedAs;
            application.DocumentOpened += application_DocumentOpened;
            application.DocumentClosing += application_DocumentClosing;

            CloudResourceManager = new CloudResourceManager();
            ExternalService cloudService = ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.CloudExternalService);
            CloudExternalServer cloudServer = new CloudExternalServer(CloudResourceManager);
            if (!cloudService.IsRegisteredServerId(cloudServer.GetServerId()))
            {
                //Register our cloud external server in the session
                cloudService.AddServer(cloudServer);
            }
            return ExternalDBApplicationResult.Succeeded;
        }

        void application_DocumentClosing(object sender, DocumentClosingEventArgs e)
        {
            Application app = sender as Application;
            if (null == app)
            {
                // The message names the opening handler even though this is the closing handler.
                throw new System.Exception("from application_DocumentOpening.");
            }

            // A null document makes the registration step register the resource server rather than
            // unregister it.
            ManageA360ResourceServerRegistration(app, null);
        }

        public ExternalDBApplicationResult OnShutdown(ControlledApplication application)
        {
            application.DocumentOpening -= application_DocumentOpening;
            application.DocumentSavedAs -= application_DocumentSavedAs;
            application.DocumentOpened -= application_DocumentOpened;
            application.DocumentClosing -= application_DocumentClosing;
            return ExternalDBApplicationResult.Succeeded;
        }

        void application_DocumentOpening(object sender, DocumentOpeningEventArgs e)
        {
            Application app = sender as Application;
            if (null == app)
            {
                throw new System.Exception("from application_DocumentOpening.");
            }
            ManageA360ResourceServerRegistration(app, null);
        }

        void application_DocumentOpened(object sender, DocumentOpenedEventArgs e)
        {
            Application app = sender as Application;
            if (null == app)
            {
                throw new System.Exception("from application_DocumentOpened.");
            }
            // Only the opened event passes its document, so registration depends on whether that
            // model is in the cloud.
            ManageA360ResourceServerRegistration(app, ((RevitAPIPostDocEventArgs)e).Document);
        }

        void application_DocumentSavedAs(object sender, DocumentSavedAsEventArgs e)
        {
            Application app = sender as Application;
            if (null == app)
            {
                throw new System.Exception("from application_DocumentSavedAs.");
            }

            Document doc = ((RevitAPIPostDocEventArgs)e).Document;
            ManageA360ResourceServerRegistration(app, doc);
            // Runs after registration is settled for the newly saved document, so links are
            // unloaded under the new registration state.
            A360ResourceServerLinkedModelHelper.UnloadCloudBasedLinks(doc);
        }

        /// <summary>
        /// Manage the state of the A360 Resource Server, registered or unregistered
        /// </summary>
        /// <param name="app">Neccessary for debug mode events.</param>
        /// <param name="doc">Document being examined to determine resource server state. if null, check on previously opened document.</param>
        internal static void ManageA360ResourceServerRegistration(Application app, Document doc)
        {
            // A null document counts as a cloud model, so the open-start and close events always
            // register and never unregister.
            if ((null == doc) || (doc.IsModelInCloud))
            {
                A360ResourceServer.Register(app, doc);
                return;
            }
            A360ResourceServer.Unregister();
        }
        #endregion Collaboration Stuff for Revit
    }
}
