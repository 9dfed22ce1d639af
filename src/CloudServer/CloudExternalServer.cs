using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Extensions;
using Autodesk.C4R.Client.Forge.Model.Generic;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Collaborate.Interface;
using Autodesk.Revit.DB.ExternalService;
using Exceptions = Autodesk.Revit.Exceptions;

namespace CloudServer
{
	/// <summary>
	/// An implementation of ICloudExternalServer which is an external service for cloud related features.
	/// </summary>
	class CloudExternalServer : Autodesk.Revit.DB.ICloudExternalServer
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="cloudResourceManager">Cloud resource manager.</param>
		public CloudExternalServer(CloudResourceManager cloudResourceManager)
		{
			m_cloudResourceManager = cloudResourceManager;
		}

		#region IExternalServer implementation

		/// <summary>
		/// Implementation of GetServerId.
		/// </summary>
		/// <returns>The id of this server.</returns>
		public Guid GetServerId()
		{
			// This fixed guid identifies the server to the external service, so changing it
			// registers it as a different server.
			return new Guid("31EBE9DA-AA3F-430D-A83F-FED6F1089070");
		}

		/// <summary>
		/// Implementation of GetServiceId.
		/// </summary>
		/// <returns>The id of the service of this server provides.</returns>
		public ExternalServiceId GetServiceId()
		{
			return ExternalServices.BuiltInExternalServices.CloudExternalService;
		}

		/// <summary>
		/// Implementation of GetName.
		/// </summary>
		/// <returns>The friendly name of this server.</returns>
		public string GetName()
		{
			return "CloudExternalServer";
		}

		/// <summary>
		/// Implementation of GetDescription.
		/// </summary>
		/// <returns>The description of this server.</returns>
		public string GetDescription()
		{
			return "Provides cloud model information for CloudExternalService.";
		}

		/// <summary>
		/// Implementation of GetVendorId.
		/// </summary>
		/// <returns>The vendor Id which provides the server.</returns>
		public string GetVendorId()
		{
			return "ADSK";
		}

		#endregion

		#region ICloudExternalServer implementation

		/// <summary>
		/// Implementation of Execute.
		/// </summary>
		/// <param name="data">Cloud project information.</param>
		public void Execute(Autodesk.Revit.CloudProjectInfo data)
		{
			// A null argument is ignored rather than reported.
			if (data == null) {
				return;
			}

			// Both hub id and project id are needed to register the project; with either missing,
			// data is left unchanged and no request is made.
			if (!string.IsNullOrEmpty(data.HubId) && !string.IsNullOrEmpty(data.ProjectId)) {
				// The caller may only has hub id and project id without project guid. So here we try to get
				// project guid by calling IManagementClient::AddProject to get service project guid.
				GetProjectInfoFromHubProjectId(data);
			}
		}

		/// <summary>
		/// Publish cloud model.
		/// </summary>
		/// <param name="document">Model document.</param>
		/// <param name="modelPath">Model path.</param>
		public void PublishModel(Autodesk.Revit.DB.Document document, Autodesk.Revit.DB.ModelPath modelPath)
		{
			// An empty model guid means the path cannot be published, so only a journal entry is
			// written and nothing is thrown.
			if (Guid.Empty != modelPath.GetModelGUID())
			{
				CollaborateUtils.PublishModel(document, modelPath);
			}
			else
			{
				CollaborateUtils.JournalCollaborationStatus("PublishModel", "Invalid model guid.");
			}
		}

		/// <summary>
		/// Implementation of HasBIM360Accounts.
		/// </summary>
		/// <returns>True if current user has BIM360 hub.</returns>
		public bool HasBIM360Accounts()
		{
			// This blocks the calling thread until the hub query finishes; ConfigureAwait(false)
			// in the async version keeps that from waiting on the caller's context.
			return HasBIM360AccountsAsync().Result;
		}

		/// <summary>
		/// Extended interface to check if gateway client is initialized.
		/// </summary>
		/// <returns>True if the client is initialized.</returns>
		public bool EnsureGatewayClientInitialized()
		{
			return m_cloudResourceManager.EnsureGatewayClientInitializedAsync().Result;
		}

