// Stand-in for the CAD host's API (not rebuilt): model paths, local copies of cloud models (a
// related file records the central model's version, episode and identity from the cloud
// replacement's store), cloud project info, cloud hubs and projects, and the host's exceptions.
using System;
using System.IO;
using System.Linq;
using Autodesk.C4R.Client.Entities;
using Autodesk.Revit.Exceptions;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Local copies of cloud models are plain text files. CreateRelatedFile writes the central
    /// model's version, episode and identity from CloudStore as key=value lines, and
    /// BasicFileInfo.Extract reads them back. WorksharingUtils.IsUpToDate compares such facts with
    /// the stored model and throws when that model is missing or when the local version is ahead of
    /// it.
    /// </summary>
    public abstract class ModelPath
    {
        private readonly bool _cloud;

        protected ModelPath(bool cloud) { _cloud = cloud; }

        public bool CloudPath { get { return _cloud; } }
        public virtual Guid GetProjectGUID() { return Guid.Empty; }
        public virtual Guid GetModelGUID() { return Guid.Empty; }
        internal abstract string UserVisiblePath { get; }
    }

    public class FilePath : ModelPath
    {
        public FilePath(string path) : base(false) { Path = path; }
        public string Path { get; }
        internal override string UserVisiblePath => Path;
    }

    public class CloudPath : ModelPath
    {
        private readonly Guid _projectGuid;
        private readonly Guid _modelGuid;

        public CloudPath(Guid projectGuid, string projectName, Guid modelGuid, string modelName) : base(true)
        {
            _projectGuid = projectGuid;
            _modelGuid = modelGuid;
            ProjectName = projectName;
            ModelName = modelName;
        }

        public string ProjectName { get; }
        public string ModelName { get; }
        public override Guid GetProjectGUID() { return _projectGuid; }
        public override Guid GetModelGUID() { return _modelGuid; }
        internal override string UserVisiblePath => "cloud://" + ProjectName + "/" + ModelName;

        /// <summary>A cloud name is not blank and has none of the characters \ / : * ? " &lt; &gt; |.</summary>
        public static bool IsValidName(string name)
        {
            return !string.IsNullOrWhiteSpace(name) && name.IndexOfAny("\\/:*?\"<>|".ToCharArray()) < 0;
        }
    }

    public static class ModelPathUtils
    {
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) { return path.UserVisiblePath; }
    }

    public static class RelatedFileUtils
    {
        /// <summary>Writes a local copy of the central cloud model; false when it is unknown or deleted,
        /// or the target exists and may not be overwritten.</summary>
        public static bool CreateRelatedFile(ModelPath centralModel, ModelPath target, bool overwrite)
        {
            var model = CloudStore.FindModel(centralModel.GetProjectGUID(), centralModel.GetModelGUID());
            string path = ((FilePath)target).Path;
            if (model == null || model.DeletedTime != null || (File.Exists(path) && !overwrite))
            {
                return false;
            }
            File.WriteAllLines(path, new[] { "central-version=" + model.Version, "central-episode=" + model.EpisodeGuid, "model-identity=" + model.Guid });
            return true;
        }
    }

    public class BasicFileInfo
    {
        public int LatestCentralVersion { get; private set; }
        public Guid LatestCentralEpisodeGUID { get; private set; }
        public Guid ModelIdentity { get; private set; }

        /// <summary>Reads a local copy's central model facts; throws for a file that is not one.</summary>
        public static BasicFileInfo Extract(string path)
        {
            // Parses the key=value lines that CreateRelatedFile writes, splitting at the first
            // '=', instead of reading the header of a real model file as the host does.
            var values = File.ReadAllLines(path).Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
            if (!values.ContainsKey("central-version") || !values.ContainsKey("central-episode") || !values.ContainsKey("model-identity"))
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("'" + path + "' is not a model file.");
            }
            return new BasicFileInfo
            {
                LatestCentralVersion = int.Parse(values["central-version"]),
                LatestCentralEpisodeGUID = Guid.Parse(values["central-episode"]),
                ModelIdentity = Guid.Parse(values["model-identity"])
            };
        }
    }

    public static class WorksharingUtils
    {
        /// <summary>Whether a local copy with these facts matches the central cloud model.</summary>
        public static bool IsUpToDate(Guid projectGuid, Guid modelGuid, int localCentralVersion, Guid localEpisodeGuid, Guid localModelIdentity)
        {
            var model = CloudStore.FindModel(projectGuid, modelGuid);
            if (model == null)
            {
                throw new CentralModelException("The central model '" + modelGuid + "' is not found.");
            }
            if (localCentralVersion > model.Version)
            {
                throw new CentralModelIncompatibleRollbackException("The local copy is ahead of the central model '" + modelGuid + "'.");
            }
            return localCentralVersion == model.Version && localEpisodeGuid == model.EpisodeGuid && localModelIdentity == model.Guid;
        }
    }
}

namespace Autodesk.Revit
{
    public class CloudProjectInfo
    {
        public string HubId { get; set; }
        public string Region { get; set; }
        public string ProjectId { get; set; }
        public string ProjectName { get; set; }
        public Guid ProjectGuid { get; set; }
        public int ProjectVersion { get; set; }
    }
}

namespace Autodesk.Revit.DB.ForgeDM
{
    public class CloudHub
    {
        public CloudHub(string id, string name, string region) { Id = id; Name = name; Region = region; }
        public string Id { get; }
        public string Name { get; }
        public string Region { get; }
    }

    public class CloudProject
    {
        public CloudProject(string id, string name, Guid guid) { Id = id; Name = name; Guid = guid; }
        public string Id { get; }
        public string Name { get; }
        public Guid Guid { get; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.Exception
    {
        public ApplicationException(string message) : base(message) { }
    }

    public class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException(string message) : base(message) { }
    }

    public class CentralModelException : ApplicationException
    {
        public CentralModelException(string message) : base(message) { }
    }

    public class CentralModelIncompatibleRollbackException : CentralModelException
    {
        public CentralModelIncompatibleRollbackException(string message) : base(message) { }
    }
}
