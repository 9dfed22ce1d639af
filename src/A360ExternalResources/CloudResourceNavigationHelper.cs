/*
 * Builds a tree of cloud resources (hubs, projects, folders, models) one level at a time and
 * caches it by slash-separated path IDs. Each Get...Resources method first looks for the parent's
 * ID in the parent-to-children map; on a hit it rebuilds the list from the ID-to-resource map, and
 * on a miss it queries CollaborateDBApplication.CloudResourceManager, wraps each result and caches
 * it under a child ID made from the parent ID and a name. A parent's resource must already be
 * cached by the call for the level above before its children can be fetched, so callers walk hubs,
 * then projects, then top folder contents, then folder contents. Projects fetched by Guid are
 * cached in a separate map, and all three maps are emptied together.
 */
using Autodesk.C4R.Client.Forge.Model.Generic;
using Autodesk.Extensions;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Collaborate.Entities;
using Autodesk.Revit.DB.Collaborate.Interface;
using Autodesk.Revit.UI.Collaborate;
using System;
using System.Collections.Generic;

namespace A360ExternalResources
{
    /// <summary>
    /// Each instance owns its own caches, so two helpers never see each other's entries.
    /// </summary>
    internal class CloudResourceNavigationHelper
    {
        /// <summary>
        /// Cache a map of Parent IDs to Children IDs
        /// </summary>
        private readonly Dictionary<string, List<string>> _cachedParentIdToChildrenIdsMap;

        /// <summary>
        /// Cache an map of IDs to Resources
        /// </summary>
        private readonly Dictionary<string, CloudResource> _cachedIdToResourceMap;

        /// <summary>
        /// Quick cache of loaded projects (note that other data, such as ACCDocumentInformation, are cached by CloudResourceManager)
        /// </summary>
        private readonly Dictionary<Guid, IProject> _cachedProjects;

        /// <summary>
        /// Set only by the constructor and passed through as the last argument of
        /// GetFolderContents.
        /// </summary>
        private readonly bool _openingLink;

        public CloudResourceNavigationHelper(bool openingLink = false)
        {
            _cachedParentIdToChildrenIdsMap = new Dictionary<string, List<string>>();
            _cachedIdToResourceMap = new Dictionary<string, CloudResource>();
            _cachedProjects = new Dictionary<Guid, IProject>();
            _openingLink = openingLink;
        }

        /// <summary>
        /// Drops every cached hub, project, folder and model, so later calls query the server
        /// again.
        /// </summary>
        public void SetUp()
        {
            ClearCaches();
        }

        public void TearDown()
        {
            ClearCaches();
        }

        /// <summary>
        /// Caches are cleared only when navigation starts at the root; deeper paths keep what
        /// earlier calls cached so they can still resolve their parents.
        /// </summary>
        internal CloudResourceType Initialize(string pathname)
        {
            var cloudResourceType = GetCloudResourceType(pathname);

            if (cloudResourceType == CloudResourceType.Root)
            {
                // If we are opening from the root, ensure caches are empty
                ClearCaches();
            }

            return cloudResourceType;
        }

        private void ClearCaches()
        {
            if (_cachedIdToResourceMap != null)
            {
                _cachedIdToResourceMap.Clear();
            }

            if (_cachedParentIdToChildrenIdsMap != null)
            {
                _cachedParentIdToChildrenIdsMap.Clear();
            }

            if (_cachedProjects != null)
            {
                _cachedProjects.Clear();
            }
        }