		/// <summary>
		/// Get project information from given hub id, project id, project name.
		/// </summary>
		/// <param name="data">Cloud project information.</param>
		void GetProjectInfoFromHubProjectId(Autodesk.Revit.CloudProjectInfo data)
		{
			// Create IProject object with given project name and current Revit version.
			int revitVersion = (int)ManagementClientInterface.GetProjectVersion(Autodesk.Revit.UI.Collaborate.CollaborateDBApplication.GetRevitVersion());
			IProject project = new IProject() {
				Name = data.ProjectName,
				Version = revitVersion,
				ExternalServices = new List<IExternalService>() {
					new IExternalService() {
						// The supplied project id goes in as an external-service entry with the
						// hub id in its data, and this is what the service uses to find or create
						// the matching cloud project.
						Id = data.ProjectId,
						Name = SourceName.ForgeDm,
						Data = new Dictionary<string, object>() { { Constants.ExternalServicesHubId, data.HubId } },
					} 
				},
			};
			try
			{
				// This blocks on the async call; an AggregateException from .Result reaches the
				// catch below, so the journalled message is the wrapper's message.
				IProject returnProject = ManagementClientWrapper.AddProjectAsync(data.Region, project).Result;

				// A null result and a version that differs from the one sent are both treated as
				// failure, so a project created under another release is never returned to the
				// caller as usable.
				if (returnProject == null || returnProject.Version != revitVersion) {
					throw new Exceptions.InvalidOperationException("The cloud project version is not consistent with current release of Revit.");
				}

				// These are set only after the version check passes, so data is never left with a
				// guid from a project of a different version.
				data.ProjectGuid = returnProject.Id;
				data.ProjectVersion = returnProject.Version;
			}
			catch (Exception e)
			{
				CollaborateUtils.JournalCollaborationStatus("GetProjectGuid", "Failed to add cloud project due to " + e.Message);
				// The failure is journalled and then rethrown unchanged, so callers such as
				// Execute see the original exception and data is left without ProjectGuid and
				// ProjectVersion.
				throw;
			}
		}

		/// <summary>
		/// Get hub id, project guid, project name by given location information (account id and project id).
		/// </summary>
		/// <param name="accountId">Account id.</param>
		/// <param name="projectId">Project id.</param>
		/// <param name="data">Cloud project information.</param>
		public void GetProjectInfoFromFolderLocationInformation(string accountId, string projectId, Autodesk.Revit.CloudProjectInfo data)
		{
			try {
				List<Hub> hubs = m_cloudResourceManager.GetHubs();
				// Hub ids are compared exactly; an id that is not among the current user's hubs
				// raises ArgumentException, which the catch below journals and rethrows.
				var hub = hubs.Where(h => h.Id == accountId).FirstOrDefault();
				if (hub == null) {
					throw new ArgumentException("The account Id is invalid for the current user.");
				}

				List<Project> projects = m_cloudResourceManager.GetProjects(accountId, hub.Region);
				var project = projects.Where(p => p.Id == projectId).FirstOrDefault();
				if (project == null) {
					throw new ArgumentException("The project id is invalid for the given account.");
				}

				// The hub and project values copied here come from the service lists rather than
				// the arguments, and they must be filled before GetProjectInfoFromHubProjectId
				// reads them.
				data.HubId = hub.Id;
				data.Region = hub.Region;
				data.ProjectId = project.Id;
				data.ProjectName = project.Name;
				// Get project guid from hub id and project id.
				GetProjectInfoFromHubProjectId(data);
			}
			catch (Exception e) {
				CollaborateUtils.JournalCollaborationException("GetProjectInfoFromFolderLocationInformation", "Invalid cloud ids.", e);
				// "throw e" resets the stack trace to this method, unlike the bare throw used
				// elsewhere.
				throw e;
			}
		}

