/*
 * HoLLR, C4R - business entities
 */

namespace Autodesk.Revit.DB.Collaborate.Entities
{
    /// <summary>
    /// HoLLR - interface for a couldresource
    /// </summary>
    public interface ICloudResource
    {
        /// <summary>
        /// The parent resource
        /// </summary>
        ICloudResource Parent { get; }

        /// <summary>
        /// Get the resource Id
        /// </summary>
        /// <returns>The resource Id</returns>
        string GetId();

        /// <summary>
        /// Get the resource name
        /// </summary>
        /// <returns>The resource name</returns>
        string GetName();
    }

    /// <summary>
    /// HoLLR - cloudresource types
    /// </summary>
    public enum CloudResourceType
    {
        /// <summary>
        /// Unknown type of resource
        /// </summary>
        Unknown = -1,

        /// <summary>
        /// The root resource type
        /// </summary>
        Root = 0,

        /// <summary>
        /// A Project resource
        /// </summary>
        Project = 1,

        /// <summary>
        /// A folder resource
        /// </summary>
        Folder = 2,

        /// <summary>
        /// A model resource
        /// </summary>
        Model = 3
    }

    /// <summary>
    /// HoLLR - cloud resource - abstract class
    /// </summary>
    public abstract class CloudResource : ICloudResource
    {
        /// <summary>
        /// Over ride to get the Id
        /// </summary>
        public abstract string GetId();

        /// <summary>
        /// Override to get the name
        /// </summary>
        public abstract string GetName();

        /// <summary>
        /// The cosntructor
        /// </summary>
        /// <param name="parent">The parent resource</param>
        public CloudResource(CloudResource parent)
        {
            // The parent is fixed at construction and never changes, so the chain walked by GetHub
            // and GetProject is set once.
            Parent = parent;
        }

        /// <summary>
        /// The parent
        /// </summary>
        public ICloudResource Parent { get; }

        /// <summary>
        /// Get the hub
        /// </summary>
        /// <returns>The hub resource</returns>
        public virtual  Autodesk.C4R.Client.Forge.Model.Generic.Hub GetHub() { return null;}

        /// <summary>
        /// Get the project
        /// </summary>
        /// <returns>The project resource</returns>
        public virtual Autodesk.C4R.Client.Forge.Model.Generic.Project GetProject() { return null; }

    }

    /// <summary>
    /// HoLLR - cloud resource that can look up its hub through its parent
    /// </summary>
    public abstract class HubBasedResource : CloudResource
    {

        public HubBasedResource(CloudResource parent) : base(parent)
        {
        }

        /// <summary>
        /// Get the hub resource
        /// </summary>
        /// <returns>The hub resource</returns>
        public override Autodesk.C4R.Client.Forge.Model.Generic.Hub GetHub()
        {
            // The hub is resolved by walking up the parent chain until a resource answers it
            // directly; a null parent ends the walk with null, so a resource not rooted under a
            // HubResource has no hub. The cast assumes every parent is a CloudResource, which the
            // constructor guarantees.
            return ((CloudResource) Parent)?.GetHub();
        }
    }
    

    /// <summary>
    /// HoLLR - base class for all project based resources
    /// </summary>
    public abstract class ProjectBasedResource : HubBasedResource
    {

        public ProjectBasedResource(CloudResource parent) : base(parent)
        { }

        /// <summary>
        /// Get the project resource
        /// </summary>
        /// <returns>The project resource</returns>
        public override Autodesk.C4R.Client.Forge.Model.Generic.Project GetProject()
        {
            // The project is found by walking up the parents the same way until a ProjectResource
            // answers it. Folders and models therefore depend on a ProjectResource somewhere above
            // them, or they report null.
            return ((CloudResource)Parent)?.GetProject();
        }
    }

    /// <summary>
    /// HoLLR - folder based resource base class
    /// </summary>
    public abstract class FolderContentResource : ProjectBasedResource
    {
        /// <summary>
        /// Adds no behaviour; it marks the resources that sit inside a folder hierarchy under a
        /// project.
        /// </summary>
        public FolderContentResource(CloudResource parent) : base(parent)
        { }
    }

