// Replacement for the cloud's data-management (Forge) client library and its service: hubs,
// projects, folders, items and folder permissions, answered from the CloudStore with paging, a
// correlation id per request, a faulted task (HttpRequestStatusException 404) for an unknown id,
// and a 401 answer to a request made while nobody is signed in (the host's ManageSSO).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Autodesk.Bcg.Configuration;
using Autodesk.Bcg.Net;
using Autodesk.C4R.Client.Entities;
using Autodesk.C4R.Client.Forge.Model;
using Autodesk.C4R.Client.Forge.Model.Generic;
using Autodesk.Extensions;
using Autodesk.Http;
using Autodesk.Http.Tasks;
using Autodesk.JsonApi;
using Autodesk.JsonApi.Model;
using Autodesk.Revit.DB.Collaborate;
using Newtonsoft.Json.Linq;

namespace Autodesk.C4R.Client.Forge.Model.Generic
{
    public class Hub
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Region { get; set; }
    }

    public class Project
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public Guid Guid { get; set; }
        public Urn RootFolderUrn { get; set; }
    }

    public class Folder
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class ItemVersion
    {
        public string Name { get; set; }
    }

    public class Item
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public ItemVersion TipVersion { get; set; }
    }

    /// <summary>An item that holds a cloud model.</summary>
    public class C4RModelItem : Item
    {
        public Guid ModelGuid { get; set; }
        public Guid ProjectGuid { get; set; }
        public Urn OriginalItemUrn { get; set; }
    }

    public enum FolderContentsType { Folder, Item }

    public class FolderContents
    {
        public FolderContentsType Type { get; set; }
        public Folder Folder { get; set; }
        public Item Item { get; set; }
    }
}

namespace Autodesk.C4R.Client.Forge.Model
{
    public class PageParams
    {
        public int PageSize { get; set; }
        public int PageNumber { get; set; }

        public static Maybe<PageParams> CreateFirstPage(int pageSize)
        {
            return new Maybe<PageParams>(new PageParams { PageSize = pageSize, PageNumber = 0 });
        }
    }

    public abstract class ForgeRequest
    {
        public RequestMetadata Metadata { get; } = new RequestMetadata();
    }

    public class GetHubsRequest : ForgeRequest { }

    public class GetProjectsRequest : ForgeRequest
    {
        public string HubId { get; set; }
        public PageParams PageParams { get; set; }
    }

    public class GetTopFoldersRequest : ForgeRequest
    {
        public string HubId { get; set; }
        public string ProjectId { get; set; }
        public bool ProjectFilesOnly { get; set; }
    }

    public class GetFolderContentsRequest : ForgeRequest
    {
        public string ProjectId { get; set; }
        public Urn FolderUrn { get; set; }
        public PageParams PageParams { get; set; }
    }

    public class GetItemRequest : ForgeRequest
    {
        public string ProjectId { get; set; }
        public Urn ItemId { get; set; }
        public bool IncludePathInProject { get; set; }
    }

    public class CheckPermissionRequest : ForgeRequest
    {
        public CheckPermissionRequest(string projectId, IEnumerable<string> permissions, IEnumerable<ApiResourceIdentifier> resources)
        {
            ProjectId = projectId;
            Permissions = permissions.ToList();
            Resources = resources.ToList();
        }

        public string ProjectId { get; }
        public List<string> Permissions { get; }
        public List<ApiResourceIdentifier> Resources { get; }
    }

    public class GetHubsResponse : Response
    {
        public List<Hub> Hubs { get; set; }
    }

    public class GetProjectsResponse : Response
    {
        public List<Generic.Project> Projects { get; set; }
        public Maybe<PageParams> NextPage { get; set; }
    }

    public class GetTopFoldersResponse : Response
    {
        public List<Folder> Folders { get; set; }
    }

    public class GetFolderContentsResponse : Response
    {
        public ApiDocument Document { get; set; }
        public List<FolderContents> FolderContents { get; set; }
        public Maybe<PageParams> NextPage { get; set; }
    }

    public class GetItemResponse : Response
    {
        public Item Item { get; set; }
    }

    public class CheckPermissionResponse : Response
    {
        public ApiDocument Document { get; set; }
    }
}

