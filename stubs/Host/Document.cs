// Stand-in for the CAD host's API (not rebuilt): documents, elements, links and transactions.
// Saving a cloud model and synchronizing with central go to the cloud replacement's store.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.C4R.Client.Entities;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Exceptions;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Keeps the document's elements in memory and records transactions, worksets and sync comments
    /// as plain lists. Each cloud save goes through SaveInCloud, which stores the model in
    /// CloudStore and marks the document as workshared and in the cloud. SynchronizeWithCentral
    /// only gives the stored central model a new version and episode, unlike the host, which saves
    /// local changes to the central model and reloads the latest ones.
    /// </summary>
    public class Document
    {
        private readonly Dictionary<ElementId, Element> _elements = new Dictionary<ElementId, Element>();

        public Document(Application application, string pathName)
        {
            Application = application;
            PathName = pathName;
        }

        public Application Application { get; }
        public string PathName { get; set; }
        public bool IsWorkshared { get; set; }
        /// <summary>False for a document that can never be workshared, such as a family.</summary>
        public bool IsWorkshareable { get; set; } = true;
        public bool IsModelInCloud { get; set; }
        public Guid WorksharingProjectGUID { get; set; }
        public Guid WorksharingCentralGUID { get; set; }
        public List<string> Worksets { get; } = new List<string>();
        public List<string> CommittedTransactions { get; } = new List<string>();
        public List<string> SynchronizeComments { get; } = new List<string>();
        internal int ElementCount => _elements.Count;

        public bool CanEnableWorksharing()
        {
            return IsWorkshareable && !IsWorkshared;
        }

        public void EnableWorksharing(string worksetNameGridLevel, string worksetName)
        {
            if (!CanEnableWorksharing())
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document cannot enable worksharing.");
            }
            IsWorkshared = true;
            Worksets.Add(worksetNameGridLevel);
            Worksets.Add(worksetName);
        }

        public Guid SaveAsCloudSharedModel(Guid projectId, string modelName)
        {
            return SaveInCloud(projectId, Guid.Empty, modelName);
        }

        /// <summary>Saves this document's cloud model, or a new one when it is not yet in that project.</summary>
        public Guid SaveCloudSharedModel(Guid projectId, string modelName)
        {
            return SaveInCloud(projectId, WorksharingProjectGUID == projectId ? WorksharingCentralGUID : Guid.Empty, modelName);
        }

        public Guid SaveLocalSharedModel(Guid projectId, Guid modelGuid, string modelName)
        {
            return SaveInCloud(projectId, modelGuid, modelName);
        }

        /// <summary>Makes this document a cloud model of its worksharing project.</summary>
        public Guid WorkshareCloudModel(string modelName)
        {
            return SaveInCloud(WorksharingProjectGUID, Guid.Empty, modelName);
        }

        private Guid SaveInCloud(Guid projectId, Guid modelGuid, string modelName)
        {
            var model = CloudStore.SaveModel(projectId, modelGuid, modelName);
            if (model == null)
            {
                return Guid.Empty;
            }
            IsModelInCloud = true;
            IsWorkshared = true;
            WorksharingProjectGUID = projectId;
            WorksharingCentralGUID = model.Guid;
            return model.Guid;
        }

        /// <summary>Gives the central model in the cloud a new version.</summary>
        public void SynchronizeWithCentral(TransactWithCentralOptions transactOptions, SynchronizeWithCentralOptions syncOptions)
        {
            var model = CloudStore.FindModel(WorksharingProjectGUID, WorksharingCentralGUID);
            if (model == null)
            {
                throw new CentralModelException("The central model of this document is not found.");
            }
            model.Version++;
            model.EpisodeGuid = Guid.NewGuid();
            SynchronizeComments.Add(syncOptions.Comment);
        }

        public Element GetElement(ElementId id)
        {
            return _elements.TryGetValue(id, out var element) ? element : null;
        }

        internal ElementId AddElement(Element element)
        {
            var id = new ElementId(_elements.Count + 1);
            _elements.Add(id, element);
            return id;
        }

        internal IEnumerable<Element> Elements => _elements.Values;
    }

    public class TransactWithCentralOptions { }

    public class SynchronizeWithCentralOptions
    {
        public string Comment { get; set; }
    }

    public class Transaction : IDisposable
    {
        private readonly Document _document;
        private readonly string _name;
        private bool _started;

        public Transaction(Document document, string name)
        {
            _document = document;
            _name = name;
        }

        /// <summary>
        /// Start and Commit return nothing here, unlike the host, where both return a
        /// TransactionStatus. Commit only appends the transaction's name to CommittedTransactions.
        /// </summary>
        public void Start()
        {
            _started = true;
        }

        public void Commit()
        {
            if (!_started)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transaction was not started.");
            }
            _document.CommittedTransactions.Add(_name);
            _started = false;
        }

        /// <summary>
        /// Dispose only drops the started flag and undoes nothing, unlike the host, which rolls
        /// back a transaction that was started but not committed.
        /// </summary>
        public void Dispose()
        {
            _started = false;
        }
    }

    public sealed class ElementId : IEquatable<ElementId>
    {
        public ElementId(int value) { IntegerValue = value; }
        public int IntegerValue { get; }
        public bool Equals(ElementId other) { return other != null && other.IntegerValue == IntegerValue; }
        public override bool Equals(object obj) { return Equals(obj as ElementId); }
        public override int GetHashCode() { return IntegerValue; }
    }

    public class Element
    {
        public Element(Document document)
        {
            Document = document;
            Id = document.AddElement(this);
        }

        public Document Document { get; }
        public ElementId Id { get; }
    }

    public class FilteredElementCollector
    {
        private readonly Document _document;

        public FilteredElementCollector(Document document)
        {
            _document = document;
        }

        public int GetElementCount()
        {
            return _document.ElementCount;
        }
    }

    /// <summary>A linked model's type: the resource it was loaded from, loaded until unloaded.</summary>
    public class RevitLinkType : Element
    {
        private readonly ExternalResourceReference _reference;

        public RevitLinkType(Document document, ExternalResourceReference reference) : base(document)
        {
            _reference = reference;
            Loaded = true;
        }

        public bool Loaded { get; private set; }

        /// <summary>The ids of the document's link types.</summary>
        public static IList<ElementId> GetLinks(Document document, bool externalFileLinksOnly, bool includeNestedLinks)
        {
            return document.Elements.OfType<RevitLinkType>().Select(l => l.Id).ToList();
        }

        public static bool IsLoaded(Document document, ElementId id)
        {
            return (document.GetElement(id) as RevitLinkType)?.Loaded == true;
        }

        public ExternalResourceReference GetExternalResourceReference(ExternalResourceType resourceType)
        {
            return resourceType == ExternalResourceTypes.BuiltInExternalResourceTypes.RevitLink ? _reference : null;
        }

        /// <summary>
        /// The callback argument is ignored and the link is just marked unloaded, whereas the
        /// host's Unload uses the callback to decide what happens to changed shared coordinates.
        /// </summary>
        public void Unload(object saveCoordinatesCallback)
        {
            Loaded = false;
        }
    }
}
