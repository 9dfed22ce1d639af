// Stand-in for the CAD host's collaborate interface and managed services (not rebuilt): cloud
// projects and models over the cloud replacement's store, the local cloud cache, debug switches,
// journal substitutions, the sign-in stand-in (ManageSSO) and the licence check, which always
// refuses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.C4R.Client.Entities;
using Autodesk.Revit.DB.Collaborate.Interface;

namespace Autodesk.Revit.DB.Collaborate.Interface
{
    public class IProject
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public int Version { get; set; }
        public List<IExternalService> ExternalServices { get; set; }
    }

    public class IModel
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class IExternalService
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public Dictionary<string, object> Data { get; set; }
    }

    public static class ManagementClientWrapper
    {
        /// <summary>The project bound to the given external project (hub id and project id), else a new one
        /// with the given name and version.</summary>
        public static Task<IProject> AddProjectAsync(string region, IProject project)
        {
            var service = project.ExternalServices?.FirstOrDefault();
            string hubId = service?.Data != null && service.Data.TryGetValue("hubId", out var hub) ? hub?.ToString() : null;
            var stored = service == null ? null : CloudStore.ManagementProjects.FirstOrDefault(p => p.ExternalProjectId == service.Id && p.ExternalHubId == hubId);
            if (stored == null)
            {
                stored = new StoredManagementProject { Guid = Guid.NewGuid(), Name = project.Name, Version = project.Version, ExternalProjectId = service?.Id, ExternalHubId = hubId };
                CloudStore.ManagementProjects.Add(stored);
            }
            return Task.FromResult(ToProject(stored));
        }

        internal static IProject ToProject(StoredManagementProject stored)
        {
            var services = new List<IExternalService>();
            if (stored.ExternalProjectId != null)
            {
                services.Add(new IExternalService { Id = stored.ExternalProjectId, Name = "ForgeDm", Data = new Dictionary<string, object> { { "hubId", stored.ExternalHubId } } });
            }
            return new IProject { Id = stored.Guid, Name = stored.Name, Version = stored.Version, ExternalServices = services };
        }
    }

    public static class ManagementClientInterface
    {
        public static string ProductName { get; private set; }
        public static string ProductBuild { get; private set; }

        /// <summary>The project version of a release, e.g. 2025 for "2025".</summary>
        public static int GetProjectVersion(string releaseVersion)
        {
            if (!int.TryParse(releaseVersion, out int version))
            {
                throw new ArgumentException("'" + releaseVersion + "' is not a release version.");
            }
            return version;
        }

        public static void AddProductInformation(string productName, string productBuild)
        {
            ProductName = productName;
            ProductBuild = productBuild;
        }

        /// <summary>The project version of the running product, named last in its product name.</summary>
        internal static int RunningProjectVersion => GetProjectVersion(ProductName.Substring(ProductName.LastIndexOf(' ') + 1));
    }

    /// <summary>Local copies of cloud resources, under a cache folder (by default the temp folder).</summary>
    public static class LocalCloudCache
    {
        public static string CacheFolder { get; set; } = Path.GetTempPath();

        public static void prepareForLinkedModelAddition(Guid projectId, Guid modelId)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(getLinkedModel(projectId, modelId)));
        }

        public static string getLinkedModel(Guid projectId, Guid modelId)
        {
            return Path.Combine(CacheFolder, projectId.ToString(), modelId + ".rvt");
        }

        public static void prepareForResourceAddition(Guid projectId, Guid resourceId, string extension)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(getResource(projectId, resourceId, extension)));
        }

        public static string getResource(Guid projectId, Guid resourceId, string extension)
        {
            return Path.Combine(CacheFolder, projectId.ToString(), resourceId + "." + extension.TrimStart('.'));
        }
    }

    /// <summary>The host's debug switches, set by the host side.</summary>
    public static class DebugModeInterface
    {
        public static bool EnableCloudCollaboration { get; private set; }
        public static bool VerboseExceptionJournaling { get; set; }
        public static bool EnableAttachedResourcesForA360 { get; set; }
        public static bool RegressionTestCloudBasedWorkflow { get; set; }

        public static void turnOnEnableCloudCollaboration() { EnableCloudCollaboration = true; }
        public static bool getVerboseExceptionJournaling() { return VerboseExceptionJournaling; }
        public static bool getEnableAttachedResourcesForA360() { return EnableAttachedResourcesForA360; }
        public static bool getRegressionTestCloudBasedWorkflow() { return RegressionTestCloudBasedWorkflow; }
    }
}

