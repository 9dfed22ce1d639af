// Replacement for the cloud's management service (projects; users as the licence server),
// its model-data and model-permission services and its versioning service, with their client
// libraries, answered from the CloudStore. The signed-in user is the one the host's sign-in
// stand-in (ManageSSO) names. The user service is the licence server: it always refuses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Autodesk.Bcg;
using Autodesk.Bcg.Configuration;
using Autodesk.C4R.Client.Entities;
using Autodesk.C4R.Model.Client.DataContracts;
using Autodesk.C4R.Versioning.Client.ObjectModel;
using Autodesk.Http;
using Autodesk.Http.Tasks;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.RevitServer.Management.Client.ObjectModel;
using Autodesk.RevitServer.Versioning.Client.ObjectModel;
using RSCloudClient;
using RSCloudClient.ModelData;

namespace Autodesk.RevitServer.Management.Client.ObjectModel
{
    /// <summary>The release a project belongs to; the value is the release year.</summary>
    public enum ProjectVersion
    {
        Revit2015 = 2015, Revit2016 = 2016, Revit2017 = 2017, Revit2018 = 2018, Revit2019 = 2019, Revit2020 = 2020,
        Revit2021 = 2021, Revit2022 = 2022, Revit2023 = 2023, Revit2024 = 2024, Revit2025 = 2025
    }

    public class ProjectExternalService
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public Dictionary<string, object> Data { get; set; }
    }

    public class Project
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public ProjectVersion Version { get; set; }
        public List<ProjectExternalService> ExternalServices { get; set; }
    }

    public class User
    {
        public string Id { get; set; }
    }

    public class UserInformation
    {
        public bool IsAuthorized { get; set; }
        public bool IsAuthorizedWithSingleUserCloudModels { get; set; }
    }

    public abstract class ManagementRequest : IRequest
    {
        public HttpAction Action { get; set; }
        public List<KeyValuePair<string, string>> Headers { get; set; } = new List<KeyValuePair<string, string>>();
        public EndpointElement Endpoint { get; set; }
    }

    public class UserRequest : ManagementRequest
    {
        public User User { get; set; }
    }

    public class GetAllProjectsRequest : ManagementRequest
    {
        public HashSet<ProjectVersion> ProjectVersions { get; set; }
    }

    public class ProjectRequest : ManagementRequest
    {
        public Project Project { get; set; }
    }
}

namespace Autodesk.RevitServer.Management.Client
{
    public interface IProjectClient
    {
        Task<IEnumerable<Project>> GetAll(GetAllProjectsRequest request);
        Task<Project> Get(ProjectRequest request);
        Task<Project> Update(ProjectRequest request);
    }

    public interface IUserClient
    {
        Task<UserInformation> GetUserInformationAsync(UserRequest request);
    }

    public class ManagementClientFactory
    {
        /// <summary>Signs each request of the clients this factory creates.</summary>
        public static Func<IRequest, AuthenticationHeaderValue> SignRequest { get; set; }

        public IProjectClient CreateProjectClient() { return new ProjectClient(); }
        public IUserClient CreateUserClient() { return new UserClient(); }
    }

    /// <summary>Projects of the management service; an unsigned request is refused (401), one with no
    /// endpoint can't be sent.</summary>
    internal class ProjectClient : IProjectClient
    {
        public Task<IEnumerable<Project>> GetAll(GetAllProjectsRequest request)
        {
            if (!Signed(request)) return ServiceTasks.Failed<IEnumerable<Project>>(HttpStatusCode.Unauthorized, "projects");
            var projects = CloudStore.ManagementProjects.Where(p => request.ProjectVersions.Contains((ProjectVersion)p.Version)).Select(ToProject);
            return Task.FromResult<IEnumerable<Project>>(projects.ToList());
        }

        public Task<Project> Get(ProjectRequest request)
        {
            if (!Signed(request)) return ServiceTasks.Failed<Project>(HttpStatusCode.Unauthorized, "project");
            var stored = CloudStore.FindManagementProject(request.Project.Id);
            return stored == null ? ServiceTasks.Failed<Project>(HttpStatusCode.NotFound, "project '" + request.Project.Id + "'") : Task.FromResult(ToProject(stored));
        }

        public Task<Project> Update(ProjectRequest request)
        {
            if (!Signed(request)) return ServiceTasks.Failed<Project>(HttpStatusCode.Unauthorized, "project");
            var stored = CloudStore.FindManagementProject(request.Project.Id);
            if (stored == null) return ServiceTasks.Failed<Project>(HttpStatusCode.NotFound, "project '" + request.Project.Id + "'");
            stored.Name = request.Project.Name;
            stored.Version = (int)request.Project.Version;
            return Task.FromResult(ToProject(stored));
        }

