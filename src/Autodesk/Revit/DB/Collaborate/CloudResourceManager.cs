/*
 * Finds cloud hubs, projects, folders, items and models for collaboration work. Most lookups go
 * through a Forge client taken from a C4R gateway application, which is registered lazily; project
 * and model lookups by GUID go through a management-service client instead. Each Forge-backed
 * query first runs EnsureGatewayClientInitializedAsync, which registers the gateway once per
 * instance and records that in a flag. If registration fails, the client getters return null and
 * the queries return empty results. Paged queries ask for 200 entries at a time and follow
 * NextPage until none is left. Model lookup fetches project info and then the model directly,
 * falling back to a breadth-first walk of the project's folders when the direct fetch is refused
 * with 401 or 403.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Bcg;
using Autodesk.Bcg.Configuration;
using Autodesk.C4R.Client;
using Autodesk.C4R.Client.Entities;
using Autodesk.C4R.Client.Forge;
using Autodesk.C4R.Client.Forge.Model;
using Autodesk.C4R.Client.Forge.Model.Generic;
using Autodesk.C4R.Client.Revit;
using Autodesk.C4R.Model.Client.DataContracts;
using Autodesk.Revit.DB.Collaborate.Services;
using Autodesk.Revit.UI.Collaborate;
using C4R = Autodesk.C4R;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Autodesk.Extensions;
using Autodesk.Extensions.Comparison;
using System.Net;
using Autodesk.C4R.Client.FeatureFlags;
using Autodesk.Bcg.Http;
using static Autodesk.Bcg.ApplicationServices;

namespace Autodesk.Revit.DB.Collaborate
{
    /// <summary>
    /// Class for managing BCS/C4R cloud resource.
    /// </summary>
    public class CloudResourceManager
    {
        /// <summary>
        /// Management-service client for GUID-based project and model lookups, used by
        /// GetProjectInfo, GetModelInfo and IsModelItemOriginal; it is assigned once in the
        /// constructor and shared by every call on this instance.
        /// </summary>
        private readonly ManagementServiceClient _smRCMMgmtServiceClient;

        /// <summary>
        /// False until a gateway registration has succeeded, so the first client request performs
        /// the registration; it is never reset to false.
        /// </summary>
        private bool m_isGatewayClientInitialized;

        /// <summary>
        /// Constructor.
        /// </summary>
        public CloudResourceManager()
        {
            // The management client is built eagerly here, while the gateway registration is
            // deferred until a Forge, channel or feature-flags client is first requested.
            _smRCMMgmtServiceClient = new ManagementServiceClient();
        }

        /// <summary>
        /// Check if it's BIM360 team Hub based on hub id starting with "a."
        /// </summary>
        /// <param name="hubId"></param>
        /// <returns></returns>
        internal bool IsTeamHub(string hubId)
        {
            // b.XXX are business hubs
            return hubId.StartsWith("a.");
        }

        /// <summary>
        /// Uses the same "a." prefix rule as IsTeamHub, so any id that starts with "a." counts as a
        /// team project; a null projectId makes StartsWith throw NullReferenceException.
        /// </summary>
        internal bool IsTeamProject(string projectId)
        {
            // b.XXX are business projects
            return projectId.StartsWith("a.");
        }

        /// <summary>
        /// Get the Channel Client for the given region.
        /// </summary>
        /// <param name="region">the region name</param>
        /// <returns>the IChannelClient instance.</returns>
        public async Task<IChannelClient> GetChannelClient(string region = null)
        {
            // Register C4R gateway client.
            bool succeed = await EnsureGatewayClientInitializedAsync().ConfigureAwait(false);

            // A failed registration gives the caller null rather than an exception, so every
            // caller must check for null before using the client.
            if(!succeed)
            {
                return null;
            }

            // A null or empty region selects the default-region overload of Context; any other
            // value asks for that region's client.
            return String.IsNullOrEmpty(region) ? Context.GetChannelClient() : Context.GetChannelClient(region);
        }

        /// <summary>
        /// Get the Feature Flags Client for the given region.
        /// </summary>
        /// <param name="region">the region name</param>
        /// <returns>the IFeatureFlagsClient instance.</returns>
        public async Task<IFeatureFlagsClient> GetFeatureFlagsClient(string region = null)
        {
            // Register C4R gateway client.
            bool succeed = await EnsureGatewayClientInitializedAsync().ConfigureAwait(false);

            // Same null-on-failure contract as GetChannelClient.
            if (!succeed)
            {
                return null;
            }

            // Region handling matches GetChannelClient: no region means the default one.
            return String.IsNullOrEmpty(region) ? Context.GetFeatureFlagsClient() : Context.GetFeatureFlagsClient(region);
        }

        /// <summary>
        /// Every Forge query method below obtains its client here and returns an empty result when
        /// this yields null.
        /// </summary>
        public async Task<IForgeClient> GetForgeClientAsync(string region = null)
        {
            // Register C4R gateway client.
            bool succeed = await EnsureGatewayClientInitializedAsync().ConfigureAwait(false);

            if (!succeed)
            {
                return null;
            }

            return String.IsNullOrEmpty(region) ? Context.GetForgeClient() : Context.GetForgeClient(region);
        }

        /// <summary>
        /// Registration happens in this order: check the flag, resolve the default-region gateway
        /// endpoint, build a map from region name to endpoint for every region in the Revit
        /// configuration's Rcm Geomap, read the tenant suffix, then register the C4R client
        /// application. Any exception is journaled and gives false, and because the flag stays
        /// unset the next call tries the whole sequence again.
        /// </summary>
        public async Task<bool> EnsureGatewayClientInitializedAsync()
        {
            if (m_isGatewayClientInitialized)
            {
                return true;
            }

            // The default endpoint is fetched by blocking on Result, so a failure there arrives as
            // an AggregateException and is caught by the general handler below.
            try
            {
                // Initialize C4RClientApplication instance
                EndpointElement defaultGatewayEndpoint = CloudSettingsClient.SettingsClientWrapper.GetServiceEndpointAsync(
                    CloudSettingsClient.SettingsClientWrapper.DefaultRegion,
                    CloudSettingsClient.SettingsClientWrapper.GatewayServiceName).Result;
                // A null default endpoint stops the process before anything is registered and
                // leaves the flag unset.
                if (defaultGatewayEndpoint == null)
                {
                    CollaborateUtils.JournalCollaborationStatus(
                        "EnsureGatewayClientInitialized", "Failed to initialize gateway client due to the default gateway endpoint is null");
                    return false;
                }

                // Keys are region names; Dictionary.Add throws ArgumentException if the Geomap
                // repeats a name, and the catch below turns that into a false result.
                Dictionary<string, EndpointElement> gatewayMap = new Dictionary<string, EndpointElement>();

                var revitConfig = await CloudSettingsClient.SettingsClientWrapper.GetRevitConfigurationAsync()
                    .ConfigureAwait(false);
                // Each region's gateway endpoint is fetched one after another; an endpoint that
                // comes back null is stored in the map unchanged.
                foreach (var geo in revitConfig.Rcm.Geomap)
                {
                    var serviceUrl = await CloudSettingsClient.SettingsClientWrapper.GetServiceEndpointAsync(
                            geo.Name, CloudSettingsClient.SettingsClientWrapper.GatewayServiceName).ConfigureAwait(false);
                    gatewayMap.Add(geo.Name, serviceUrl);
                };

                var tenantSuffix = CollaborateDBApplication.ReadContextTenantSuffix();
                // The context tenant is "C4R" followed by the suffix, for example a suffix "Dev"
                // gives "C4RDev"; the default endpoint and the per-region map go to the C4R
                // application under its own property keys.
                var settings = new Dictionary<string, object>()
                               {
                                   {"consumer_src", "REVIT"},
                                   {"context_tenant", $"C4R{tenantSuffix}"},
                                   {C4RClientApplication.EndpointProperty, defaultGatewayEndpoint},
                                   {C4RClientApplication.MultiRegionEndpointsProperty, gatewayMap}
                               };
                // The flag is set only after RegisterApplication returns, so a throwing
                // registration leaves the flag false.
                Instance.RegisterApplication<C4RClientApplication>(settings);
                m_isGatewayClientInitialized = true;
                return true;
            }
            catch (System.Exception e)
            {
                CollaborateUtils.JournalCollaborationStatus(
                    "EnsureGatewayClientInitialized", $"Failed to initialize gateway client due to {e.Message}");

                return false;
            }
        }

        /// <summary>
        /// Synchronous wrapper that blocks on Result; any exception from GetHubsAsync reaches the
        /// caller wrapped in an AggregateException.
        /// </summary>
        internal List<Hub> GetHubs(string region = null)
        {
            return GetHubsAsync(region).Result;
        }
        #region ACM & C4R Apis
        /// <summary>
        /// Fetches every hub in a single request. On success it returns them sorted by Name; on a
        /// failed check it returns an empty list; exceptions are journaled and rethrown.
        /// </summary>
        internal async Task<List<Hub>> GetHubsAsync(string region = null)
        {
            CollaborateUtils.JournalCollaborationStatus("CloudResourceManager.GetHubs", "starting to get hubs.");
            var hubs = new List<Hub>();
            try
            {
                // The client getter is awaited by blocking on Result, not with await.
                var forgeClient = GetForgeClientAsync(region).Result;

                if (forgeClient == null)
                {
                    return hubs;
                }

                var hubsRequest = new GetHubsRequest();
                var response = await forgeClient.GetHubsAsync(hubsRequest).ConfigureAwait(false);
                // Only a response that passes CheckRequestSuccess is used; otherwise control falls
                // through to the empty list.
                if (CollaborateUtils.CheckRequestSuccess("CloudResourceManager.GetHubs", "get hubs", response))
                {
                    CollaborateUtils.JournalCollaborationStatus("CloudResourceManager.GetHubs", "processing successful response.");
                    hubs = response.Hubs.ToList();
                    // String.CompareTo is culture-sensitive, so the order follows the current
                    // culture.
                    hubs.Sort((x, y) => x.Name.CompareTo(y.Name));
                    return hubs;
                }

                CollaborateUtils.JournalCollaborationStatus("CloudResourceManager.GetHubs", "finished getting hubs.");
            }
            catch (Exception e)
            {
                CollaborateUtils.JournalCollaborationStatus("CloudResourceManager.GetHubs", "exception getting hubs. Exception: " + e.Message);
                // A bare throw rethrows with the original stack trace, after the message has been
                // journaled.
                throw;
            }

            return hubs;
        }

        /// <summary>
        /// Collects every project of the hub page by page, 200 at a time, blocking on each request.
        /// If any page fails its check, the projects gathered so far are discarded and an empty
        /// list is returned. The complete list is sorted by Name before it is returned.
        /// </summary>
        internal List<Project> GetProjects(string hubId, string region)
        {
            var projects = new List<Project>();

            CollaborateUtils.JournalCollaborationStatus(
                "CloudResourceManager.GetProjects", "starting to get projects for hub '" + hubId + "'.");
            try
            {
                var forgeClient = GetForgeClientAsync(region).Result;

                if (forgeClient == null)
                {
                    return projects;
                }

                // The Maybe wrapper drives the loop: the first page is always requested, and a
                // response whose NextPage has no value ends the loop.
                Maybe<PageParams> paginationRequest = PageParams.CreateFirstPage(200);
                // Counts pages from 0 and is used only in the journal message.
                int currentPageNumber = 0;
                while (paginationRequest.HasValue)
                {
                    var projectsRequest = new GetProjectsRequest
                                          {
                                              HubId = hubId,
                                              PageParams = paginationRequest.Value
                                          };
                    var requestTask = forgeClient.GetProjectsAsync(projectsRequest);
                    // Waiting on WhenAny lets the request finish without throwing here even if it
                    // faulted, which leaves the faulted task for CheckRequestSuccess to inspect.
                    Task.WhenAny(requestTask).Wait();
                    // The page number and the request's correlation id go into the message, so a
                    // failed page can be matched to its request.
                    if (!CollaborateUtils.CheckRequestSuccess(
                            "CloudResourceManager.GetProjects",
                            string.Format("GetProjectsAsync(page#={0}, correlationId={1})",
                                          currentPageNumber, projectsRequest.Metadata.CorrelationId),
                            requestTask)) return new List<Project>();
                    // Result is read only after the success check, so it does not rethrow a fault
                    // here.
                    GetProjectsResponse response = requestTask.Result;
                    {
                        foreach (var project in response.Projects)
                        {
                            projects.Add(project);
                        }

                        // Example: with 450 projects, pages 0, 1 and 2 return 200, 200 and 50
                        // entries; if the third response carries no NextPage, the loop stops with
                        // 450 collected.
                        paginationRequest = response.NextPage;
                        ++currentPageNumber;
                    }
                }

                CollaborateUtils.JournalCollaborationStatus(
                    "CloudResourceManager.GetProjects", "finished getting projects for hub '" + hubId + "'.");
            }
            catch (Exception e)
            {
                CollaborateUtils.JournalCollaborationStatus("CloudResourceManager.GetProjects",
                    "exception getting projects for hub '" + hubId + "'. Exception: " + e.Message);
                throw;
            }
            // Sorting happens only on the normal path; the early empty returns and the rethrow
            // skip it.
            projects.Sort((x, y) => x.Name.CompareTo(y.Name));
            return projects;
        }

        /// <summary>
        /// For team hubs (id prefix "a.") the root folder's contents are listed directly, with
        /// cached single-user copies filtered out. For other hubs only the top folders are
        /// returned, each wrapped as a Folder-type FolderContents with a null Item, and
        /// rootFolderUrn is not used.
        /// </summary>
        internal List<FolderContents> GetTopFolderContents(string hubId, string region, string projectId, Urn rootFolderUrn)
        {
            List<FolderContents> folderContents = new List<FolderContents>();
            if (this.IsTeamHub(hubId))
            {
                folderContents = this.GetFolderContents(region, projectId, rootFolderUrn, false);
            }
            else
            {
                List<Folder> folders = this.GetTopFolders(hubId, region, projectId);
                foreach (Folder folder in folders)
                {
                    // The wrapping gives both hub kinds the same return type, so callers can use
                    // GetFolders and GetItems on either.
                    FolderContents folderContent = new FolderContents();
                    folderContent.Type = FolderContentsType.Folder;
                    folderContent.Folder = folder;
                    folderContent.Item = null;
                    folderContents.Add(folderContent);
                }
            }
            return folderContents;
        }

        /// <summary>
        /// projectFileOnly is passed to the request's ProjectFilesOnly. Returns the top folders
        /// sorted by name, or an empty list when there is no client or the request check fails.
        /// </summary>
        internal List<Folder> GetTopFolders(string hubId, string region, string projectId, bool projectFileOnly = false)
        {
            List<Folder> topFolders = new List<Folder>();

            CollaborateUtils.JournalCollaborationStatus(
                "CloudResourceManager.GetTopFolders", "starting to get top folders for hub '" + hubId + "' in region '" +
                                                      region + "' and project '" + projectId + "'.");
            try
            {
                var forgeClient = GetForgeClientAsync(region).Result;

                if (forgeClient == null)
                {
                    return topFolders;
                }

                var topFoldersRequest = new GetTopFoldersRequest
                                        {
                                            HubId = hubId,
                                            ProjectId = projectId,
                                            ProjectFilesOnly = projectFileOnly
                                        };

                // The task is passed straight to CheckRequestSuccess, and its Result is read only
                // after that check succeeds.
                Task<GetTopFoldersResponse> requestTask = forgeClient.GetTopFoldersAsync(topFoldersRequest);
                if (CollaborateUtils.CheckRequestSuccess(
                    "CloudResourceManager.GetTopFolders", "get top folders", requestTask))
                {
                    CollaborateUtils.JournalCollaborationStatus(
                        "CloudResourceManager.GetTopFolders",
                        "processing successful response for hub '" + hubId + "' in region '" + region + "' and project '" +
                        projectId + "'.");

                    // Copies the response folders into the local list so they can be sorted after
                    // the try block.
                    foreach (var folder in requestTask.Result.Folders)
                    {
                        topFolders.Add(folder);
                    }
                }

                CollaborateUtils.JournalCollaborationStatus(
                    "CloudResourceManager.GetTopFolders",
                    "finished getting top folders for hub '" + hubId + "' in region '" + region + "' and project '" + projectId + "'.");
            }
            catch (Exception e)
            {
                CollaborateUtils.JournalCollaborationStatus("CloudResourceManager.GetTopFolders",
                    "exception getting top folders for hub '" + hubId + "' and project '" + projectId + "'. Exception: " + e.Message);
                throw;
            }

            // Culture-aware name ordering, the same comparison GetFolders uses.
            topFolders.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));
            return topFolders;
        }

        /// <summary>
        /// GetAwaiter().GetResult() rethrows the original exception rather than an
        /// AggregateException, unlike the Result-based wrapper GetHubs.
        /// </summary>
        internal List<FolderContents> GetFolderContents(string region, string projectId, Urn folderUrn, bool includeSingleUserModel)
        {
            return GetFolderContentsAsync(region, projectId, folderUrn, includeSingleUserModel).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Lists a folder page by page, 200 at a time. On each page it gathers the GUIDs of entries
        /// in the JSON:API included section whose modelType is "singleuser", then drops the C4R
        /// model items with those GUIDs unless includeSingleUserModel is true. Folders and other
        /// item types are always kept. If any page fails its check, an empty list is returned.
        /// </summary>
        internal async Task<List<FolderContents>> GetFolderContentsAsync(string region, string projectId, Urn folderUrn, bool includeSingleUserModel)
        {
            List<FolderContents> folderContents = new List<FolderContents>();

            CollaborateUtils.JournalCollaborationStatus(
                "CloudResourceManager.GetFolderContentsAsync", $"starting to get folder contents for project '{projectId}' and folder '{folderUrn}'.");
            try
            {
                var forgeClient = GetForgeClientAsync(region).Result;

                if (forgeClient == null)
                {
                    return folderContents;
                }

                Maybe<PageParams> paginationRequest = PageParams.CreateFirstPage(200);
                int currentPageNumber = 0;
                while (paginationRequest.HasValue)
                {
                    var contentsRequest = new GetFolderContentsRequest
                                          {
                                              ProjectId = projectId,
                                              FolderUrn = folderUrn,
                                              PageParams = paginationRequest.Value
                                          };

                    var requestTask = forgeClient.GetFolderContentsAsync(contentsRequest);
                    // Awaiting WhenAny waits for the request without rethrowing its fault, so
                    // CheckRequestSuccess decides how a failure is handled.
                    await Task.WhenAny(requestTask).ConfigureAwait(false);

                    if (!CollaborateUtils.CheckRequestSuccess(
                            "CloudResourceManager.GetFolderContentsAsync",
                            $"GetFolderContentsAsync(page#={currentPageNumber}, correlationId={contentsRequest.Metadata.CorrelationId})",
                            requestTask))
                    {
                        return new List<FolderContents>();
                    }

                    var response = requestTask.Result;
                    // The set is rebuilt on every page, so an item is filtered only by included
                    // entries that arrive on the same page.
                    HashSet<Guid> uniqueCachedModelGuids = new HashSet<Guid>();
                    foreach (var included in response.Document.Included)
                    {
                        // When the token path is missing, the cast gives null, which does not
                        // equal "singleuser".
                        var isSingleUserModel = (string)included.Attributes.SelectToken("extension.data.modelType") == "singleuser";
                        // Entries whose modelGuid is missing or cannot be parsed are skipped and
                        // never filter anything.
                        if (isSingleUserModel && Guid.TryParse((string)included.Attributes.SelectToken("extension.data.modelGuid"), out var guid))
                        {
                            uniqueCachedModelGuids.Add(guid);
                        }
                    }

                    foreach (var folderContent in response.FolderContents)
                    {
                        // ignore cached single user version.
                        var singleUserModelItem = folderContent.Item as C4RModelItem;
                        // Example: with includeSingleUserModel false, a C4RModelItem with
                        // ModelGuid G is dropped when the same page has a singleuser included
                        // entry for G. A folder entry has no C4RModelItem, so the null check keeps
                        // it.
                        if (includeSingleUserModel ||
                            singleUserModelItem == null ||
                            !uniqueCachedModelGuids.Contains(singleUserModelItem.ModelGuid))
                        {
                            folderContents.Add(folderContent);
                        }
                    }

                    // As in GetProjects, an empty NextPage ends the loop.
                    paginationRequest = response.NextPage;
                    ++currentPageNumber;
                }

                CollaborateUtils.JournalCollaborationStatus(
                    "CloudResourceManager.GetFolderContentsAsync", $"finished getting folder contents project '{projectId}' and folder '{folderUrn}'.");
            }
            catch (Exception e)
            {
                CollaborateUtils.JournalCollaborationStatus(
                    "CloudResourceManager.GetFolderContentsAsync", $"exception getting folder contents project '{projectId}' and folder '{folderUrn}'. Exception: {e.Message}");
                throw;
            }

            return folderContents;
        }

        /// <summary>
        /// Keeps only the entries that carry a Folder. Callers doing a traversal pass sorted false
        /// to keep the service order and skip the sort.
        /// </summary>
        internal List<Folder> GetFolders(List<FolderContents> folderContents, bool sorted = true)
        {
            var folders = new List<Folder>();
            foreach (var content in folderContents)
            {
                if (content.Folder != null)
                {
                    folders.Add(content.Folder);
                }
            }

            if (sorted)
            {
                folders.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));
            }
            return folders;
        }

        /// <summary>
        /// Keeps only the entries that carry an Item. When sorted, each item is keyed by its tip
        /// version's name, or by DisplayName when it has no TipVersion.
        /// </summary>
        internal List<Item> GetItems(List<FolderContents> folderContents, bool sorted = true)
        {
            var items = new List<Item>();
            foreach (var content in folderContents)
            {
                if (content.Item != null)
                {
                    items.Add(content.Item);
                }
            }

            if (sorted)
            {
                // Example: an item whose TipVersion name is "B" and an item without a TipVersion
                // whose DisplayName is "A" sort as A, B under the current culture.
                items.Sort((a, b) => string.Compare(a.TipVersion?.Name ?? a.DisplayName, b.TipVersion?.Name ?? b.DisplayName, StringComparison.CurrentCulture));
            }

            return items;
        }

        /// <summary>
        /// Returns an empty new Item rather than null when no client is available or the request
        /// check fails, so a null check cannot tell a failure from a real result.
        /// includePathInProject is passed through to the request.
        /// </summary>
        internal Item GetItem(string region, string projectId, Urn itemUrn, bool includePathInProject = false)
        {
            var item = new Item();
            CollaborateUtils.JournalCollaborationStatus(
                "CloudResourceManager.GetItem", $"starting to get item '{itemUrn}' from project '{projectId}'.");
            try
            {
                var forgeClient = GetForgeClientAsync(region).Result;

                if (forgeClient == null)
                {
                    return item;
                }

                var itemsRequest = new GetItemRequest
                                   {
                                       ProjectId = projectId,
                                       ItemId = itemUrn,
                                       IncludePathInProject = includePathInProject
                                   };

                Task<GetItemResponse> requestTask = forgeClient.GetItemAsync(itemsRequest);
                if (CollaborateUtils.CheckRequestSuccess(
                    "CloudResourceManager.GetIem", "get item", requestTask))
                {
                    CollaborateUtils.JournalCollaborationStatus(
                        "CloudResourceManager.GetItem",
                        $"processing successful response for item '{itemUrn}' from project '{projectId}'.");
                    // Replaces the placeholder only on success.
                    item = requestTask.Result.Item;
                }

                CollaborateUtils.JournalCollaborationStatus(
                    "CloudResourceManager.GetItem",
                    $"finished getting item '{itemUrn}' from project '{projectId}'.");
            }
            catch (Exception e)
            {
                CollaborateUtils.JournalCollaborationStatus("CloudResourceManager.GetFolderContents",
                    $"exception getting item '{itemUrn}' from project '{projectId}'. Exception: {e.Message}");
                throw;
            }

            return item;
        }

        /// <summary>
        /// Walks the project's folders breadth-first from the top folders. It returns at the first
        /// C4R model item whose ModelGuid matches and which IsModelItemOriginal accepts, as (hubId,
        /// (projectId, projectName), folder Id, (item Id, DisplayName)). Each folder visited costs
        /// one paged contents request, and the original check can add a management-service call. If
        /// no match is found, it throws ArgumentException.
        /// </summary>
        internal Tuple<string, KeyValuePair<string, string>, string, KeyValuePair<string, string>> GetModelInfoByTraverseProject(
            string region, string hubId, string projectId, string projectName, Guid modelGUID)
        {
            Queue<Folder> folders = new Queue<Folder>();
            List<Folder> rootFolders = GetTopFolders(hubId, region, projectId);
            foreach (var rootFolder in rootFolders)
            {
                folders.Enqueue(rootFolder);
            }

            while (folders.Any())
            {
                Folder folder = folders.Dequeue();
                // Single-user entries are kept here, so the match depends only on the GUID and the
                // original check, not on the single-user filter.
                List<FolderContents> folderContents = GetFolderContents(region, projectId, Urn.FromString(folder.Id), true);
                List<Item> items = GetItems(folderContents, false);
                foreach (Item item in items)
                {
                    C4RModelItem c4RModelItem = item as C4RModelItem;
                    // The original check runs only after the type and GUID checks pass, because it
                    // may make a service call.
                    if (c4RModelItem != null && c4RModelItem.ModelGuid == modelGUID && this.IsModelItemOriginal(region, c4RModelItem))
                    {
                        return new Tuple<string, KeyValuePair<string, string>, string, KeyValuePair<string, string>>(
                            hubId, new KeyValuePair<string, string>(projectId, projectName),
                            folder.Id, new KeyValuePair<string, string>(item.Id, item.DisplayName));
                    }
                }

                // Subfolders are queued only after the current folder's items have been checked,
                // which keeps the walk breadth-first.
                List<Folder> subFolders = GetFolders(folderContents, false);
                foreach (Folder subFolder in subFolders)
                {
                    folders.Enqueue(subFolder);
                }
            }
            throw new ArgumentException("Haven't found the cloud model. Please check if your cloud folder is accessible and if the model exists or not.");
        }

        /// <summary>
        /// Reads the project by GUID from the management service and takes its first external
        /// service: that entry's Id becomes projectId and its hub-id data entry becomes hubId. A
        /// missing project, external service, id or hub id ends in ArgumentException. Every
        /// exception is journaled and rethrown, and the out parameters are meaningful only when the
        /// method returns normally.
        /// </summary>
        internal void GetProjectInfo(
            string region, Guid projectGUID, out string hubId, out string projectId, out string projectName)
        {
            CollaborateUtils.JournalCollaborationStatus(
                "CloudResourceManager.GetProjectInfo", $"starting to get project info '{projectGUID}' in region '{region}'.");
            try
            {
                // Blocks on Result, so service failures arrive as AggregateException.
                var project = _smRCMMgmtServiceClient.getProjectAsync(region, projectGUID).Result;
                projectId = null;
                hubId = null;

                if (project != null && project.ExternalServices != null)
                {
                    // Only the first external service is used; any others are ignored.
                    var externalService = project.ExternalServices.FirstOrDefault();
                    if (externalService != null)
                    {
                        projectId = externalService.Id;
                        // The conditional operator turns a null data value into a null hubId,
                        // which the check below then rejects.
                        hubId = externalService.Data[Constants.ExternalServicesHubId]?.ToString();
                    }
                }

                if (projectId == null || hubId == null)
                {
                    throw new ArgumentException("The project GUID is invalid for the current user. Please check if your input cloud region is correct and if your project is accessible.");
                }

                projectName = project.Name;
                CollaborateUtils.JournalCollaborationStatus(
                    "CloudResourceManager.GetProjectInfo",
                    $"processing successful response for project '{projectGUID}'.");
            }
            catch (Exception e)
            {
                CollaborateUtils.JournalCollaborationStatus("CloudResourceManager.GetProjectInfo",
                    $"exception getting project info '{projectGUID}' in region '{region}'. Exception: {e.Message}");
                throw;
            }
        }

        /// Returns Tuple containing hubId, projectInfo,, ModelURN, ModelNameInfo
        internal Tuple<string, KeyValuePair<string, string>, string, KeyValuePair<string, string>> GetModelInfo(
            string region, Guid projectGUID, Guid modelGUID)
        {
            // Returns (hubId, (projectId, projectName), model ParentURN, (LineageURN, model Name))
            // from the direct lookup, or the tuple built by the folder traversal when the direct
            // lookup is refused.
            CollaborateUtils.JournalCollaborationStatus(
                "CloudResourceManager.GetModelInfo", $"starting to get item '{modelGUID}' from project '{projectGUID}' in region '{region}'.");
            try
            {
                // Get projectInfo by calling MMS C4R API.
                GetProjectInfo(region, projectGUID, out var hubId, out var projectId, out var projectName);

                try
                {
                    // Result wraps service errors in an AggregateException, which is why the
                    // handler below looks at InnerException.
                    var currentModel = _smRCMMgmtServiceClient.getModelAsync(region, projectGUID, modelGUID).Result;
                    return new Tuple<string, KeyValuePair<string, string>, string, KeyValuePair<string, string>>(
                        hubId, new KeyValuePair<string, string>(projectId, projectName),
                        currentModel.ParentURN, new KeyValuePair<string, string>(currentModel.LineageURN, currentModel.Name));
                }
                catch (Exception e)
                {
                    HttpRequestStatusException httpRequestStatusException = e.InnerException as HttpRequestStatusException;
                    // Only 401 or 403 leads to the traversal below; any other failure, including
                    // one without a status exception, is rethrown.
                    if (httpRequestStatusException?.StatusCode == HttpStatusCode.Unauthorized ||
                        httpRequestStatusException?.StatusCode == HttpStatusCode.Forbidden)
                    {
                        // If the user isn't added into the project but in linked workflow.
                        CollaborateUtils.JournalCollaborationStatus(
                            "CloudResourceManager.GetModelInfo", "Failed to get model info, may be caused by unmatched entitlement in link workflow, is about to try with traverse mode.");
                    }
                    else
                    {
                        // The rethrown exception reaches the outer handler, which journals it
                        // again before it propagates.
                        throw;
                    }
                }
                
                // If client is in link workflow, need use traverse project's folders to get model info.
                return GetModelInfoByTraverseProject(region, hubId, projectId, projectName, modelGUID);
            }
            catch (Exception e)
            {
                // The inner message is preferred because blocking on Result wraps the service
                // error.
                string exception = (e.InnerException == null) ? e.Message : e.InnerException.Message;
                CollaborateUtils.JournalCollaborationStatus(
                    "CloudResourceManager.GetModelInfo", $"exception getting item '{modelGUID}' from project '{projectGUID}' in region '{region}'. Exception: {exception}");
                throw;
            }
        }

        /// <summary>
        /// Asks whether the given permissions hold on one folder. Returns false when no client is
        /// available or the request check fails. Otherwise it reads the single resource's
        /// permissions array and returns that entry's "permission" flag when the array has exactly
        /// one entry, and false when it has none.
        /// </summary>
        internal async Task<bool> CheckFolderPermissionsAsync(string region, string projectId, Urn folderUrn, params string[] permissions)
        {
            bool result = false;
            CollaborateUtils.JournalCollaborationStatus(
                "CloudResourceManager.CheckFolderPermissionsAsync",
                $"starting to check permissions on folder '{folderUrn}': '{string.Join(",", permissions)}'.");
            try
            {
                var forgeClient = GetForgeClientAsync(region).Result;

                if (forgeClient == null)
                {
                    return result;
                }

                // The folder is identified as a JSON:API resource of type "folders".
                var checkPermissionRequest = new CheckPermissionRequest(
                    projectId, permissions, new[] {new JsonApi.Model.ApiResourceIdentifier(folderUrn, "folders")});

                var response = forgeClient.CheckPermissionAsync(checkPermissionRequest);

                // The request is awaited through WhenAny so that a fault is left to
                // CheckRequestSuccess instead of being thrown here.
                await Task.WhenAny(response).ConfigureAwait(false);

                if (CollaborateUtils.CheckRequestSuccess(
                        "CloudResourceManager.CheckFolderPermissionsAsync", "check folder permissions", response))
                {
                    CollaborateUtils.JournalCollaborationStatus(
                        "CloudResourceManager.CheckFolderPermissionsAsync",
                        $"processing successful response for folder '{folderUrn}'.");
                    // Single throws unless exactly one resource is returned; that exception is
                    // journaled and rethrown by the catch below.
                    var links = response.Result.Document.Resources.Single().Attributes.SelectToken("extension.data.permissions");
                    // SingleOrDefault gives null for an empty array and throws when there is more
                    // than one entry.
                    var singleLink = links.SingleOrDefault();
                    if (singleLink != null)
                    {
                        result = singleLink.Value<bool>("permission");
                    }
                }

                CollaborateUtils.JournalCollaborationStatus(
                    "CloudResourceManager.CheckFolderPermissionsAsync",
                    $"finished checking permissions on folder '{folderUrn}'.");
            }
            catch (Exception e)
            {
                CollaborateUtils.JournalCollaborationStatus("CloudResourceManager.CheckFolderPermissionsAsync",
                    $"exception checking permissions on folder '{folderUrn}'. Exception: {e.Message}");
                throw;
            }

            return result;
        }

        /// <summary>
        /// Treats a model item as the original when its Id equals its OriginalItemUrn. When that
        /// URN is not set, it fetches the model through the management service and compares the Id
        /// with the model's LineageURN instead. A failed fetch is journaled and gives false.
        /// </summary>
        internal bool IsModelItemOriginal(string region, C4RModelItem modelItem)
        {
            bool ret = false;
            if (modelItem.OriginalItemUrn.IsNotNull())
            {
                // The cast to Item selects the base class's Id for the comparison with the URN's
                // string form.
                ret = ((Item)modelItem).Id.Equals(modelItem.OriginalItemUrn.ToString());
            }
            else
            {
                // This branch may contain legacy cloud models, need extra checking to establish original link.
                CollaborateUtils.JournalCollaborationStatus(
                    "CloudResourceManager.IsModelItemOriginal",
                    "OriginalItemUrn was not set, original cloud model '" + modelItem.DisplayName + "' has been removed or is never published successfully!");
                try
                {
                    // The modelGuid and projectGuid on the item select the model to fetch; Result
                    // blocks on the call.
                    var c4RModel = _smRCMMgmtServiceClient.getModelAsync(region, modelItem.ProjectGuid, modelItem.ModelGuid).Result;
                    if (c4RModel != null)
                    {
                        // A null model leaves the result false.
                        ret = ((Item)modelItem).Id.Equals(c4RModel.LineageURN);
                    }
                }
                catch (AggregateException ae)
                {
                    string exception = (ae.InnerException == null) ? ae.Message : ae.InnerException.Message;
                    CollaborateUtils.JournalCollaborationStatus(
                        "CloudResourceManager.IsModelItemOriginal", $"exception getting model '{modelItem.ModelGuid}' in project '{modelItem.ProjectGuid}'. Exception: {exception}");
                }
            }
            return ret;
        }
        #endregion
    }
}
