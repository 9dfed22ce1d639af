// Replacement for the cloud services: the one in-memory store of the cloud's data that every
// client in stubs/Cloud answers from. The example and the tests fill it; nothing here is served
// by a real cloud.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.C4R.Client.Entities
{
    public class StoredHub
    {
        public string Id;
        public string Name;
        public string Region;
    }

    /// <summary>A data-management project of a hub.</summary>
    public class StoredProject
    {
        public string Id;
        public string Name;
        public Guid Guid;
        public string HubId;
        public string RootFolderId;
    }

    public class StoredFolder
    {
        public string Id;
        public string Name;
        public string ProjectId;
        /// <summary>Null for a project's root folder.</summary>
        public string ParentId;
        /// <summary>The actions the signed-in user may take in this folder, e.g. "read", "create".</summary>
        public List<string> Permissions = new List<string> { "read", "create" };
    }

    /// <summary>A folder item; a cloud model item when ModelGuid is set.</summary>
    public class StoredItem
    {
        public string Id;
        public string DisplayName;
        public string FolderId;
        public string TipVersionName;
        public Guid ModelGuid;
        public Guid ProjectGuid;
        public string OriginalItemUrn;
        public bool SingleUser;
    }

    /// <summary>A project of the management service.</summary>
    public class StoredManagementProject
    {
        public Guid Guid;
        public string Name;
        public int Version;
        /// <summary>Data-management project id and its hub id, when the project is bound to one.</summary>
        public string ExternalProjectId;
        public string ExternalHubId;
    }

    public class StoredModel
    {
        public Guid Guid;
        public Guid ProjectGuid;
        public string Name;
        public string ParentUrn;
        public string LineageUrn;
        public List<string> Users = new List<string>();
        public List<string> UsersWithPermission = new List<string>();
        public DateTime? DeletedTime;
        public int Version = 1;
        public Guid EpisodeGuid = Guid.NewGuid();
        public string Publisher;
        public DateTime? PublishedTime;
    }

    public static class CloudStore
    {
        public static readonly List<StoredHub> Hubs = new List<StoredHub>();
        public static readonly List<StoredProject> Projects = new List<StoredProject>();
        public static readonly List<StoredFolder> Folders = new List<StoredFolder>();
        public static readonly List<StoredItem> Items = new List<StoredItem>();
        public static readonly List<StoredManagementProject> ManagementProjects = new List<StoredManagementProject>();
        public static readonly List<StoredModel> Models = new List<StoredModel>();
        /// <summary>Service endpoints: region, then service name, then URL.</summary>
        public static readonly Dictionary<string, Dictionary<string, string>> Endpoints = new Dictionary<string, Dictionary<string, string>>();
        public static readonly Dictionary<string, bool> FeatureFlags = new Dictionary<string, bool>();
        public static string DefaultRegion = "US";

        public static void Clear()
        {
            Hubs.Clear(); Projects.Clear(); Folders.Clear(); Items.Clear();
            ManagementProjects.Clear(); Models.Clear(); Endpoints.Clear(); FeatureFlags.Clear();
        }

        /// <summary>Adds the endpoints of one region, one URL per service.</summary>
        public static void AddRegion(string region, params string[] serviceNames)
        {
            Endpoints[region] = serviceNames.ToDictionary(s => s, s => "https://" + s + "." + region.ToLowerInvariant() + ".cloud.test");
        }

        public static StoredManagementProject FindManagementProject(Guid projectGuid)
        {
            return ManagementProjects.FirstOrDefault(p => p.Guid == projectGuid);
        }

        /// <summary>The folder with that id in the data-management project, or null.</summary>
        public static StoredFolder FindFolder(string projectId, string folderId)
        {
            return Folders.FirstOrDefault(f => f.Id == folderId && f.ProjectId == projectId);
        }

        public static StoredModel FindModel(Guid projectGuid, Guid modelGuid)
        {
            return Models.FirstOrDefault(m => m.ProjectGuid == projectGuid && m.Guid == modelGuid);
        }

        /// <summary>Creates the model under the management project, or updates the one with that GUID.</summary>
        /// <returns>The model, or null for an unknown project.</returns>
        public static StoredModel SaveModel(Guid projectGuid, Guid modelGuid, string name)
        {
            if (FindManagementProject(projectGuid) == null)
            {
                return null;
            }
            var model = FindModel(projectGuid, modelGuid);
            if (model == null)
            {
                model = new StoredModel { Guid = modelGuid == Guid.Empty ? Guid.NewGuid() : modelGuid, ProjectGuid = projectGuid, Name = name };
                Models.Add(model);
                return model;
            }
            model.Name = name;
            model.Version++;
            model.EpisodeGuid = Guid.NewGuid();
            return model;
        }
    }
}
