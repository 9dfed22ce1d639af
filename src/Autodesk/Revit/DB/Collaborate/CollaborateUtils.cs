using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Collaborate.Interface;
using Autodesk.Revit.UI.Collaborate;
using Autodesk.RevitServer.Versioning.Client;
using Autodesk.RevitServer.Versioning.Client.ObjectModel;
using DBManagedServices;

using A360ExternalResources;

using Autodesk.Bcg.Diagnostics;
using Autodesk.C4R.Client.FeatureFlags;
using Autodesk.Http;
using Diagnostics;

namespace Autodesk.Revit.DB.Collaborate
{
    /// <summary>
    /// Collection of static members to manage interaction with management and snapshot exchange clients used for collaboration.
    /// </summary>
    public static class CollaborateUtils
    {
        #region Constants
        /// <summary>
        /// The Revit Production File Extension.
        /// </summary>
        public const string _RevitFileExtension = ".rvt";

        #endregion Constants

        #region Analytics
        public static string ObjectPropertiesAsString(object obj)
        {
            if (null == obj)
            {
                return "<null>";
            }

            StringBuilder sb = new StringBuilder();
            PropertyInfo[] properties = obj.GetType().GetProperties();
            foreach (PropertyInfo property in properties)
            {
                String value = "<null>";
                // Reads each property twice; a getter that throws will stop the whole string from
                // being built.
                if (null != property.GetValue(obj, null))
                {
                    value = property.GetValue(obj, null).ToString();
                }
                sb.Append(" " + property.Name + ": " + value);
            }
            return sb.ToString();
        }

        public static void LogAnalytics(LogItem item, bool clearData)
        {
            // Every property value must be non-null, since ToString is called on each one.
            var properties = item.CompleteProperties.ToDictionary(p => p.Key, p => p.Value.ToString());
            C4R.Skyscraper.LogAnalyticsRequest(properties, clearData);
        }
        #endregion Analytics

        public static int GetElementCount(Document doc)
        {
            return new FilteredElementCollector(doc).GetElementCount();
        }

        #region Initialization
        private static bool _bInitialized;
        private static IVersioningClient versioningClient;
        public static void Initialize()
        {
            if (!_bInitialized)
            {
                DebugModeInterface.turnOnEnableCloudCollaboration();
                VersioningClientFactory factory = new VersioningClientFactory();
                versioningClient = factory.CreateVersioningClient();
                _bInitialized = true;
            }
        }
        #endregion Initialization

        #region Journaling
        public static void JournalCollaborationStatus(Application application, string callersName, string message)
        {
            application.WriteJournalComment("Collaborate: " + callersName + ": " + message, true);
        }

        public static void JournalCollaborationException(Application application, string callersName, string message, System.Exception e)
        {
            // Gives an empty message unless verbose journaling is switched on.
            string exceptionMessage = GetExceptionMessage(e); // make no assumptions about ship configuration.
            JournalCollaborationStatus(application, callersName, message + exceptionMessage);
        }

        /// <summary>
        /// Journals through the journal logger that start-up registers; nothing is written before start-up.
        /// </summary>
        public static void JournalCollaborationStatus(string callersName, string message)
        {
            ILog logger = JournalLoggerRegistration.Logger;
            if (logger != null)
            {
                logger.Info("Collaborate: " + callersName + ": " + message);
            }
        }

        public static void JournalCollaborationException(string callersName, string message, System.Exception e)
        {
            JournalCollaborationStatus(callersName, message + GetExceptionMessage(e));
        }

        public static string GetExceptionMessage(System.Exception e)
        {
            if (DebugModeInterface.getVerboseExceptionJournaling())
            {
                return e.ToString();
            }
            return ""; // make no assumptions about ship configuration.
        }
        #endregion Journaling