namespace Autodesk.Revit.DB.Collaborate
{
    /// <summary>Cloud projects and models of the management service, answered synchronously.</summary>
    public static class SynchronousManagementClientAccess
    {
        /// <summary>Every project of the management service; the service needs a signed-in user.</summary>
        public static IEnumerable<IProject> GetProjects()
        {
            if (string.IsNullOrEmpty(ManageSSO.getAccessToken()))
            {
                throw new UnauthorizedAccessException("Nobody is signed in.");
            }
            return CloudStore.ManagementProjects.Select(ManagementClientWrapper.ToProject).ToList();
        }

        public static IProject GetProject(Guid projectId)
        {
            var stored = CloudStore.FindManagementProject(projectId);
            if (stored == null)
            {
                throw new ArgumentException("The cloud project '" + projectId + "' is not found.");
            }
            return ManagementClientWrapper.ToProject(stored);
        }

        public static IProject GetProject(string region, Guid projectId)
        {
            return GetProject(projectId);
        }

        public static IEnumerable<IModel> GetModels(Guid projectId)
        {
            return CloudStore.Models.Where(m => m.ProjectGuid == projectId && m.DeletedTime == null).Select(m => new IModel { Id = m.Guid, Name = m.Name }).ToList();
        }

        public static void GetProjectAndModelName(Guid projectId, Guid modelId, out string projectName, out string modelName)
        {
            projectName = GetProject(projectId).Name;
            var model = CloudStore.FindModel(projectId, modelId);
            if (model == null)
            {
                throw new ArgumentException("The cloud model '" + modelId + "' is not found.");
            }
            modelName = model.Name;
        }

        /// <summary>A new project at the running product's version.</summary>
        public static IProject AddProject(string projectName)
        {
            return ManagementClientWrapper.AddProjectAsync(null, new IProject { Name = projectName, Version = ManagementClientInterface.RunningProjectVersion }).Result;
        }
    }

    /// <summary>Sign-in stand-in: the signed-in user as the host side sets it.</summary>
    public static class ManageSSO
    {
        public static string UserId { get; set; }
        public static string UserName { get; set; }
        public static string AccessToken { get; set; }
        /// <summary>Index of the sign-in server in use.</summary>
        public static int Server { get; set; }

        public static string getLoginUserId() { return UserId; }
        public static string getLoginUserName() { return UserName; }
        public static string getAccessToken() { return AccessToken; }
        public static int getServer() { return Server; }

        public static string getOAuth2Header()
        {
            return "OAuth oauth_token=\"" + AccessToken + "\", oauth_user_id=\"" + UserId + "\"";
        }

        /// <summary>The URL with the access token as a query parameter; unchanged when nobody is signed in.</summary>
        public static string getSignedUrl(string url)
        {
            return string.IsNullOrEmpty(AccessToken) ? url : url + (url.Contains("?") ? "&" : "?") + "oauth_token=" + Uri.EscapeDataString(AccessToken);
        }
    }

    /// <summary>The licence check: this stand-in always refuses.</summary>
    public static class EntitlementExternalServiceUtils
    {
        public static bool ValidateUser() { return false; }
    }
}

namespace DBManagedServices
{
    public static class Journaling
    {
        public static readonly List<string> Substitutions = new List<string>();

        public static void registerNewGUIDForJournalSubstitution(string value)
        {
            Substitutions.Add(value);
        }
    }
}
