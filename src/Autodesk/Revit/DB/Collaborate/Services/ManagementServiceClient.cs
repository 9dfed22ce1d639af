/*
 * Wraps the management service and the model data service for projects, models and user access,
 * and returns either typed results or JSON strings. Most methods follow the same path: journal the
 * call through CollaborateUtils, build a request, and resolve the management service endpoint for
 * a region through SettingsClientWrapper. They then send the request with the project, user or
 * model client and test the task with CollaborateUtils.CheckRequestSuccess, giving false, null or
 * an empty result on failure. The project and user clients come from a factory whose static
 * SignRequest hook is set first, so their requests are signed by ServiceHelper.SignRequest. Model
 * calls instead take a per-region client from ModelsClientProvider, and permission calls build a
 * new ModelPermissionClient each time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Bcg;
using Autodesk.C4R.Model.Client;
using Autodesk.C4R.Model.Client.DataContracts;
using Autodesk.Http;
using Autodesk.Revit.UI.Collaborate;
using Autodesk.RevitServer.Management.Client;
using Autodesk.RevitServer.Management.Client.ObjectModel;
using CloudSettingsClient;
using RSCloudClient;
using RSCloudClient.ModelData;
using RSCloudClient.ModelPermission;

namespace Autodesk.Revit.DB.Collaborate.Services
{
    /// <summary>
    /// Holds only the two management clients made in the constructor; the region is passed into
    /// each call rather than stored, so one instance can serve several regions.
    /// </summary>
    public class ManagementServiceClient
    {
        /// <summary>
        /// Used for project listing, project get and project update; it is assigned once in the
        /// constructor.
        /// </summary>
        private IProjectClient projectClient;
        /// <summary>
        /// Used only by the two access checks to read the current user's authorization flags.
        /// </summary>
        private IUserClient userClient;

        /// <summary>
        /// Maps a parsed year-style application version to the service's ProjectVersion.
        /// getProjectsAsync looks up the exact current key, upgradeProject uses TryGetValue on it,
        /// and getUpgradeProjects takes every key below it.
        /// </summary>
        private readonly IDictionary<int, ProjectVersion> _versions = new Dictionary<int, ProjectVersion>()
        {
            {2015, ProjectVersion.Revit2015},
            {2016, ProjectVersion.Revit2016},
            {2017, ProjectVersion.Revit2017},
            {2018, ProjectVersion.Revit2018},
            {2019, ProjectVersion.Revit2019},
            {2020, ProjectVersion.Revit2020},
            {2021, ProjectVersion.Revit2021},
            {2022, ProjectVersion.Revit2022},
            {2023, ProjectVersion.Revit2023},
            {2024, ProjectVersion.Revit2024},
            {2025, ProjectVersion.Revit2025}
        };

        /// <summary>
        /// Constructor
        /// </summary>
        public ManagementServiceClient()
        {
            // The factory is local; only the clients it creates are kept in fields.
            var managementClientFactory = new ManagementClientFactory();
            // ManagementClientFactory.CreateRsmClient doesn't give you a way to sign requests so we need to do it manually by subscribing to the SignRequest event.
            ManagementClientFactory.SignRequest = ServiceHelper.SignRequest;
            // Created after the static hook is assigned, so these clients have signing in place
            // from their first request. Constructing another instance reassigns the same static
            // hook to the same method.
            projectClient = managementClientFactory.CreateProjectClient();
            userClient = managementClientFactory.CreateUserClient();
        }

        /// <summary>
        /// Gets whether or not the current user has correct license and Management service access.
        /// </summary>
        /// <returns>Specifies whether or not the user has access to the service.</returns>
        /// <remarks>Check the return value before using any Management service.</remarks>
        public bool checkAccess()
        {
            // Starts unset and is only assigned from the continuation below, after the endpoint
            // check has passed.
            bool isAuthorized;
            // The login id, not the display name, identifies the user in this request;
            // removeCurrentUserFromUsersInModel and relinquishUsers use the login name instead.
            var loginId = ServiceHelper.getLoginId();
            CollaborateUtils.JournalCollaborationStatus("ManagementServiceClient.checkAccess", $"check access for user '{loginId}'");
            var userRequest = new UserRequest() 
            {
                Action = HttpAction.Get, 
                User = new User() { Id = loginId },
            };
            // Access checks take no region argument and always resolve the endpoint from the
            // default region; .Result blocks the caller until the lookup finishes.
            userRequest.Endpoint = SettingsClientWrapper.GetServiceEndpointAsync(SettingsClientWrapper.DefaultRegion,
                    SettingsClientWrapper.ManagementServiceName)
                .Result;

            // With no endpoint the request is never sent, so this false is not journaled as a
            // request failure.
            if (userRequest.Endpoint == null)
            {
                return false;
            }
            var userInformationTask = userClient.GetUserInformationAsync(userRequest);
            // The user counts as authorized with either full access or single-user cloud models
            // access. A failed request gives false here, and the success check below journals it.
            isAuthorized = userInformationTask.ContinueWith(
                t => { return t.Status == TaskStatus.RanToCompletion && (t.Result.IsAuthorized || t.Result.IsAuthorizedWithSingleUserCloudModels); }).Result;
            // By this point the continuation's .Result has already waited, so userInformationTask
            // has finished before its status is checked here.
            if (!CollaborateUtils.CheckRequestSuccess(
                "ManagementServiceClient.checkAccess", 
                $"check access for user '{loginId}'",
                userInformationTask))
            {
                return false;
            }
            
            // Reached only when the request succeeded, so the value reflects the two authorization
            // flags from the response.
            return isAuthorized;
        }

        /// <summary>
        /// Gets whether the current user is authorized to use the CloudModels.
        /// </summary>
        /// <returns>Specifies whether or not the user has access to the service.</returns>
        /// <remarks>Check the return value before using any Management service.</remarks>
        public bool checkCloudModelsAccess()
        {
            // Same flow as checkAccess, but stricter: a user with full access whose single-user
            // cloud models flag is false gets true from checkAccess and false here.
            bool isAuthorized;
            var loginId = ServiceHelper.getLoginId();
            CollaborateUtils.JournalCollaborationStatus("ManagementServiceClient.checkCloudModelsAccess", $"check cloud models access for user '{loginId}'");
            var userRequest = new UserRequest()
            {
                Action = HttpAction.Get,
                User = new User() { Id = loginId },
            };
            // As in checkAccess, the endpoint comes from the default region rather than a
            // caller-supplied one.
            userRequest.Endpoint = SettingsClientWrapper.GetServiceEndpointAsync(SettingsClientWrapper.DefaultRegion,
                    SettingsClientWrapper.ManagementServiceName)
                .Result;

            // Returns false without sending a request when no endpoint is configured.
            if (userRequest.Endpoint == null)
            {
                return false;
            }
            var userInformationTask = userClient.GetUserInformationAsync(userRequest);
            // A failed request gives false here, and CheckRequestSuccess below journals it.
            isAuthorized = userInformationTask.ContinueWith(
                t => { return t.Status == TaskStatus.RanToCompletion && t.Result.IsAuthorizedWithSingleUserCloudModels; }).Result;
            if (!CollaborateUtils.CheckRequestSuccess(
                "ManagementServiceClient.checkCloudModelsAccess", 
                $"check cloud models for user '{loginId}'", 
                userInformationTask))
            {
                return false;
            }
            
            // True only when the request succeeded and IsAuthorizedWithSingleUserCloudModels was
            // set.
            return isAuthorized;
        }

        public string getProjects(string region)
        {
            // Blocks on the async call and serializes the sequence it yields. Every failure path
            // there yields the same empty sequence, so the JSON cannot tell a failure apart from a
            // region with no projects.
            return ServiceHelper.getJSONFromTask(getProjectsAsync(region));
        }

        public Task<IEnumerable<Project>> getProjectsAsync(string region)
        {
            // Failure exits here yield an empty sequence rather than null, so callers can
            // enumerate the result without a null check.
            CollaborateUtils.JournalCollaborationStatus("ManagementServiceClient.getProjectsAsync", $"get projects");
            // The application version string must parse as an integer key of _versions, for
            // example "2020".
            if (!int.TryParse(CollaborateDBApplication.GetRevitVersion(), out int versionInt))
            {
                CollaborateUtils.JournalCollaborationStatus("getProjectsAsync", "Failed to parse Revit version.");
                return Task.FromResult(Enumerable.Empty<Project>());
            }
            // Only projects of the running version are requested. Older projects are listed
            // separately by getUpgradeProjects.
            var requestProjectVersions = new HashSet<ProjectVersion> { _versions[versionInt] };
            var allProjectsRequest = new GetAllProjectsRequest() 
            {
                Action = HttpAction.Get,
                ProjectVersions = requestProjectVersions
            };
            // Unlike the access checks, projects are looked up in the region the caller passes.
            allProjectsRequest.Endpoint = SettingsClientWrapper.GetServiceEndpointAsync(region,
                    SettingsClientWrapper.ManagementServiceName)
                .Result;

            if (allProjectsRequest.Endpoint == null)
            {
                return Task.FromResult(Enumerable.Empty<Project>());
            }
            // GetAll returns a task; its success is tested next, before the task is handed back.
            var projectsTask = projectClient.GetAll(allProjectsRequest);
            if (!CollaborateUtils.CheckRequestSuccess("ManagementServiceClient.getProjectsAsync", $"get projects", projectsTask))
            {
                return Task.FromResult(Enumerable.Empty<Project>());
            }
            
            // The project client's own task is returned, so the caller awaits or blocks on it;
            // getProjects does the latter.
            return projectsTask;
        }

        public string getUpgradeProjects(string region)
        {
            // Unlike getProjectsAsync, every failure here returns null rather than an empty
            // result.
            CollaborateUtils.JournalCollaborationStatus("ManagementServiceClient.getUpgradeProjects", $"get upgradable projects");
            if (!int.TryParse(CollaborateDBApplication.GetRevitVersion(), out int versionInt))
            {
                return null;
            }
            // Collects every known version strictly below the running one. For a running version
            // of 2020, the set holds the five values for 2015 to 2019.
            var versions = new HashSet<ProjectVersion>(
                _versions
                    .Where(x => x.Key < versionInt)
                    .Select(x => x.Value));
            // When the running version is 2015 or lower, no older version exists, and the method
            // returns null without calling the service.
            if (!versions.Any())
            {
                return null;
            }
            // The reduced-permissions header asks the service for projects with reduced permission
            // data, and the request covers every older version in one call.
            var allProjectsRequest = new GetAllProjectsRequest()
            {
                Action = HttpAction.Get,
                ProjectVersions = versions,
                Headers = new List<KeyValuePair<string, string>>
                { new KeyValuePair<string, string>(Constants.ReducedPermissionsHeader, "true") },
            };
            allProjectsRequest.Endpoint = SettingsClientWrapper.GetServiceEndpointAsync(region,
                    SettingsClientWrapper.ManagementServiceName)
                .Result;

            if (allProjectsRequest.Endpoint == null)
            {
                return null;
            }
            var projectsTask = projectClient.GetAll(allProjectsRequest);
            if (!CollaborateUtils.CheckRequestSuccess(
                "ManagementServiceClient.getUpgradeProjects", 
                $"get upgradable projects", 
                projectsTask))
            {
                return null;
            }

            // The task already passed the success check, so it is serialized as the upgradable
            // project list.
            return ServiceHelper.getJSONFromTask(projectsTask);
        }

        public string upgradeProject(string region, Guid guid)
        {
            // Upgrading is two requests: fetch the full project, then send it back with its
            // Version set to the running version.
            CollaborateUtils.JournalCollaborationStatus("ManagementServiceClient.upgradeProject", $"upgrade project '{guid}'");
            if (!int.TryParse(CollaborateDBApplication.GetRevitVersion(), out int versionInt))
            {
                return null;
            }
            // TryGetValue turns an unmapped version into a null result instead of an exception.
            if (!_versions.TryGetValue(versionInt, out ProjectVersion projectVersion))
            {
                return null;
            }
            // No reduced-permissions header is added here, so the full project is fetched; the
            // update sends that same object back.
            var projectRequest = new ProjectRequest() 
            {
                Action = HttpAction.Get,
                Project = new Project() { Id = guid }
            };
            projectRequest.Endpoint = SettingsClientWrapper.GetServiceEndpointAsync(region,
                    SettingsClientWrapper.ManagementServiceName)
                .Result;

            if (projectRequest.Endpoint == null)
            {
                return null;
            }
            // The get must succeed before anything is changed, and a failed get means no update
            // request is sent.
            var projectGetTask = projectClient.Get(projectRequest);
            if (!CollaborateUtils.CheckRequestSuccess(
                "ManagementServiceClient.upgradeProject", 
                $"get project '{guid}' to upgrade", 
                projectGetTask))
            {
                return null;
            }
            // Reusing the fetched object keeps every other field as the service returned it, so
            // only Version differs in the update.
            Project projectInformation = projectGetTask.Result;
            projectInformation.Version = projectVersion;
            // The update request goes to the same endpoint as the get.
            projectRequest = new ProjectRequest() { Action = HttpAction.Update, Project = projectInformation, Endpoint = projectRequest.Endpoint };

            // The update is sent only after the get succeeded.
            var projectUpdateTask = projectClient.Update(projectRequest);
            if (!CollaborateUtils.CheckRequestSuccess(
                "ManagementServiceClient.upgradeProject", 
                $"update project '{guid}'", 
                projectUpdateTask))
            {
                return null;
            }

            // The JSON is built from the update response, not from the locally modified object.
            return ServiceHelper.getJSONFromTask(projectUpdateTask);
        }

        public string getProject(string region, Guid guid)
        {
            // Blocks on getProjectAsync and serializes its result, which is null on failure.
            return ServiceHelper.getJSONFromTask(getProjectAsync(region, guid));
        }
        
        public async Task<Project> getProjectAsync(string region, Guid guid)
        {
            // The journal label says getProjectData, so journal entries for this method appear
            // under that name.
            CollaborateUtils.JournalCollaborationStatus("ManagementServiceClient.getProjectData", $"get project '{guid}' data");
            var projectRequest = new ProjectRequest() 
            {
                Action = HttpAction.Get, 
                Project = new Project() { Id = guid },
                // Force getting a partial project even for RSM users.
                Headers = new List<KeyValuePair<string, string>>
                    { new KeyValuePair<string, string>(Constants.ReducedPermissionsHeader, "true") }
            };
            // Here the endpoint lookup is awaited with ConfigureAwait(false) rather than blocked
            // on with .Result as in the synchronous methods.
            projectRequest.Endpoint = await SettingsClientWrapper.GetServiceEndpointAsync(region,
                        SettingsClientWrapper.ManagementServiceName)
                    .ConfigureAwait(false);

            if (projectRequest.Endpoint == null)
            {
                return null;
            }
            var projectTask = projectClient.Get(projectRequest);
            // Awaiting first ensures the task has finished before CheckRequestSuccess inspects it,
            // and that reading .Result below does not block.
            await projectTask.ConfigureAwait(false);
            if (!CollaborateUtils.CheckRequestSuccess(
                "ManagementServiceClient.getProjectData", 
                $"get project '{guid}' data",
                projectTask))
            {
                return null;
            }

            return projectTask.Result;
        }

        /// <summary>
        /// Gets information about a specific model
        /// </summary>
        /// <param name="projectGuid">The project ID.</param>
        /// <param name="modelGuid">The model ID.</param>
        /// <returns>A model of <see cref="Model"/></returns>
        public async Task<Model> getModelAsync(string region, Guid projectGuid, Guid modelGuid)
        {
            // Model calls go through the model data client for the region, with no endpoint
            // lookup.
            CollaborateUtils.JournalCollaborationStatus("ManagementServiceClient.getModelAsync", $"get model '{modelGuid}' in project '{projectGuid}'");
            // The request's own Headers collection receives the reduced-permissions entry below
            // and also supplies the correlation id passed to the success check.
            GetModelRequest modelRequest = new GetModelRequest { ProjectId = projectGuid, ModelId = modelGuid };
            // Force getting a partial model even for RSM users.
            modelRequest.Headers.Add(new KeyValuePair<string, string>(Constants.ReducedPermissionsHeader, "true"));
            // The provider supplies the client for the region; this method does not create or
            // dispose it.
            var modelDataClient = ModelsClientProvider.Instance.GetClient(region);
            var modelTask = modelDataClient.GetModelAsync(modelRequest);
            await modelTask.ConfigureAwait(false);
            // The value under XAdsCorrelationId is read from the request's headers and passed
            // along with the task to the success check.
            if (!CollaborateUtils.CheckRequestSuccess(
                "ManagementServiceClient.getModelAsync", 
                $"get model '{modelGuid}' in project '{projectGuid}'", 
                modelTask, 
                modelRequest.Headers[HeaderNames.XAdsCorrelationId]))
            {
                return null;
            }
            // The order below matters: Users is first replaced by the permission list, then the
            // current user is filtered out. The reverse order would let the replacement put the
            // current user back.
            Model model = modelTask.Result.Model;
            // If the permission lookup throws, the model keeps the Users array from the model
            // response, and the filter still runs on it.
            await addUsersWithPermissions(model, region, projectGuid).ConfigureAwait(false);
            removeCurrentUserFromUsersInModel(model);
            return model;
        }

        /// <summary>
        /// Gets the model ids mapped to the model names in a certain project.
        /// </summary>
        /// <param name="projectId">The project ID.</param>
        /// <returns>A dictionary of the model ids mapped to the model names</returns>
        public IDictionary<Guid, string> getProjectModelNames(string region, Guid projectId)
        {
            CollaborateUtils.JournalCollaborationStatus("ManagementServiceClient.getProjectModelNames", $"get project '{projectId}' model names");
            // This request takes the project id as a string, unlike GetModelRequest, which takes a
            // Guid.
            GetAllModelsRequest getAllModelsRequest = new GetAllModelsRequest { ProjectId = projectId.ToString() };
            // Force getting a partial model even for RSM users.
            getAllModelsRequest.Headers.Add(new KeyValuePair<string, string>(Constants.ReducedPermissionsHeader, "true"));
            var modelDataClient = ModelsClientProvider.Instance.GetClient(region);
            var getAllModelsTask = modelDataClient.GetAllModelsAsync(getAllModelsRequest);
            // Blocks the caller until the listing completes, so the task is finished when it is
            // checked.
            getAllModelsTask.Wait();
            if (!CollaborateUtils.CheckRequestSuccess(
                "ManagementServiceClient.getProjectModelNames", 
                $"get project '{projectId}' model names", 
                getAllModelsTask,
                getAllModelsRequest.Headers[HeaderNames.XAdsCorrelationId]))
            {
                // Failure gives an empty dictionary, so callers cannot tell it apart from a
                // project without models.
                return new Dictionary<Guid, string>();
            }
            // Keys are model ids and values are their names, taken from the Models of the
            // response.
            return getAllModelsTask.Result.Models.ToDictionary(x => x.Id, x => x.Name);
        }

        /// <summary>
        /// Removes the current user from the users in the model.
        /// </summary>
        /// <param name="baseModel">The model <see cref="Model"/>.</param>
        private void removeCurrentUserFromUsersInModel(Model baseModel)
        {
            // Compares each entry with the login name, not the login id. For three entries where
            // only the middle one equals the login name, two remain; the array is replaced, not
            // edited in place.
            baseModel.Users = baseModel.Users.Where(x => !x.Equals(ServiceHelper.getLoginName())).ToArray();
        }

        /// <summary>
        /// Add users with permissions to the model <see cref="Model"/>.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <param name="projectGuid">The project ID.</param>
        private async Task addUsersWithPermissions(Model model, string region, Guid projectGuid)
        {
            // Called by getModelAsync before the current user is filtered out.
            CollaborateUtils.JournalCollaborationStatus("ManagementServiceClient.addUsersWithPermissions", $"Finding users for model {model.Id} in project {projectGuid}");
            // Any exception from the permission client is journaled and swallowed, so a failed
            // lookup never fails getModelAsync.
            try
            {
                ModelPermissionClient permissionClient = new ModelPermissionClient(region);
                // Replaces the whole Users array with the users that hold permissions on this
                // model.
                model.Users = (await permissionClient.GetUsersWithPermissions(projectGuid, model.Id).ConfigureAwait(false)).ToArray();
            }
            catch (Exception e)
            {
                CollaborateUtils.JournalCollaborationStatus("ManagementServiceClient.addUsersWithPermissions", "caught exception " + e.GetType().ToString() + " with message " + e.Message);
            }
        }

        /// <summary>
        /// Deletes an existing model.
        /// </summary>
        /// <param name="projectGuid">The project ID.</param>
        /// <param name="modelGuid">The model ID.</param>
        public void deleteModel(string region, Guid projectGuid, Guid modelGuid)
        {
            CollaborateUtils.JournalCollaborationStatus("ManagementServiceClient.deleteModel", $"delete model '{modelGuid}' in project '{projectGuid}'");
            DeleteModelRequest deleteModelRequest = new DeleteModelRequest { ProjectId = projectGuid, ModelId = modelGuid };
            // Sent with the reduced-permissions header, like the model get and the model listing.
            deleteModelRequest.Headers.Add(new KeyValuePair<string, string>(Constants.ReducedPermissionsHeader, "true"));
            var modelDataClient = ModelsClientProvider.Instance.GetClient(region);
            var deleteModelTask = modelDataClient.DeleteModelAsync(deleteModelRequest);
            // Blocks until the delete finishes, so the task is complete when it is checked below.
            deleteModelTask.GetAwaiter().GetResult();
            // The outcome is only journaled; the method returns void, so callers get no failure
            // signal.
            CollaborateUtils.CheckRequestSuccess(
                "ManagementServiceClient.deleteModel", 
                $"delete model '{modelGuid}' in project '{projectGuid}'", 
                deleteModelTask, 
                deleteModelRequest.Headers[HeaderNames.XAdsCorrelationId]);
        }

        /// <summary>
        /// Recovers a deleted model.
        /// </summary>
        /// <param name="projectGuid">The project ID.</param>
        /// <param name="modelGuid">The model ID.</param>
        public void recoverModel(string region, Guid projectGuid, Guid modelGuid)
        {
            CollaborateUtils.JournalCollaborationStatus("ManagementServiceClient.recoverModel", $"recover model '{modelGuid}' in project '{projectGuid}'");
            // The restore is expressed as an update carrying only the model id and DeletedTime set
            // to the current UTC time. Unlike deleteModel, no reduced-permissions header is added.
            var recoverModelRequest =
                new UpdateModelRequest
                {
                    ProjectId = projectGuid,
                    Model = new Model()
                    {
                        Id = modelGuid,
                        DeletedTime = DateTime.UtcNow
                    }
                };
            var modelDataClient = ModelsClientProvider.Instance.GetClient(region);
            var recoverModelTask = modelDataClient.UpdateModelAsync(recoverModelRequest);
            // Blocks until the update finishes before the result is journaled.
            recoverModelTask.GetAwaiter().GetResult();
            // As in deleteModel, the result is journaled but not returned.
            CollaborateUtils.CheckRequestSuccess(
                "ManagementServiceClient.recoverModel", 
                $"recover model '{modelGuid}' in project '{projectGuid}'", 
                recoverModelTask, 
                recoverModelRequest.Headers[HeaderNames.XAdsCorrelationId]);
        }

        /// <summary>
        /// Change the name for an existing model.
        /// </summary>
        /// <param name="projectGuid">The project ID.</param>
        /// <param name="modelGuid">The model ID.</param>
        /// <param name="name">The new name.</param>
        public string renameModel(string region, Guid projectGuid, Guid modelGuid, string name)
        {
            CollaborateUtils.JournalCollaborationStatus("ManagementServiceClient.renameModel", $"rename model '{modelGuid}' in project '{projectGuid}'");
            // Only Id and Name are set on the model, so the update names the model and its new
            // name.
            var modelRequest =
                new UpdateModelRequest
                {
                    ProjectId = projectGuid,
                    Model = new Model()
                    { 
                        Id = modelGuid,
                        Name = name
                    }
                };
            var modelDataClient = ModelsClientProvider.Instance.GetClient(region);
            var modelRequestTask = modelDataClient.UpdateModelAsync(modelRequest);
            if (!CollaborateUtils.CheckRequestSuccess(
                "ManagementServiceClient.renameModel", 
                $"rename model '{modelGuid}' in project '{projectGuid}'", 
                modelRequestTask, 
                modelRequest.Headers[HeaderNames.XAdsCorrelationId]))
            {
                return null;
            }

            // Returns the serialized update response, after blocking on it if it has not finished.
            return ServiceHelper.getJSONFromTask(modelRequestTask);
        }

        /// <summary>
        /// Returns a model without these users
        /// </summary>
        /// <param name="projectGuid">The project ID.</param>
        /// <param name="modelGuid">The model ID.</param>
        /// <param name="userIds">Ids of users who need to be relinquished.</param>
        public async Task<Model> relinquishUsers(string region, Guid projectGuid, Guid modelGuid, string[] userIds)
        {        
            CollaborateUtils.JournalCollaborationStatus("ManagementServiceClient.relinquishUsers", $"relinquish users from '{modelGuid}' in project '{projectGuid}'");
            // Copies the ids into a list so the caller's array is left unchanged.
            var userIdsList = userIds.ToList();
            // List.Remove drops only the first entry equal to the login name; all other ids are
            // sent.
            userIdsList.Remove(ServiceHelper.getLoginName());
            // A failure to relinquish is journaled and gives null, and then the model is not
            // fetched.
            try
            {
                var permissionClient = new ModelPermissionClient(region);
                await permissionClient.RelinquishUsers(projectGuid, modelGuid, userIdsList).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                CollaborateUtils.JournalCollaborationStatus(
                    "ManagementServiceClient.relinquishUsers", 
                    "caught exception " + e.GetType().ToString() + " with message " + e.Message);
                return null;
            }
            // Fetches the model again, so the result reflects permissions after the relinquish,
            // with the current user filtered out as in getModelAsync.
            return await getModelAsync(region, projectGuid, modelGuid).ConfigureAwait(false);
        }
    }
}