namespace Autodesk.C4R.Client.Forge
{
    public interface IForgeClient
    {
        Task<GetHubsResponse> GetHubsAsync(GetHubsRequest request);
        Task<GetProjectsResponse> GetProjectsAsync(GetProjectsRequest request);
        Task<GetTopFoldersResponse> GetTopFoldersAsync(GetTopFoldersRequest request);
        Task<GetFolderContentsResponse> GetFolderContentsAsync(GetFolderContentsRequest request);
        Task<GetItemResponse> GetItemAsync(GetItemRequest request);
        Task<CheckPermissionResponse> CheckPermissionAsync(CheckPermissionRequest request);
    }

    /// <summary>The data-management client of one region's gateway endpoint.</summary>
    public class ForgeClient : IForgeClient
    {
        public ForgeClient(EndpointElement endpoint)
        {
            Endpoint = endpoint;
        }

        public EndpointElement Endpoint { get; }

        public Task<GetHubsResponse> GetHubsAsync(GetHubsRequest request)
        {
            if (Unauthorized(out Task<GetHubsResponse> refused)) return refused;
            var hubs = CloudStore.Hubs.Select(h => new Hub { Id = h.Id, Name = h.Name, Region = h.Region }).ToList();
            return Task.FromResult(new GetHubsResponse { Hubs = hubs });
        }

        public Task<GetProjectsResponse> GetProjectsAsync(GetProjectsRequest request)
        {
            if (Unauthorized(out Task<GetProjectsResponse> refused)) return refused;
            if (!CloudStore.Hubs.Any(h => h.Id == request.HubId))
            {
                return ServiceTasks.Failed<GetProjectsResponse>(HttpStatusCode.NotFound, "hub '" + request.HubId + "'");
            }
            var page = Page(CloudStore.Projects.Where(p => p.HubId == request.HubId).ToList(), request.PageParams, out var next);
            var projects = page.Select(p => new Autodesk.C4R.Client.Forge.Model.Generic.Project { Id = p.Id, Name = p.Name, Guid = p.Guid, RootFolderUrn = Urn.FromString(p.RootFolderId) });
            return Task.FromResult(new GetProjectsResponse { Projects = projects.ToList(), NextPage = next });
        }

        public Task<GetTopFoldersResponse> GetTopFoldersAsync(GetTopFoldersRequest request)
        {
            if (Unauthorized(out Task<GetTopFoldersResponse> refused)) return refused;
            var project = CloudStore.Projects.FirstOrDefault(p => p.Id == request.ProjectId && p.HubId == request.HubId);
            if (project == null)
            {
                return ServiceTasks.Failed<GetTopFoldersResponse>(HttpStatusCode.NotFound, "project '" + request.ProjectId + "'");
            }
            var folders = CloudStore.Folders.Where(f => f.ParentId == project.RootFolderId && (!request.ProjectFilesOnly || f.Name == "Project Files"));
            return Task.FromResult(new GetTopFoldersResponse { Folders = folders.Select(ToFolder).ToList() });
        }

        public Task<GetFolderContentsResponse> GetFolderContentsAsync(GetFolderContentsRequest request)
        {
            if (Unauthorized(out Task<GetFolderContentsResponse> refused)) return refused;
            string folderId = request.FolderUrn.ToString();
            if (CloudStore.FindFolder(request.ProjectId, folderId) == null)
            {
                return ServiceTasks.Failed<GetFolderContentsResponse>(HttpStatusCode.NotFound, "folder '" + folderId + "'");
            }
            var contents = CloudStore.Folders.Where(f => f.ParentId == folderId).Select(f => (object)f)
                .Concat(CloudStore.Items.Where(i => i.FolderId == folderId)).ToList();
            var document = new ApiDocument();
            var folderContents = new List<FolderContents>();
            var page = Page(contents, request.PageParams, out var next);
            foreach (var entry in page)
            {
                if (entry is StoredFolder folder)
                {
                    folderContents.Add(new FolderContents { Type = FolderContentsType.Folder, Folder = ToFolder(folder) });
                    continue;
                }
                var item = (StoredItem)entry;
                folderContents.Add(new FolderContents { Type = FolderContentsType.Item, Item = ToItem(item) });
                if (item.ModelGuid != Guid.Empty)
                {
                    // The tip version of a model item says whether it is a single-user model.
                    var data = new JObject { ["modelType"] = item.SingleUser ? "singleuser" : "multiuser", ["modelGuid"] = item.ModelGuid.ToString() };
                    document.Included.Add(new ApiResource { Id = item.Id + "?version=tip", Type = "versions", Attributes = new JObject { ["extension"] = new JObject { ["data"] = data } } });
                }
            }
            return Task.FromResult(new GetFolderContentsResponse { Document = document, FolderContents = folderContents, NextPage = next });
        }