        #region Requests
        /// <summary>
        /// Waits for the request; when it faulted, was cancelled or answered failure, journals the caller, the action
        /// and the correlation id and returns false.
        /// </summary>
        public static bool CheckRequestSuccess<T>(string callersName, string action, Task<T> task, string correlationId = null)
        {
            try
            {
                task.Wait();
            }
            catch (AggregateException)
            {
                // The task's state tells the failure below.
            }

            if (task.IsFaulted || task.IsCanceled)
            {
                string reason = task.IsCanceled ? "the request was cancelled" : task.Exception.InnerException.Message;
                JournalCollaborationStatus(callersName, action + " failed (correlation id '" + correlationId + "'): " + reason);
                return false;
            }

            Response response = task.Result as Response;
            return response == null || CheckRequestSuccess(callersName, action, response, correlationId);
        }

        /// <summary>
        /// True when the service answered success; otherwise journals the caller, the action and the status.
        /// </summary>
        public static bool CheckRequestSuccess(string callersName, string action, Response response, string correlationId = null)
        {
            if (response != null && response.IsSuccessStatusCode)
            {
                return true;
            }

            string status = (response == null) ? "no response" : "status " + (int)response.StatusCode + " " + response.StatusCode;
            JournalCollaborationStatus(callersName, action + " failed (correlation id '" + correlationId + "'): " + status);
            return false;
        }

        /// <summary>
        /// The feature flags client of the cloud resource manager made at start-up; null before start-up or when the
        /// gateway client cannot be initialized.
        /// </summary>
        public static IFeatureFlagsClient GetFeatureFlagsClient()
        {
            CloudResourceManager manager = CollaborateDBApplication.CloudResourceManager;
            return (manager == null) ? null : manager.GetFeatureFlagsClient().Result;
        }
        #endregion Requests

        #region Enabling Collaboration
        /// <summary>
        /// The route to add a cloud project, and initiate the collaboration process for the first time.
        /// This class also manages synchronization of two phases of the upload to A360, necessitating this larger work flow.
        /// </summary>
        /// <param name="document">Active document.</param>
        /// <param name="modelName">Name for the cloud model.</param>
        /// <param name="cloudProject">Navigational container to add the cloud model.</param>
        /// <returns>did the enable finish with no error.</returns>
        public static bool EnableCloudCollaboration(Document document, string modelName, IProject cloudProject)
        {
            CollaborateUtils.JournalCollaborationStatus(document.Application, "EnableCloudCollaboration", "enabling A360 collaboration using model name \"" + modelName + "\" and A360 project \"" + CollaborateUtils.ObjectPropertiesAsString(cloudProject) + "\".");
            if (!CanEnableCloudCollaboration(document))
            {
                CollaborateUtils.JournalCollaborationStatus(document.Application, "EnableCloudCollaboration", "the document cannot be enabled for A360 cloud sharing.");
                return false;
            }

            // Send the document to the Cloud Server as a cloud model with the current document as the content of the new model.
            CollaborateUtils.JournalCollaborationStatus(document.Application, "EnableCloudCollaboration", "starting model save as cloud shared model.");
            // An empty id signals failure; attached resources are only sent once a real model id
            // exists.
            Guid modelId = document.SaveAsCloudSharedModel(cloudProject.Id, modelName);
            if (Guid.Empty == modelId)
            {
                CollaborateUtils.JournalCollaborationStatus(document.Application, "EnableCloudCollaboration", "failed save as cloud shared model.");
                return false;
            }
            CollaborateUtils.JournalCollaborationStatus(document.Application, "EnableCloudCollaboration", "finished model save as cloud shared model.");

            // Send attached resources file for Adsk360.
            if (DebugModeInterface.getEnableAttachedResourcesForA360())
            {
                CollaborateUtils.JournalCollaborationStatus(document.Application, "EnableCloudCollaboration", "starting to attach model resources to model \"" + modelName + "\"");
                AttachedResources attachedResources = new AttachedResources(document, cloudProject.Id, modelId);
                attachedResources.InitiateCollaboration();
                CollaborateUtils.JournalCollaborationStatus(document.Application, "EnableCloudCollaboration", "finished attaching model resources.");
            }
            return true;
        }