        private static bool Signed(ManagementRequest request)
        {
            Guard.IsNull(request.Endpoint, nameof(request.Endpoint));
            return ManagementClientFactory.SignRequest?.Invoke(request) != null;
        }

        internal static Project ToProject(StoredManagementProject stored)
        {
            var services = new List<ProjectExternalService>();
            if (stored.ExternalProjectId != null)
            {
                services.Add(new ProjectExternalService { Id = stored.ExternalProjectId, Name = "ForgeDm", Data = new Dictionary<string, object> { { "hubId", stored.ExternalHubId } } });
            }
            return new Project { Id = stored.Guid, Name = stored.Name, Version = (ProjectVersion)stored.Version, ExternalServices = services };
        }
    }

    /// <summary>The licence server: it authorizes nobody, and refuses (401) a request that names no user.</summary>
    internal class UserClient : IUserClient
    {
        public Task<UserInformation> GetUserInformationAsync(UserRequest request)
        {
            if (string.IsNullOrEmpty(request.User.Id)) return ServiceTasks.Failed<UserInformation>(HttpStatusCode.Unauthorized, "user");
            return Task.FromResult(new UserInformation { IsAuthorized = false, IsAuthorizedWithSingleUserCloudModels = false });
        }
    }
}

namespace RSCloudClient
{
    public static class HeaderNames
    {
        public const string XAdsCorrelationId = "x-ads-correlation-id";
    }

    /// <summary>The signed-in user and the stored model, or the error the service answers.</summary>
    internal static class ModelAccess
    {
        internal static string User => ManageSSO.getLoginUserName();

        internal static Task<T> Find<T>(Guid projectGuid, Guid modelGuid, bool needsPermission, Func<StoredModel, T> answer)
        {
            var model = CloudStore.FindModel(projectGuid, modelGuid);
            if (model == null)
            {
                return ServiceTasks.Failed<T>(HttpStatusCode.NotFound, "model '" + modelGuid + "' in project '" + projectGuid + "'");
            }
            if (needsPermission && !model.UsersWithPermission.Contains(User))
            {
                return ServiceTasks.Failed<T>(HttpStatusCode.Forbidden, "model '" + modelGuid + "' for user '" + User + "'");
            }
            return Task.FromResult(answer(model));
        }

        internal static Model ToModel(StoredModel model)
        {
            return new Model { Id = model.Guid, Name = model.Name, ParentURN = model.ParentUrn, LineageURN = model.LineageUrn, Users = model.Users.ToArray(), DeletedTime = model.DeletedTime };
        }
    }
}

namespace Autodesk.C4R.Model.Client.DataContracts
{
    public class Model
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string ParentURN { get; set; }
        public string LineageURN { get; set; }
        public string[] Users { get; set; }
        public DateTime? DeletedTime { get; set; }
    }

    /// <summary>Each request carries a new correlation id in its headers.</summary>
    public abstract class ModelRequest
    {
        public IDictionary<string, string> Headers { get; } = new Dictionary<string, string> { { HeaderNames.XAdsCorrelationId, Guid.NewGuid().ToString() } };
    }

    public class GetModelRequest : ModelRequest
    {
        public Guid ProjectId { get; set; }
        public Guid ModelId { get; set; }
    }

    public class GetAllModelsRequest : ModelRequest
    {
        public string ProjectId { get; set; }
    }

    public class DeleteModelRequest : ModelRequest
    {
        public Guid ProjectId { get; set; }
        public Guid ModelId { get; set; }
    }

    public class UpdateModelRequest : ModelRequest
    {
        public Guid ProjectId { get; set; }
        public Model Model { get; set; }
    }

    public class GetModelResponse { public Model Model { get; set; } }
    public class GetAllModelsResponse { public List<Model> Models { get; set; } }
    public class DeleteModelResponse { public Guid ModelId { get; set; } }
    public class UpdateModelResponse { public Model Model { get; set; } }
}

namespace Autodesk.C4R.Model.Client
{
    public class ModelsClientProvider
    {
        public static ModelsClientProvider Instance { get; } = new ModelsClientProvider();

        public IModelDataClient GetClient(string region)
        {
            return new ModelDataClient();
        }
    }
}

namespace RSCloudClient.ModelData
{
    public interface IModelDataClient
    {
        Task<GetModelResponse> GetModelAsync(GetModelRequest request);
        Task<GetAllModelsResponse> GetAllModelsAsync(GetAllModelsRequest request);
        Task<DeleteModelResponse> DeleteModelAsync(DeleteModelRequest request);
        Task<UpdateModelResponse> UpdateModelAsync(UpdateModelRequest request);
    }

    /// <summary>Models of the model-data service; reading one needs the signed-in user's permission (else 403).</summary>
    internal class ModelDataClient : IModelDataClient
    {
        public Task<GetModelResponse> GetModelAsync(GetModelRequest request)
        {
            return ModelAccess.Find(request.ProjectId, request.ModelId, true, m => new GetModelResponse { Model = ModelAccess.ToModel(m) });
        }