		/// <summary>
		/// Obtain a dictionary of the model and project guids given a values for project Id, folder Id, and model name.
		/// </summary>
		/// <returns>A dictionary containing the model guid with Key = "ModelGuid" and the respective workshared root guid with Key = "ProjectGuid", or an empty dictionary if no matching model is found.</returns>
		public IDictionary<string, string> GetCloudGUIDsByCloudModelInfo(string region, string projectId, string folderId, string modelName)
		{
			try
			{
				var workshareRootGuids = new Dictionary<string, string>();
				var folderUrn = Urn.FromString(folderId);
				var getFolderContentsTask = m_cloudResourceManager.GetFolderContentsAsync(
					region,
					projectId,
					folderUrn,
					true);
				// Team projects skip the permission request and count as readable; both requests
				// then run at the same time and are awaited together.
				var checkFolderPermissionsTask = m_cloudResourceManager.IsTeamProject(projectId)
					? Task.FromResult<bool>(true)
					: m_cloudResourceManager.CheckFolderPermissionsAsync(region, projectId, folderUrn, new string[] { "read", "create" });
				// Blocking here with GetAwaiter().GetResult() rethrows the first failing task's
				// own exception instead of an AggregateException.
				Task.WhenAll(getFolderContentsTask, checkFolderPermissionsTask).GetAwaiter().GetResult();

				// A null folder listing yields an empty dictionary rather than an error.
				if (getFolderContentsTask.Result != null)
				{
					List<Folder> folders = m_cloudResourceManager.GetFolders(getFolderContentsTask.Result);
					// Without read and create permission no items are examined, so the result
					// stays empty.
					if (checkFolderPermissionsTask.Result)
					{
						List<Item> items = m_cloudResourceManager.GetItems(getFolderContentsTask.Result);
						// items only has models if has permission.
						// For team models, the workshared central models in the team project are not stored
						// as Forge files, skip them since the project id is C4R project id which workshared
						// central model not related with it.
						if (!m_cloudResourceManager.IsTeamProject(projectId)) {
						    // Traverse the item list in reverse order because multiple model versions are
						    // sorted in ascending order.
						    for (int i = items.Count - 1; i >= 0; i--)
						    {
								// Walking from the end returns the newest version when several
								// items share the display name; break stops at the first match so
								// the keys are added only once.
								Item cloudItem = items[i];
								// Find the model guid from its attached C4RModelItem.
                                C4RModelItem c4rModelItem = cloudItem as C4RModelItem;
                                if (c4rModelItem != null)
                                {
									// The name match is exact and case sensitive, and items that
									// are not C4RModelItem are skipped.
									if (c4rModelItem.DisplayName == modelName)
									{
										workshareRootGuids.Add("ModelGuid", c4rModelItem.ModelGuid.ToString());
										workshareRootGuids.Add("ProjectGuid", c4rModelItem.ProjectGuid.ToString());
										break;
									}
								}
							}
						}
					}
				}

				return workshareRootGuids;
			}
			catch (Exception e)
			{
				CollaborateUtils.JournalCollaborationException("GetModelGuidFromProjectIdFolderIdModelName", "Invalid cloud ids.", e);
				throw e;
			}
		}

		/// <summary>
		/// Given a string uri, tries to convert it to a Urn object and return true if it succeeds.
		/// </summary>
		/// <param name="uri"></param>
		/// <returns></returns>
		public bool IsValidUrn(string uri)
		{
			// The string is only checked for whether it parses; the parsed Urn is discarded.
			var result = Autodesk.Extensions.Urn.TryFromString(uri);
			return result.HasValue;
		}

		/// <summary>
		/// Caller should make sure project guid and model guid valid, otherwise throws exception.
		/// This function will be called only in GetServerPath when external service is created
		/// to decode given model guid into a CloudPath.
		/// The GetServerPath call chain is: ModelPath.GetModelGUID() -> ModelUtils.TryGetExternalServerPath()
		/// -> ExternalService.GetServerPath().
		/// The GetModelGUID() call needs to load the model, since customer's use case of LocalsAreOutDated is
		/// to compare Revit local temporary files and Firm (BIM360 Team/Collab 360) model files. And loading a
		/// big size model will let customer wait a lot of seconds. So for the get folder path scenario, it needs
		/// to traverse the folder contents to find the Forge urns for the given model guid.
		/// </summary>
		public void GetCloudModelInfo(bool forceToTraverse, string region, Guid projectGUID, Guid modelGUID,
			out string hubId, out string projectId, out string projectName, out string folderUrn,
			out string modelUrn, out string modelName)
		{
			try
			{
				if (forceToTraverse) {
					// Get the project info of given project guid; check project guid is valid.
					m_cloudResourceManager.GetProjectInfo(region, projectGUID, out hubId, out projectId, out projectName);

					// Traverse the hub to try to find the given model guid.
					var res = m_cloudResourceManager.GetModelInfoByTraverseProject(region, hubId, projectId, projectName, modelGUID);
					var foundProject = res.Item2;
					var modelResult = res.Item4;

					hubId = res.Item1;
					projectId = foundProject.Key;
					projectName = foundProject.Value;
					folderUrn = res.Item3;
					modelUrn = modelResult.Key;
					modelName = modelResult.Value;
				}
				else
				{
					// Get the model info of given project guid and model guid.
					var res = m_cloudResourceManager.GetModelInfo(region, projectGUID, modelGUID);
					var foundProject = res.Item2;
					var modelResult = res.Item4;
					hubId = res.Item1;
					projectId = foundProject.Key;
					projectName = foundProject.Value;
					folderUrn = res.Item3;
					modelUrn = modelResult.Key;
					modelName = modelResult.Value;
				}
			}
			catch (Exception ex)
			{
				CollaborateUtils.JournalCollaborationStatus("CloudExternalServer.GetCloudModelInfo", ex.InnerException?.Message ?? ex.Message);
				throw;
			}
		}