        /// <summary>
        /// The route to add a cloud project, and initiate the collaboration process for the first time.
        /// This class also manages synchronization of two phases of the upload to A360, necessitating this larger work flow.
        /// </summary>
        /// <param name="document">Active document.</param>
        /// <param name="modelName">Name for the cloud model.</param>
        /// <param name="cloudProject">Navigational container to add the cloud model.</param>
        /// <returns>did the enable finish with no error.</returns>
        public static bool EnableWorkshareForCloud(Document document, string modelName, IProject cloudProject)
        {
            CollaborateUtils.JournalCollaborationStatus(document.Application, "EnableCloudCollaboration", "enabling A360 collaboration using model name \"" + modelName + "\" and A360 project \"" + CollaborateUtils.ObjectPropertiesAsString(cloudProject) + "\".");
            if (!CanEnableCloudCollaboration(document))
            {
                CollaborateUtils.JournalCollaborationStatus(document.Application, "EnableCloudCollaboration", "the document cannot be enabled for A360 cloud sharing.");
                return false;
            }

            // Send the document to the Cloud Server as a cloud model with the current document as the content of the new model.
            CollaborateUtils.JournalCollaborationStatus(document.Application, "EnableCloudCollaboration", "starting model save as cloud shared model.");
            // Unlike EnableCloudCollaboration, no model id is checked and no attached resources
            // are sent.
            document.WorkshareCloudModel(modelName);
            return true;
        }

        /// <summary>
        /// Save document on A360, ensure some files for A360 server.
        /// </summary>
        /// <param name="document">the document for saving</param>
        /// <param name="modelName">model name</param>
        /// <param name="cloudProject">cloud project guid</param>
        public static Guid SaveToCloud(Document document, string modelName, IProject cloudProject)
        {
            //save main content first
            Guid modelId = document.SaveCloudSharedModel(cloudProject.Id, modelName);
            // An empty id means the save failed; it is returned as is and nothing is published.
            if (Guid.Empty == modelId)
            {
                CollaborateUtils.JournalCollaborationStatus(document.Application, "EnableCloudCollaboration", "failed save as cloud shared model.");
            }
            else
            {
                publishModelAsync(document, cloudProject.Id, modelId);
            }
            return modelId;
        }

        /// <summary>
        /// Publish the latest version of the model at the cloud path in the background.
        /// </summary>
        public static void PublishModel(Document document, ModelPath modelPath)
        {
            publishModelAsync(document, modelPath.GetProjectGUID(), modelPath.GetModelGUID());
        }

        /// <summary>
        /// Asynchronous call the Model Publish Api, it will not block the main UI.
        /// </summary>
        private static void publishModelAsync(Document document, Guid projectId, Guid modelId)
        {
            StartPublishingModelLatestVersion startPublishing = startPublishingModelLatestVersion;
            Tuple<Guid, Tuple<Document, StartPublishingModelLatestVersion>> callbackState =
                new Tuple<Guid, Tuple<Document, StartPublishingModelLatestVersion>>(modelId, new Tuple<Document, StartPublishingModelLatestVersion>(document, startPublishing));
            // Runs publishing on a thread-pool thread, which journals through the journal logger
            // and uses no Revit API object; the callback state carries the delegate so EndInvoke
            // can be called on the same instance.
            startPublishing.BeginInvoke(document, projectId, modelId, PublishModel_IsCompleted, callbackState);
        }

