// Stand-in for the CAD host's API (not rebuilt): external resources (types, references, browser
// data, load context and content), the external services with their registry, and the server
// interfaces with the members the add-in's two servers implement.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB.ExternalService;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Resource types and service ids are value objects compared by GUID. Each service keeps its
    /// servers in a dictionary that is filled only through AddServer, which rejects a server of
    /// another service or a server id already registered. Load contents only hold a status, a link
    /// path or raw keynote lines for the caller to read back.
    /// </summary>
    public sealed class ExternalResourceType : IEquatable<ExternalResourceType>
    {
        public ExternalResourceType(Guid typeId) { TypeId = typeId; }
        public Guid TypeId { get; }
        public bool Equals(ExternalResourceType other) { return !ReferenceEquals(other, null) && other.TypeId == TypeId; }
        public override bool Equals(object obj) { return Equals(obj as ExternalResourceType); }
        public override int GetHashCode() { return TypeId.GetHashCode(); }
        public static bool operator ==(ExternalResourceType a, ExternalResourceType b) { return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b); }
        public static bool operator !=(ExternalResourceType a, ExternalResourceType b) { return !(a == b); }
    }

    public static class ExternalResourceTypes
    {
        public static class BuiltInExternalResourceTypes
        {
            public static readonly ExternalResourceType KeynoteTable = new ExternalResourceType(new Guid("9d4e9a7c-2b1f-4f0e-8a51-6f2f2d8f4a01"));
            public static readonly ExternalResourceType RevitLink = new ExternalResourceType(new Guid("9d4e9a7c-2b1f-4f0e-8a51-6f2f2d8f4a02"));
        }
    }

    public class ExternalResourceReference
    {
        private readonly Dictionary<string, string> _referenceInformation;

        public ExternalResourceReference(Guid serverId, IDictionary<string, string> referenceInformation, string version, string inSessionPath)
        {
            ServerId = serverId;
            _referenceInformation = new Dictionary<string, string>(referenceInformation);
            Version = version;
            InSessionPath = inSessionPath;
        }

        public Guid ServerId { get; }
        public string Version { get; }
        public string InSessionPath { get; }

        public IDictionary<string, string> GetReferenceInformation()
        {
            return new Dictionary<string, string>(_referenceInformation);
        }
    }

    public class ExternalResourceMatchOptions
    {
        public ExternalResourceMatchOptions(ExternalResourceType resourceType) { ResourceType = resourceType; }
        public ExternalResourceType ResourceType { get; }
    }

    /// <summary>One folder of the host's resource browser, filled by a server for the host to show.</summary>
    public class ExternalResourceBrowserData
    {
        private readonly ExternalResourceMatchOptions _matchOptions;

        public ExternalResourceBrowserData(ExternalResourceType resourceType, string folderPath)
        {
            _matchOptions = new ExternalResourceMatchOptions(resourceType);
            FolderPath = folderPath;
        }

        public string FolderPath { get; }
        public List<string> SubFolders { get; } = new List<string>();
        public List<KeyValuePair<string, IDictionary<string, string>>> Resources { get; } = new List<KeyValuePair<string, IDictionary<string, string>>>();

        public ExternalResourceMatchOptions GetMatchOptions() { return _matchOptions; }

        public void AddSubFolder(string name) { SubFolders.Add(name); }

        public void AddResource(string name, IDictionary<string, string> referenceInformation)
        {
            Resources.Add(new KeyValuePair<string, IDictionary<string, string>>(name, referenceInformation));
        }
    }

    public enum LoadOperationType { Automatic, Explicit }

    public class ExternalResourceLoadContext
    {
        public ExternalResourceLoadContext(LoadOperationType loadOperationType) { LoadOperationType = loadOperationType; }
        public LoadOperationType LoadOperationType { get; }
    }

    public enum ExternalResourceLoadStatus { Uninitialized, Succeeded, LoadFailure }

    public class ExternalResourceLoadContent
    {
        public ExternalResourceLoadStatus LoadStatus { get; set; } = ExternalResourceLoadStatus.Uninitialized;
    }

    public class LinkLoadContent : ExternalResourceLoadContent
    {
        private ModelPath _linkDataPath;
        public void SetLinkDataPath(ModelPath path) { _linkDataPath = path; }
        public ModelPath GetLinkDataPath() { return _linkDataPath; }
    }

    public class KeyBasedTreeEntriesLoadContent : ExternalResourceLoadContent
    {
        public string Version { get; set; } = "";
        public List<string> Entries { get; } = new List<string>();
        public bool Built { get; private set; }
        public void Reset() { Entries.Clear(); Built = false; }
        /// <summary>
        /// BuildEntries only sets Built and checks nothing, unlike the host, which turns the added
        /// entries into the keynote tree.
        /// </summary>
        public void BuildEntries() { Built = true; }
    }

    public static class KeynoteEntries
    {
        /// <summary>Adds each non-empty line of the file as an entry; false when the file is missing.</summary>
        public static bool LoadKeynoteEntriesFromFile(string filePath, KeyBasedTreeEntriesLoadContent content)
        {
            if (!File.Exists(filePath))
            {
                return false;
            }
            // Each line is stored whole, not split into the tab-separated key, text and parent key
            // that the host reads from a keynote file.
            content.Entries.AddRange(File.ReadAllLines(filePath).Where(l => l.Trim().Length > 0));
            return true;
        }
    }

    public enum ResourceVersionStatus { Current, OutOfDate }

    public class ExternalResourceServerExtensions { }

    public interface IExternalResourceServer : IExternalServer
    {
        ResourceVersionStatus GetResourceVersionStatus(ExternalResourceReference reference);
        bool AreSameResources(IDictionary<string, string> referenceInformation1, IDictionary<string, string> referenceInformation2);
        string GetInSessionPath(ExternalResourceReference reference, string savedPath);
        bool SupportsExternalResourceType(ExternalResourceType resourceType);
        void GetTypeSpecificServerOperations(ExternalResourceServerExtensions extensions);
        void LoadResource(Guid loadRequestId, ExternalResourceType resourceType, ExternalResourceReference desiredResource, ExternalResourceLoadContext loadContext, ExternalResourceLoadContent loadResults);
        void SetupBrowserData(ExternalResourceBrowserData browseData);
        bool IsResourceWellFormed(ExternalResourceReference reference);
        string GetIconPath();
        bool HasResource(ExternalResourceReference reference);
        string GetShortName();
        string GetInformationLink();
    }

    public interface ICloudExternalServer : IExternalServer
    {
        void Execute(Autodesk.Revit.CloudProjectInfo data);
        void PublishModel(Document document, ModelPath modelPath);
        bool HasBIM360Accounts();
        bool EnsureGatewayClientInitialized();
        void GetProjectInfoFromFolderLocationInformation(string accountId, string projectId, Autodesk.Revit.CloudProjectInfo data);
        IDictionary<string, string> GetCloudGUIDsByCloudModelInfo(string region, string projectId, string folderId, string modelName);
        bool IsValidUrn(string uri);
        void GetCloudModelInfo(bool forceToTraverse, string region, Guid projectGUID, Guid modelGUID, out string hubId, out string projectId,
            out string projectName, out string folderUrn, out string modelUrn, out string modelName);
        IList<Autodesk.Revit.DB.ForgeDM.CloudHub> GetHubs();
        IList<Autodesk.Revit.DB.ForgeDM.CloudProject> GetProjects(string hubId, string region);
    }
}