		/// <summary>
		/// Returns all the accessible cloud (forge) hubs for current user.
		/// </summary>
		public IList<Autodesk.Revit.DB.ForgeDM.CloudHub> GetHubs()
		{
			try
			{
				List<Autodesk.Revit.DB.ForgeDM.CloudHub> cloudHubs = new List<Autodesk.Revit.DB.ForgeDM.CloudHub>();
				List<Hub> hubs = m_cloudResourceManager.GetHubs();
				foreach (Hub hub in hubs)
				{
					var cloudHub = new Autodesk.Revit.DB.ForgeDM.CloudHub(hub.Id, hub.Name, hub.Region);
					cloudHubs.Add(cloudHub);
				}
				return cloudHubs;
			}
			catch (Exception ex)
			{
				CollaborateUtils.JournalCollaborationStatus("CloudExternalServer.GetHubs", ex.InnerException?.Message ?? ex.Message);
				throw ex;
			}
		}

		/// <summary>
		/// Return all the accessible cloud (forge) projects.
		/// </summary>
		/// <param name="hubId">Id of the accessible cloud (forge) account to return all project for.</param>
		/// <param name="region">Region in which the hubId belongs to.</param>
		public IList<Autodesk.Revit.DB.ForgeDM.CloudProject> GetProjects(string hubId, string region)
		{
			try
			{
				List<Project> projects = m_cloudResourceManager.GetProjects(hubId, region);
				List<Autodesk.Revit.DB.ForgeDM.CloudProject> cloudProjects = new List<Autodesk.Revit.DB.ForgeDM.CloudProject>();
				foreach (Project cloudProject in projects)
				{
					var project = new Autodesk.Revit.DB.ForgeDM.CloudProject(cloudProject.Id, cloudProject.Name, cloudProject.Guid);
					cloudProjects.Add(project);
				}
				return cloudProjects;
			}
			catch (Exception ex)
			{
				CollaborateUtils.JournalCollaborationStatus("CloudExternalServer.GetProjects", ex.InnerException?.Message ?? ex.Message);
				throw ex;
			}
		}

		/// <summary>
		/// Asynchronous version of HasBIM360Accounts.
		/// </summary>
		/// <returns>True if current user has BIM360 hub.</returns>
		public async Task<bool> HasBIM360AccountsAsync()
		{
			try
			{
				var hubs = await m_cloudResourceManager.GetHubsAsync().ConfigureAwait(false);

				if (hubs != null) {
					foreach (var hub in hubs) {
						// Only hubs whose id starts with "b." count, and the first match ends the
						// scan; a null hub list returns false.
						if (hub.Id.StartsWith("b.")) {
							return true;
						}
					}
				}
			}
			catch (Exception ex)
			{
				// The inner exception message is preferred because a faulted task usually wraps
				// the real cause.
				CollaborateUtils.JournalCollaborationStatus("CloudExternalServer.HasBIM360Accouns", ex.InnerException?.Message ?? ex.Message);
				throw;
			}

			return false;
		}

		#endregion


		#region Member Variables

		/// <summary>
		/// Cloud resource manager helper object.
		/// </summary>
		private CloudResourceManager m_cloudResourceManager;

		#endregion
	}
}