        /// <summary>
        /// Asynchronous Method which calls PublishModelLatestVersionAsync from the Library with provided parameters
        /// </summary>
        /// <param name="document">replaced with current Revit document variable</param>
        /// <param name="projectId">Project Id of the last User selected project </param>
        /// <param name="modelId">Model Id of the last User selected model</param>
        /// <returns>ModelVersionPublishResult after publishing is complete </returns>
        private delegate object StartPublishingModelLatestVersion(Document document, Guid projectId, Guid modelId);
        private static ModelVersionPublishResult startPublishingModelLatestVersion(Document document, Guid projectId, Guid modelId)
        {
            try
            {
                JournalCollaborationStatus("PublishModelOnA360", "Start publishing model " + modelId);
                Tuple<String, String> signedParam = new Tuple<string, string>(ManageSSO.getLoginUserId(), ManageSSO.getAccessToken());
                var task = versioningClient.PublishModelLatestVersionAsync(projectId, modelId, ManageSSO.getSignedUrl);
                // Waits on the background thread only; any failure arrives wrapped in an
                // AggregateException.
                task.Wait();
                return task.Result;
            }
            catch (AggregateException e)
            {
                JournalCollaborationStatus("PublishModelOnA360", "Published model " + modelId + " failed due to " + e.InnerException.Message);
                // Rethrows so EndInvoke in the completion callback raises the error again.
                throw;
            }
            catch (Exception e)
            {
                JournalCollaborationStatus("PublishModelOnA360" ,"Published model " + modelId + " failed due to " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Runs on a worker thread, not the Revit API thread, so it journals through the journal
        /// logger and uses no Revit API object; it swallows every exception so none escapes the
        /// callback.
        /// </summary>
        private static void PublishModel_IsCompleted(IAsyncResult ret) 
        {
            if (null == ret) return;

            String modelIdString = null;
            Document doc = null;
            ModelVersionPublishResult publishResult = null;
            try
            {
                Tuple<Guid, Tuple<Document, StartPublishingModelLatestVersion>> callbackState = ret.AsyncState as Tuple<Guid, Tuple<Document, StartPublishingModelLatestVersion>>;
                Guid modelId = callbackState.Item1;
                modelIdString = modelId.ToString();                
                doc = callbackState.Item2.Item1;
                var startPublishing = callbackState.Item2.Item2;
              
                // EndInvoke rethrows any exception from the publishing thread, so failures are
                // logged by the catches below.
                publishResult = startPublishing.EndInvoke(ret) as ModelVersionPublishResult;
                JournalCollaborationStatus("PublishModelOnA360","User " + publishResult.Publisher + " published model " + modelIdString
                    + "(Version " + publishResult.Version + ") successfully at " + publishResult.Time);
            }
            catch (AggregateException e)
            {
                // Logs only if the callback state was read before the failure; otherwise the error
                // is dropped silently.
                if (modelIdString != null && doc != null)
                {
                    if (publishResult == null)
                    {
                        JournalCollaborationStatus("PublishModelOnA360", "Published model " + modelIdString + " failed due to " + e.InnerException.Message);
                    }
                    else
                    {
                        JournalCollaborationStatus("PublishModelOnA360", "User " + publishResult.Publisher + " published model " + modelIdString
                              + "(Version " + publishResult.Version + ") failed due to " + e.InnerException.Message);
                    }
                  
                }
            }
            catch (Exception ex)
            {
                if (modelIdString != null && doc != null)
                {
                    if (publishResult == null)
                    {
                        JournalCollaborationStatus("PublishModelOnA360", "Published model " + modelIdString + " failed due to " + ex.Message);
                    }
                    else
                    {
                        JournalCollaborationStatus("PublishModelOnA360", "User " + publishResult.Publisher + " published model " + modelIdString
                              + "(Version " + publishResult.Version + ") failed due to " + ex.Message);
                    }

                }
            }
        }
        /// <summary>
        /// Save document to cache.
        /// </summary>
        /// <param name="document">doument</param>
        /// <param name="modelName">model name</param>
        /// <param name="cloudProject">cloud project guid</param>
        /// <param name="modelGuid">exist model guid</param>
        public static bool SaveToCache(Document document, string modelName, IProject cloudProject, Guid modelGuid)
        {
            // Send the document to the Cloud Server as a cloud model with the current document as the content of the new model.
            Guid modelId = document.SaveLocalSharedModel(cloudProject.Id, modelGuid, modelName);
            // Same failure rule as the cloud save: an empty id stops the method before resources
            // are attached.
            if (Guid.Empty == modelId)
            {
                CollaborateUtils.JournalCollaborationStatus(document.Application, "EnableCloudCollaboration", "failed save as cloud shared model.");
                return false;
            }
            CollaborateUtils.JournalCollaborationStatus(document.Application, "EnableCloudCollaboration", "finished model save as cloud shared model.");

            // Send attached resources file for Adsk360.
            if (DebugModeInterface.getEnableAttachedResourcesForA360())
            {
                CollaborateUtils.JournalCollaborationStatus(document.Application, "EnableCloudCollaboration", "starting to attach model resources to model \"" + modelName + "\"");
                AttachedResources attachedResources = new AttachedResources(document, cloudProject.Id, modelId);
                attachedResources.InitiateCollaboration();
                CollaborateUtils.JournalCollaborationStatus(document.Application, "EnableCloudCollaboration", "finished attaching model resources.");
            }
            return true;
        }

        private static String GetModelName(Document document)
        {
            String fullFilename = document.PathName;
            String filename = System.IO.Path.GetFileNameWithoutExtension(fullFilename);
            return filename;
        }
        #endregion Enabling Collaboration

        #region Revit Document
        /// <summary>
        /// Can a cloud managed model or on-premise managed model be started from this model?
        /// To start collaboration you need a workshareable model (online or not) that has not been in a collaborative repository yet.  
        /// Could be used to vet empty procedural families prior to saving them to cloud, though serverside should dissallow this
        /// causing a recorded model version failure, filling log files with bogus activity.
        /// </summary>
        /// <param name="document">active document.</param>
        /// <returns>possible to enable cloud collaboration on this model or not.</returns>
        public static bool CanEnableCloudCollaboration(Document document)
        {
            // Needs a model that is or can be workshared, has a file path, and is not already in
            // the cloud.
            return (document.CanEnableWorksharing() || document.IsWorkshared) && (!DocumentWasNeverSaved(document)) && !IsModelInCloud(document);
        }

        public static bool IsValidModelName(string modelName)
        {
            return CloudPath.IsValidName(modelName); // For now it does no more than check against a few invalid chars.
        }

        public static bool IsValidProjectName(string projectName)
        {
            return CloudPath.IsValidName(projectName); // For now it does no more than check against a few invalid chars.
        }

        /// <summary>
        /// Checks for unsaved template, empty family, etc.  Used to ascertain reasonability of uploading a model to cloud or migrating it to enterprise collaboration.
        /// </summary>
        /// <param name="document">active document.</param>
        /// <returns>If the document was never saved.</returns>
        public static bool DocumentWasNeverSaved(Document document)
        {
            // An empty path means the document has never been saved to disk.
            return 0 == document.PathName.Length;
        }

        /// <summary>
        /// The model name with the Revit file extension, which is not appended again when the name already ends with it.
        /// </summary>
        public static string AppendFileExtensionToModelName(string modelName)
        {
            if (modelName.EndsWith(_RevitFileExtension, StringComparison.OrdinalIgnoreCase))
            {
                return modelName;
            }
            return modelName + _RevitFileExtension;
        }

        public static string DocumentFileName(Document document)
        {
            // Splits on backslashes only, so a path with forward slashes comes back whole.
            String[] splitfiles = document.PathName.Split('\\');
            return splitfiles.Last();
        }

        /// <summary>
        /// Extract the file size from the document.
        /// </summary>
        /// <param name="document">document.</param>
        /// <returns>String friendly version of DocumentFileSize</returns>
        public static string DocumentFileSize(Document document)
        {
            JournalCollaborationStatus(document.Application, "DocumentFileSize", "starting to read \"" + document.PathName + "\" file size.");
            String fileSize = CollaborateDBRes.Unknown;
            if(System.IO.File.Exists(document.PathName))
            {
                System.IO.FileInfo fileInfo = new System.IO.FileInfo(document.PathName);
                if (null != fileInfo)
                {
                    // Rounds bytes to whole megabytes in two steps, e.g. 3,670,016 bytes gives
                    // 3584 KB, then 4 MB; files under about 0.5 MB report 0.
                    fileSize = ((((fileInfo.Length + 512) / 1024) + 512) / 1024).ToString();
                }
            }
            JournalCollaborationStatus(document.Application, "DocumentFileSize", "finished reading the file size.");
            return fileSize;
        }

        /// <summary>
        /// Extract the file modification date and time from the document.
        /// </summary>
        /// <param name="document">document.</param>
        /// <returns>String friendly version of DocumentFileDateModified</returns>
        public static string DocumentFileDateModified(Document document)
        {
            JournalCollaborationStatus(document.Application, "DocumentFileDateModified", "starting to read \"" + document.PathName + "\" file modification date.");
            String fileDateModified = CollaborateDBRes.Unknown;
            if(System.IO.File.Exists(document.PathName))
            {
                System.IO.FileInfo fileInfo = new System.IO.FileInfo(document.PathName);
                if (null != fileInfo)
                {
                    fileDateModified = fileInfo.LastWriteTime.ToShortDateString() + " " + fileInfo.LastWriteTime.ToShortTimeString();
                }
            }
            JournalCollaborationStatus(document.Application, "DocumentFileDateModified", "finished reading the file modification date.");
            return fileDateModified;
        }
        #endregion Revit Document

        #region C4R Collaboration
        /// <summary>
        /// The route to transfer the current document to an enterprise collaboration capable document on this document.
        /// </summary>
        /// <param name="document">active document.</param>
        public static void EnableEnterpriseCollaboration(Document document)
        {
            EnableWorksharing(document);
            // Do not Reload Latest.
        }
        #endregion C4R Collaboration

        #region Worksharing
        #region A360 Resource Server: Enable
        #region Non-Collaborative
        /// <summary>
        /// Enable worksharing with two user defined worksets.
        /// </summary>
        /// <param name="document">active document.</param>
        private static void EnableWorksharing(Document document)
        {
            JournalCollaborationStatus(document.Application, "EnableWorksharing", "starting to enable Enterprise (LAN/WAN) collaboration.");
            // Only runs when the model is neither in the cloud nor already workshared.
            if (!IsNoCollaborationEnabled(document))
            {
                JournalCollaborationStatus(document.Application, "EnableWorksharing", "can't turn on worksets because model is already workshared.");
                return;
            }

            // Enabling creates the two named worksets, for levels and grids and for the rest of
            // the model.
            document.EnableWorksharing(CollaborateDBRes.worksetNameGridLevel, CollaborateDBRes.worksetName);
            JournalCollaborationStatus(document.Application, "EnableWorksharing", "finished enabling Enterprise (LAN/WAN) collaboration.");
        }
        #endregion Non-Collaborative
        #endregion A360 Resource Server
        #endregion Worksharing

        #region Attached Resources
        /// <summary>
        /// An ordered collection of Projects.  Skyscraper is a hyper collaboration project, it is used to house all cloud projects.
        /// </summary>
        /// <param name="document">required for journaling only.</param>
        /// <returns>Collection of cloud models found in Skyscraper.</returns>
        public static ICollection<IProject> GetCloudProjects(Document document)
        {
            List<IProject> projectList = new List<IProject>();
            JournalCollaborationStatus(document.Application, "GetCloudProjects", "starting to get A360 Projects list.");
            try
            {
                projectList = new List<IProject>(SynchronousManagementClientAccess.GetProjects());
                JournalCollaborationStatus(document.Application, "GetCloudProjects", "finished getting A360 Projects list.");
            }
            catch (System.Exception e)
            {
                CollaborateUtils.JournalCollaborationException(document.Application, "GetCloudProjects", "exception getting A360 Projects list: ", e);
                // Logs and rethrows, so callers still receive the failure.
                throw;
            }

            ProjectNameComparer comparer = new ProjectNameComparer();
            // Sorts by name with ProjectNameComparer, which puts nameless projects first.
            projectList.Sort(comparer);
            return projectList;
        }

        private static string GenerateUniquifyingString()
        {
            // Looks complicated, but means consecutive priority (not priorityConsecutive testing) test run results this value to be plotted easily.
            DateTime zeroDate = new DateTime(2012, 1, 1, 0, 0, 0, 0);
            TimeSpan span = (DateTime.UtcNow.ToUniversalTime()) - zeroDate;
            // Tenths of a second since 2012-01-01 UTC, e.g. 100 seconds after that moment gives
            // "1000".
            return Math.Floor(span.TotalSeconds*10.0).ToString(); // 10 because priorityConsecutive regressions are now taking about 9 seconds to rerun.
        }

        /// <summary>
        /// Add a project to the mangement and model databases.
        /// </summary>
        /// <param name="projectName">user input project name</param>
        /// <returns>IProject</returns>
        public static IProject CreateCloudProject(Document document, string projectName)
        {
            JournalCollaborationStatus(document.Application, "CreateCloudProject", "starting to add an A360 project.");
            String realProjectName = projectName;

            String uniquifyingString;
            if (DebugModeInterface.getRegressionTestCloudBasedWorkflow())
            {
                // Append a generated ID string parsable by Regression code to string accumulated to be the project's name.
                uniquifyingString = GenerateUniquifyingString();
                // Registered before the project is added, so journals can swap this changing
                // suffix for a fixed one.
                Journaling.registerNewGUIDForJournalSubstitution(uniquifyingString);
                realProjectName = realProjectName + " " + uniquifyingString;
            }

            IProject cloudProject = SynchronousManagementClientAccess.AddProject(realProjectName);
            JournalCollaborationStatus(document.Application, "CreateCloudProject", "finished added an A360 project.");

            if (DebugModeInterface.getRegressionTestCloudBasedWorkflow())
            {
                // Register actual Guid for substitution of simulated Guid hard-coded in some journals.
                Journaling.registerNewGUIDForJournalSubstitution(cloudProject.Id.ToString());
            }

            return cloudProject;
        }

        /// <summary>
        /// Is the model stored in cloud?
        /// </summary>
        /// <returns>true if stored in the cloud.</returns>
        public static bool IsModelInCloud(Document document)
        {
            return document.IsModelInCloud;
        }

        /// <summary>
        /// Is enterprise collaboration enabled.
        /// </summary>
        /// <returns>true if enterprise collaboration.</returns>
        public static bool IsEnterpriseCollaborationEnabled(Document document)
        {
            return document.IsWorkshared && !IsModelInCloud(document);
        }

        /// <summary>
        /// Is no collaboration enabled?
        /// </summary>
        /// <returns>true, not enterprise, cloud nor cloud.</returns>
        public static bool IsNoCollaborationEnabled(Document document)
        {
            return !IsModelInCloud(document) && !IsEnterpriseCollaborationEnabled(document);
        }
        #endregion Revit Attached Resources
    }

    /// <summary>
    /// Treats a null project and a null name the same, sorting them before named projects; names
    /// are compared with the culture-aware string CompareTo.
    /// </summary>
    public class ProjectNameComparer : IComparer<IProject>
    {
        public int Compare(IProject a, IProject b)
        {
            if (null == a || null == a.Name)
            {
                if (null == b || null == b.Name) { return 0; }
                return -1;
            }

            if (null == b || null == b.Name) { return 1; }
            return a.Name.CompareTo(b.Name);
        }
    }
}