namespace Autodesk.Revit.DB.ExternalService
{
    public sealed class ExternalServiceId : IEquatable<ExternalServiceId>
    {
        public ExternalServiceId(Guid guid) { Guid = guid; }
        public Guid Guid { get; }
        public bool Equals(ExternalServiceId other) { return other != null && other.Guid == Guid; }
        public override bool Equals(object obj) { return Equals(obj as ExternalServiceId); }
        public override int GetHashCode() { return Guid.GetHashCode(); }
    }

    public static class ExternalServices
    {
        public static class BuiltInExternalServices
        {
            public static readonly ExternalServiceId ExternalResourceService = new ExternalServiceId(new Guid("5b9a3c1e-7d2f-4e8a-9c6b-1a0d3f5e7b01"));
            public static readonly ExternalServiceId CloudExternalService = new ExternalServiceId(new Guid("5b9a3c1e-7d2f-4e8a-9c6b-1a0d3f5e7b02"));
        }
    }

    public interface IExternalServer
    {
        Guid GetServerId();
        ExternalServiceId GetServiceId();
        string GetName();
        string GetVendorId();
        string GetDescription();
    }

    /// <summary>A host service and the servers registered with it, by server id.</summary>
    public class ExternalService
    {
        private readonly Dictionary<Guid, IExternalServer> _servers = new Dictionary<Guid, IExternalServer>();

        internal ExternalService(ExternalServiceId serviceId) { ServiceId = serviceId; }

        public ExternalServiceId ServiceId { get; }

        public bool IsRegisteredServerId(Guid serverId) { return _servers.ContainsKey(serverId); }

        public IList<Guid> GetRegisteredServerIds() { return _servers.Keys.ToList(); }

        public void AddServer(IExternalServer server)
        {
            if (!ServiceId.Equals(server.GetServiceId()))
            {
                throw new ArgumentException("The server belongs to another service.");
            }
            _servers.Add(server.GetServerId(), server);
        }

        public IExternalServer GetServer(Guid serverId)
        {
            return _servers.TryGetValue(serverId, out var server) ? server : null;
        }

        public void RemoveServer(Guid serverId) { _servers.Remove(serverId); }
    }

    public static class ExternalServiceRegistry
    {
        /// <summary>
        /// Only these two services exist, so GetService gives null for every other id, whereas the
        /// host's registry holds many more built-in services.
        /// </summary>
        private static readonly Dictionary<ExternalServiceId, ExternalService> Services = new[]
        {
            ExternalServices.BuiltInExternalServices.ExternalResourceService, ExternalServices.BuiltInExternalServices.CloudExternalService
        }.ToDictionary(id => id, id => new ExternalService(id));

        public static ExternalService GetService(ExternalServiceId serviceId)
        {
            return Services.TryGetValue(serviceId, out var service) ? service : null;
        }
    }
}