        public CloudResourceType GetCloudResourceType(string pathname)
        {
            var cloudResourceType = CloudResourceType.Unknown;

            // Null, empty or whitespace-only paths stay Unknown.
            if (!String.IsNullOrWhiteSpace(pathname))
            {
                // Root
                if (pathname == "/")
                {
                    cloudResourceType = CloudResourceType.Root;
                }
                else
                {
                    // The leading slash makes the first part empty: "/a" splits into 2 parts (n =
                    // 1, Project), "/a/b" into 3 (n = 2, Folder), and "/a/" also gives 3 parts and
                    // so counts as a Folder. A path with no slash gives n = 0 and stays Unknown.
                    var parts = pathname.Split('/');
                    var n = parts.Length - 1;

                    // Project
                    if (n == 1)
                    {
                        cloudResourceType = CloudResourceType.Project;
                    }
                    // Folder
                    else if (n >= 2)
                    {
                        cloudResourceType = CloudResourceType.Folder;
                    }
                }
            }

            return cloudResourceType;
        }

        /// <summary>
        /// Joins with exactly one slash: "/" and "h1" give "/h1", not "//h1", and "/h1" and "P"
        /// give "/h1/P".
        /// </summary>
        private string GetChildId(string parentId, string childName)
        {
            var childId = parentId;

            if (!parentId.EndsWith("/"))
            {
                childId += "/";
            }

            childId += childName;

            return childId;
        }

        /// <summary>
        /// Wraps folders and models under parentResource and records their IDs under parentId.
        /// Items that are not C4RModelItem are skipped. If folderContents is null nothing is
        /// recorded, so the next call for this parent queries the server again. Two children with
        /// the same name get the same ID: the later resource replaces the earlier one in the map,
        /// but the ID is listed twice.
        /// </summary>
        private List<FolderContentResource> GetFolderContentResources(string parentId, CloudResource parentResource, List<FolderContents> folderContents)
        {
            var folderContentResources = new List<FolderContentResource>();

            if (folderContents != null)
            {
                var childrenIds = new List<string>();

                foreach (var folderContent in folderContents)
                {
                    if (folderContent.Folder != null)
                    {
                        var folderResource = new FolderResource(parentResource, folderContent.Folder);
                        var childId = GetChildId(parentId, folderResource.Folder.Name);

                        _cachedIdToResourceMap[childId] = folderResource;
                        childrenIds.Add(childId);

                        folderContentResources.Add(folderResource);
                    }
                    else if (folderContent.Item != null)
                    {
                        var item = folderContent.Item as C4RModelItem;

                        if (item != null)
                        {
                            var modelResource = new ModelResource(parentResource, item);
                            // Models are keyed by the tip version's name, falling back to the
                            // display name when there is no tip version.
                            var childId = GetChildId(parentId, modelResource.Model.TipVersion?.Name ?? modelResource.Model.DisplayName);

                            _cachedIdToResourceMap[childId] = modelResource;
                            childrenIds.Add(childId);

                            folderContentResources.Add(modelResource);
                        }
                    }
                }

                // Add throws if parentId already has an entry; the public callers reach this only
                // after their cache lookup for parentId has failed.
                _cachedParentIdToChildrenIdsMap.Add(parentId, childrenIds);
            }

            return folderContentResources;
        }

        /// <summary>
        /// On a cache miss every hub is fetched and each is keyed by its hub ID under parentId,
        /// which is usually the root "/". If GetHubs returns null nothing is cached and an empty
        /// list is returned.
        /// </summary>
        public List<HubResource> GetHubResources(string parentId)
        {
            var hubResources = new List<HubResource>();
            List<string> childrenIds = null;

            if (_cachedParentIdToChildrenIdsMap.TryGetValue(parentId, out childrenIds))
            {
                foreach (var childId in childrenIds)
                {
                    CloudResource cloudResource = null;

                    if (_cachedIdToResourceMap.TryGetValue(childId, out cloudResource))
                    {
                        // A direct cast: a cached child that is not a HubResource throws here.
                        var hubResource = (HubResource)cloudResource;

                        if (hubResource != null)
                        {
                            hubResources.Add(hubResource);
                        }
                    }
                }
            }
            else
            {
                var hubs = CollaborateDBApplication.CloudResourceManager.GetHubs(null);

                if (hubs != null)
                {
                    childrenIds = new List<string>();

                    foreach (var hub in hubs)
                    {
                        var hubResource = new HubResource(hub);
                        var childId = GetChildId(parentId, hub.Id);

                        _cachedIdToResourceMap[childId] = hubResource;
                        childrenIds.Add(childId);

                        hubResources.Add(hubResource);
                    }

                    _cachedParentIdToChildrenIdsMap.Add(parentId, childrenIds);
                }
            }

            return hubResources;
        }