        public Task<GetItemResponse> GetItemAsync(GetItemRequest request)
        {
            if (Unauthorized(out Task<GetItemResponse> refused)) return refused;
            string itemId = request.ItemId.ToString();
            var item = CloudStore.Items.FirstOrDefault(i => i.Id == itemId && CloudStore.FindFolder(request.ProjectId, i.FolderId) != null);
            if (item == null)
            {
                return ServiceTasks.Failed<GetItemResponse>(HttpStatusCode.NotFound, "item '" + itemId + "'");
            }
            return Task.FromResult(new GetItemResponse { Item = ToItem(item) });
        }

        public Task<CheckPermissionResponse> CheckPermissionAsync(CheckPermissionRequest request)
        {
            if (Unauthorized(out Task<CheckPermissionResponse> refused)) return refused;
            var document = new ApiDocument();
            foreach (var resource in request.Resources)
            {
                string folderId = resource.Id.ToString();
                var folder = CloudStore.FindFolder(request.ProjectId, folderId);
                if (folder == null)
                {
                    return ServiceTasks.Failed<CheckPermissionResponse>(HttpStatusCode.NotFound, "folder '" + folderId + "'");
                }
                var details = new JObject();
                foreach (var action in request.Permissions)
                {
                    details[action] = folder.Permissions.Contains(action);
                }
                var permission = new JObject { ["type"] = resource.Type, ["id"] = folderId, ["permission"] = request.Permissions.All(folder.Permissions.Contains), ["details"] = details };
                var attributes = new JObject { ["extension"] = new JObject { ["data"] = new JObject { ["permissions"] = new JArray(permission) } } };
                document.Resources.Add(new ApiResource { Id = request.ProjectId, Type = "commands", Attributes = attributes });
            }
            return Task.FromResult(new CheckPermissionResponse { Document = document });
        }

        /// <summary>The answer of the service to a request made while nobody is signed in.</summary>
        private static bool Unauthorized<T>(out Task<T> answer) where T : Response, new()
        {
            answer = string.IsNullOrEmpty(ManageSSO.getAccessToken()) ? Task.FromResult(new T { StatusCode = HttpStatusCode.Unauthorized }) : null;
            return answer != null;
        }

        private static List<T> Page<T>(List<T> all, PageParams pageParams, out Maybe<PageParams> next)
        {
            int start = pageParams.PageNumber * pageParams.PageSize;
            bool more = start + pageParams.PageSize < all.Count;
            next = more ? new Maybe<PageParams>(new PageParams { PageSize = pageParams.PageSize, PageNumber = pageParams.PageNumber + 1 }) : Maybe<PageParams>.None;
            return all.Skip(start).Take(pageParams.PageSize).ToList();
        }

        private static Folder ToFolder(StoredFolder folder)
        {
            return new Folder { Id = folder.Id, Name = folder.Name };
        }

        private static Item ToItem(StoredItem item)
        {
            var tip = item.TipVersionName == null ? null : new ItemVersion { Name = item.TipVersionName };
            if (item.ModelGuid == Guid.Empty)
            {
                return new Item { Id = item.Id, DisplayName = item.DisplayName, TipVersion = tip };
            }
            var original = Urn.TryFromString(item.OriginalItemUrn);
            return new C4RModelItem
            {
                Id = item.Id, DisplayName = item.DisplayName, TipVersion = tip, ModelGuid = item.ModelGuid, ProjectGuid = item.ProjectGuid,
                OriginalItemUrn = original.HasValue ? original.Value : null
            };
        }
    }
}