        public Task<GetAllModelsResponse> GetAllModelsAsync(GetAllModelsRequest request)
        {
            Guid projectGuid = Guid.Parse(request.ProjectId);
            if (CloudStore.FindManagementProject(projectGuid) == null)
            {
                return ServiceTasks.Failed<GetAllModelsResponse>(HttpStatusCode.NotFound, "project '" + projectGuid + "'");
            }
            var models = CloudStore.Models.Where(m => m.ProjectGuid == projectGuid && m.DeletedTime == null).Select(ModelAccess.ToModel).ToList();
            return Task.FromResult(new GetAllModelsResponse { Models = models });
        }

        public Task<DeleteModelResponse> DeleteModelAsync(DeleteModelRequest request)
        {
            return ModelAccess.Find(request.ProjectId, request.ModelId, false, m =>
            {
                m.DeletedTime = DateTime.UtcNow;
                return new DeleteModelResponse { ModelId = m.Guid };
            });
        }

        /// <summary>Renames the model when a name is given; recovers a deleted model when a deleted time is given.</summary>
        public Task<UpdateModelResponse> UpdateModelAsync(UpdateModelRequest request)
        {
            return ModelAccess.Find(request.ProjectId, request.Model.Id, false, m =>
            {
                m.Name = request.Model.Name ?? m.Name;
                m.DeletedTime = request.Model.DeletedTime.HasValue ? null : m.DeletedTime;
                return new UpdateModelResponse { Model = ModelAccess.ToModel(m) };
            });
        }
    }
}

namespace RSCloudClient.ModelPermission
{
    public class ModelPermissionClient
    {
        public ModelPermissionClient(string region)
        {
            Region = region;
        }

        public string Region { get; }

        public Task<IEnumerable<string>> GetUsersWithPermissions(Guid projectGuid, Guid modelGuid)
        {
            return ModelAccess.Find(projectGuid, modelGuid, false, m => (IEnumerable<string>)m.UsersWithPermission.ToList());
        }

        /// <summary>Takes the users' permission on the model away.</summary>
        public Task RelinquishUsers(Guid projectGuid, Guid modelGuid, List<string> userIds)
        {
            return ModelAccess.Find(projectGuid, modelGuid, false, m => m.UsersWithPermission.RemoveAll(userIds.Contains));
        }
    }
}

namespace Autodesk.C4R.Versioning.Client.ObjectModel
{
    public class PublishModelRequest
    {
        public Guid ProjectId { get; set; }
        public Guid ModelId { get; set; }
        public string SignedUrl { get; set; }
    }
}

namespace Autodesk.RevitServer.Versioning.Client.ObjectModel
{
    public class ModelVersionPublishResult
    {
        public string Publisher { get; set; }
        public int Version { get; set; }
        public DateTime Time { get; set; }
    }
}

namespace Autodesk.RevitServer.Versioning.Client
{
    public interface IVersioningClient
    {
        Task<ModelVersionPublishResult> PublishModelLatestVersionAsync(Guid projectId, Guid modelId, Func<string, string> signUrl);
    }

    public class VersioningClientFactory
    {
        public static string ProductName { get; private set; }
        public static string ProductBuild { get; private set; }

        public static void AddProductInformation(string productName, string productBuild)
        {
            ProductName = productName;
            ProductBuild = productBuild;
        }

        public IVersioningClient CreateVersioningClient()
        {
            return new VersioningClient();
        }
    }

    /// <summary>Publishing raises the model's version and names the signed-in user as its publisher;
    /// an unsigned request is refused (401), an unknown model is not found (404).</summary>
    internal class VersioningClient : IVersioningClient
    {
        public Task<ModelVersionPublishResult> PublishModelLatestVersionAsync(Guid projectId, Guid modelId, Func<string, string> signUrl)
        {
            string url = "https://versioning.cloud.test/projects/" + projectId + "/models/" + modelId + "/publish";
            var request = new PublishModelRequest { ProjectId = projectId, ModelId = modelId, SignedUrl = signUrl(url) };
            if (request.SignedUrl == null || request.SignedUrl == url)
            {
                return ServiceTasks.Failed<ModelVersionPublishResult>(HttpStatusCode.Unauthorized, "publish of model '" + modelId + "'");
            }
            return ModelAccess.Find(request.ProjectId, request.ModelId, false, m =>
            {
                m.Version++;
                m.Publisher = ModelAccess.User;
                m.PublishedTime = DateTime.UtcNow;
                return new ModelVersionPublishResult { Publisher = m.Publisher, Version = m.Version, Time = m.PublishedTime.Value };
            });
        }
    }
}