        /// <summary>
        /// parentId must already map to a HubResource cached by GetHubResources; otherwise an empty
        /// list is returned and nothing is cached. Projects are keyed by name, e.g. "/h1" plus
        /// "Tower" gives "/h1/Tower".
        /// </summary>
        public List<ProjectResource> GetProjectResources(string parentId)
        {
            var projectResources = new List<ProjectResource>();
            List<string> childrenIds = null;

            if (_cachedParentIdToChildrenIdsMap.TryGetValue(parentId, out childrenIds))
            {
                foreach (var childId in childrenIds)
                {
                    CloudResource cloudResource = null;

                    if (_cachedIdToResourceMap.TryGetValue(childId, out cloudResource))
                    {
                        var projectResource = (ProjectResource)cloudResource;

                        if (projectResource != null)
                        {
                            projectResources.Add(projectResource);
                        }
                    }
                }
            }
            else
            {
                CloudResource parentResource = null;

                if (_cachedIdToResourceMap.TryGetValue(parentId, out parentResource))
                {
                    var hubResource = (HubResource)parentResource;
                    // Projects are requested with the hub's ID and region.
                    var projects = CollaborateDBApplication.CloudResourceManager.GetProjects(hubResource.GetHub().Id, hubResource.GetHub().Region);

                    if (projects != null)
                    {
                        childrenIds = new List<string>();

                        foreach (var project in projects)
                        {
                            var projectResource = new ProjectResource(hubResource, project);
                            var childId = GetChildId(parentId, project.Name);

                            _cachedIdToResourceMap[childId] = projectResource;
                            childrenIds.Add(childId);

                            projectResources.Add(projectResource);
                        }

                        _cachedParentIdToChildrenIdsMap.Add(parentId, childrenIds);
                    }
                }
            }

            return projectResources;
        }

        /// <summary>
        /// parentId must map to a ProjectResource cached by GetProjectResources. The project's root
        /// folder URN selects the top-level contents, and the shared private overload caches the
        /// children.
        /// </summary>
        public List<FolderContentResource> GetTopFolderContentResources(string parentId)
        {
            var folderContentResources = new List<FolderContentResource>();
            List<string> childrenIds = null;

            // Using cached information
            if (_cachedParentIdToChildrenIdsMap.TryGetValue(parentId, out childrenIds))
            {
                foreach (var childId in childrenIds)
                {
                    CloudResource cloudResource = null;

                    if (_cachedIdToResourceMap.TryGetValue(childId, out cloudResource))
                    {
                        var folderContentResource = (FolderContentResource)cloudResource;

                        if (folderContentResource != null)
                        {
                            folderContentResources.Add(folderContentResource);
                        }
                    }
                }
            }
            // Or, not using cached information
            else
            {
                CloudResource parentResource = null;

                if (_cachedIdToResourceMap.TryGetValue(parentId, out parentResource))
                {
                    var projectResource = (ProjectResource)parentResource;
                    var folderContents = CollaborateDBApplication.CloudResourceManager.GetTopFolderContents(projectResource.GetHub().Id, projectResource.GetHub().Region, projectResource.GetProject().Id, projectResource.GetProject().RootFolderUrn);

                    folderContentResources = GetFolderContentResources(parentId, projectResource, folderContents);
                }
            }

            return folderContentResources;
        }