    /// <summary>
    /// HoLLR - Cloud resource hub resource
    /// </summary>
    public sealed class HubResource : HubBasedResource
    {
        private readonly Autodesk.C4R.Client.Forge.Model.Generic.Hub _hub;

        /// <summary>
        /// The constructor
        /// </summary>
        /// <param name="hub">The hub</param>
        public HubResource(Autodesk.C4R.Client.Forge.Model.Generic.Hub hub) : base(null)
        {
            _hub = hub;
        }

        /// <summary>
        /// Get the hub
        /// </summary>
        /// <returns>The hub</returns>
        public override Autodesk.C4R.Client.Forge.Model.Generic.Hub GetHub()
        {
            // Overrides the upward walk so lookups from below stop here.
            return _hub;
        }

        public override string GetId()
        {
            // Throws if the hub passed to the constructor was null; the same holds for the Id and
            // Name reads in the other resources.
            return _hub.Id;
        }

        /// <summary>
        /// Get the name
        /// </summary>
        /// <returns>The hub name</returns>
        public override string GetName()
        {
            return _hub.Name;
        }
    }

    /// <summary>
    /// HoLLR - Cloud resource project resource
    /// </summary>
    public sealed class ProjectResource : ProjectBasedResource
    {
        private readonly Autodesk.C4R.Client.Forge.Model.Generic.Project _project;

        /// <summary>
        /// The constructor
        /// </summary>
        /// <param name="parent">The parent resource</param>
        /// <param name="project">The project</param>
        public ProjectResource(CloudResource parent, Autodesk.C4R.Client.Forge.Model.Generic.Project project) : base(parent)
        {
            _project = project;
        }

        /// <summary>
        /// Get the project
        /// </summary>
        /// <returns>The project</returns>
        public override Autodesk.C4R.Client.Forge.Model.Generic.Project GetProject()
        {
            // Overrides the upward walk so folders and models below this project stop here.
            return _project;
        }

        public override string GetId()
        {
            return _project.Id;
        }

        /// <summary>
        /// Get the name
        /// </summary>
        /// <returns>The project name</returns>
        public override string GetName()
        {
            return _project.Name;
        }
    }

    /// <summary>
    /// HoLLR - Cloud resource folder resource
    /// </summary>
    public sealed class FolderResource : FolderContentResource
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="parent">The parent resource</param>
        /// <param name="folder">The folder</param>
        public FolderResource(CloudResource parent, Autodesk.C4R.Client.Forge.Model.Generic.Folder folder) : base(parent)
        {
            Folder = folder;
        }

        #region Public Properties
        /// <summary>
        /// Returns the folder
        /// </summary>
        public Autodesk.C4R.Client.Forge.Model.Generic.Folder Folder { get; }
        #endregion

        #region Public methods
        public override string GetId()
        {
            return Folder.Id;
        }

        /// <summary>
        /// Get the name
        /// </summary>
        /// <returns>The folder name</returns>
        public override string GetName()
        {
            return Folder.Name;
        }
        #endregion
    }

    /// <summary>
    /// HoLLR - Cloud resource model resource
    /// </summary>
    public sealed class ModelResource : FolderContentResource
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="parent">The parent resource</param>
        /// <param name="model">The model</param>
        public ModelResource(CloudResource parent, Autodesk.C4R.Client.Forge.Model.Generic.C4RModelItem model) : base(parent)
        {
            Model = model;
        }

        #region Public Properties
        /// <summary>
        /// Returns the model
        /// </summary>
        public Autodesk.C4R.Client.Forge.Model.Generic.C4RModelItem Model { get; }
        #endregion

        #region Public methods

        public override string GetId()
        {
            return Model.Id;
        }

        /// <summary>
        /// Get the name
        /// </summary>
        /// <returns>The model name</returns>
        public override string GetName()
        {
            // The display name prefers the tip version's name and falls back to the item's display
            // name when there is no tip version or its name is null; either way the file extension
            // is appended, so the name can differ from the stored item name.
            return CollaborateUtils.AppendFileExtensionToModelName(Model.TipVersion?.Name ?? Model.DisplayName);
        }
        #endregion
    }
}