        /// <summary>
        /// parentId must map to a FolderResource cached by an earlier folder-content call, so
        /// folders are opened one level at a time from the top folder downwards.
        /// </summary>
        public List<FolderContentResource> GetFolderContentResources(string parentId)
        {
            var folderContentResources = new List<FolderContentResource>();
            List<string> childrenIds = null;

            // Using cached information
            if (_cachedParentIdToChildrenIdsMap.TryGetValue(parentId, out childrenIds))
            {
                foreach (var childId in childrenIds)
                {
                    CloudResource cloudResource = null;

                    // Only return FolderContentResource objects
                    if (_cachedIdToResourceMap.TryGetValue(childId, out cloudResource))
                    {
                        // Unlike the other cached branches this uses a soft cast, so cached
                        // children of other types are skipped instead of throwing.
                        var folderContentResource = cloudResource as FolderContentResource;

                        if (folderContentResource != null)
                        {
                            folderContentResources.Add(folderContentResource);
                        }
                    }
                }
            }
            // Or, not using cached information
            else
            {
                CloudResource parentResource = null;

                if (_cachedIdToResourceMap.TryGetValue(parentId, out parentResource))
                {
                    var folderResource = parentResource as FolderResource;
                    // The folder's string ID is turned into a URN for the request.
                    var folderContents = CollaborateDBApplication.CloudResourceManager.GetFolderContents(folderResource.GetHub().Region, folderResource.GetProject().Id, Autodesk.Extensions.Urn.FromString(folderResource.Folder.Id), _openingLink);

                    folderContentResources = GetFolderContentResources(parentId, folderResource, folderContents);
                }
            }

            return folderContentResources;
        }

        /// <summary>
        /// Filters by exact runtime type, so subclasses of FolderResource are left out. Sorting
        /// uses the current culture and changes only the returned list, not folderContents.
        /// </summary>
        public List<FolderResource> GetFolderResources(List<FolderContentResource> folderContents, bool sorted = true)
        {
            var folderResources = new List<FolderResource>();

            foreach (var folderContent in folderContents)
            {
                var folderResource = folderContent as FolderResource;

                if (typeof(FolderResource) == folderContent.GetType())
                {
                    folderResources.Add(folderResource);
                }
            }

            if (sorted)
            {
                folderResources.Sort(delegate (FolderResource a, FolderResource b) {
                    return String.Compare(a.Folder.Name, b.Folder.Name, StringComparison.CurrentCulture);
                });
            }

            return folderResources;
        }

        /// <summary>
        /// Same filtering as GetFolderResources. The sort key is the same name used to build model
        /// IDs: the tip version name, or the display name when there is none.
        /// </summary>
        public List<ModelResource> GetModelResources(List<FolderContentResource> folderContents, bool sorted = true)
        {
            var modelResources = new List<ModelResource>();

            foreach (var folderContent in folderContents)
            {
                var modelResource = folderContent as ModelResource;

                if (typeof(ModelResource) == folderContent.GetType())
                {
                    modelResources.Add(modelResource);
                }
            }

            if (sorted)
            {
                modelResources.Sort(delegate (ModelResource a, ModelResource b) {
                    return String.Compare(a.Model.TipVersion?.Name ?? a.Model.DisplayName, b.Model.TipVersion?.Name ?? b.Model.DisplayName, StringComparison.CurrentCulture);
                });
            }

            return modelResources;
        }

        /// <summary>
        /// Cached by project Guid only, so a later call with the same Guid and a different region
        /// returns the first cached project. A null result is cached too, so the lookup is not
        /// retried until the caches are cleared.
        /// </summary>
        public IProject GetProject(string region, Guid projectGuid)
        {
            IProject project = null;

            if (!_cachedProjects.TryGetValue(projectGuid, out project))
            {
                project = SynchronousManagementClientAccess.GetProject(region, projectGuid);
                _cachedProjects.Add(projectGuid, project);
            }

            return project;
        }
    }
}
