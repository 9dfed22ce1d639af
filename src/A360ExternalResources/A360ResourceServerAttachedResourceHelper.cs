using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Collaborate.Interface;
using DB = Autodesk.Revit.DB;

namespace A360ExternalResources
{
  class A360ResourceServerAttachedResourceHelper : IA360ResourceServerHelper
  {
    /// <summary>
    /// These are the dictionary keys of the reference information. IsResourceWellFormed needs both
    /// keys, so renaming either one makes references written under the old names unrecognised.
    /// </summary>
    internal const string ProjectIdKey   = "ProjectId";
    internal const string ResourceIdKey  = "ResourceId";

    internal const string KeynoteDataMediaType  = "text/plain";

    private Autodesk.Revit.ApplicationServices.Application _revitApplication = null;

    public A360ResourceServerAttachedResourceHelper(Application revitApplication)
    {
      _revitApplication = revitApplication;
    }


    public void LoadResource(Guid loadRequestId, ExternalResourceType resourceType, ExternalResourceReference desiredResource, ExternalResourceLoadContext loadContext, ExternalResourceLoadContent loadResults)
    {
      // No longer supported, silently does nothing.
    }

    /// <summary>
    /// Subfolders are added only at the root path "/", one per project name. Any deeper path, or a
    /// resource type other than keynote tables, adds nothing to the browser data.
    /// </summary>
    public void SetupBrowserData(ExternalResourceBrowserData browseData)
    {
      string path = browseData.FolderPath;

      ExternalResourceMatchOptions options = browseData.GetMatchOptions();
      if (!SupportsExternalResourceType(options.ResourceType))
      {
        return;
      }

      // Cloud errors should not prevent the user from looking at the bim 360 tree. Capture any of these
      // errors and move on with an empty enumerable of projects.
      IEnumerable<IProject> projects;
      try
      {
        projects = SynchronousManagementClientAccess.GetProjects();
      }
      catch (Exception)
      {
        // An empty list means that, at the root, the browser just shows no folders.
        projects = new List<IProject>();
      }

      // At the root level?
      if (path == "/")
      {
        IEnumerable<string> projectNames = projects.Select(p => p.Name);

        foreach (string projectName in projectNames)
        {
          browseData.AddSubFolder(projectName);
        }
      }
    }

    /// <summary>
    /// We can support any resource type as long as it's all stored in the A360 cloud.
    /// </summary>
    /// <param name="resourceType"></param>
    /// <returns></returns>
    public bool SupportsExternalResourceType(ExternalResourceType resourceType)
    {
      return resourceType == DB.ExternalResourceTypes.BuiltInExternalResourceTypes.KeynoteTable;
    }


    public string GetInSessionPath(ExternalResourceReference err, string savedPath)
    {
      IDictionary<string, string> info = err.GetReferenceInformation();
      Guid projectId  = A360ResourceServerUtil.ExtractGuid(info, A360ResourceServerAttachedResourceHelper.ProjectIdKey);
      Guid resourceId = A360ResourceServerUtil.ExtractGuid(info, A360ResourceServerAttachedResourceHelper.ResourceIdKey);

      string inSessionPath = CreateInSessionPath(projectId, resourceId);

      return inSessionPath;
    }


    /// <summary>
    /// Extra keys are allowed. Both values must parse as Guids. For example, ProjectId "abc" fails,
    /// while the output of Guid.ToString passes.
    /// </summary>
    public bool IsResourceWellFormed(ExternalResourceReference extRef)
    {
      IDictionary<string, string> info = extRef.GetReferenceInformation();

      if (!info.ContainsKey(A360ResourceServerAttachedResourceHelper.ProjectIdKey) ||
          !info.ContainsKey(A360ResourceServerAttachedResourceHelper.ResourceIdKey))
      {
        return false;
      }

      Guid projectId;
      if (!Guid.TryParse(info[A360ResourceServerAttachedResourceHelper.ProjectIdKey], out projectId))
      {
        return false;
      }

      Guid resourceId;
      if (!Guid.TryParse(info[A360ResourceServerAttachedResourceHelper.ResourceIdKey], out resourceId))
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// This implementation doesn't have any asynchronous processes to wait for.
    /// </summary>
    /// <returns></returns>
    public System.Exception PopLastException()
    {
      return null;
    }


    private static string CreateInSessionPath(string projectName, string resourceName)
    {
      // Prepend something to show that this is A360, and then the project/resource names, to show the user what was broken.
      string path = "A360://";
      path += projectName;
      path += "/";
      path += resourceName;

      return path;
    }

    /// <summary>
    /// This form has only the project part. It is the form returned for paths that are built from
    /// ids.
    /// </summary>
    private string CreateInSessionPath(IProject project)
    {
      // <Can't happen>
      if (project == null)
      {
        throw new ArgumentNullException();
      }
      // </Can't happen>

      // Prepend something to show that this is A360
      string path = "A360://";
      string pathAndProject = path + project.Name;

      return pathAndProject;
    }
    
    /// <summary>
    /// Any exception during the lookup gives "", including the ArgumentNullException thrown for a
    /// null project.
    /// </summary>
    private string CreateInSessionPath(Guid projectId, Guid resourceId)
    {
      try
      {
        IProject project = SynchronousManagementClientAccess.GetProject(projectId);
        return CreateInSessionPath(project);
      }
      catch (Exception)
      {
        return "";
      }
    }

    /// <summary>
    /// The cache is prepared for the resource before its path is asked for, and the path it returns
    /// is passed back unchanged.
    /// </summary>
    public static string GetPathForLocalCache(Guid projectId, Guid resourceId, string extension)
    {
      LocalCloudCache.prepareForResourceAddition(projectId, resourceId, extension);
      return LocalCloudCache.getResource(projectId, resourceId, extension);
    }


    /// <summary>
    /// Keynote tables are the only type with a media type here. Every other type throws
    /// NotSupportedException.
    /// </summary>
    public static string GetMediaTypeForResource(ExternalResourceType resourceType)
    {
      if (resourceType == DB.ExternalResourceTypes.BuiltInExternalResourceTypes.KeynoteTable)
      {
        return KeynoteDataMediaType;
      }
      else
      {
        throw new NotSupportedException();
      }
    }


    /// <summary>
    /// Returns the last '/' segment of the path, as A360ResourceServerUtil.GetProjectNameFromPath does.
    /// </summary>
    public string GetProjectNameFromPath(string path)
    {
      return A360ResourceServerUtil.GetProjectNameFromPath(path);
    }

    /// <summary>
    /// Guid.ToString uses the hyphenated format that Guid.TryParse accepts, so references built
    /// here pass IsResourceWellFormed.
    /// </summary>
    public static IDictionary<string, string> CreateReferenceInformation(Guid projectId, Guid resourceId)
    {
      // Create the solution-specific serialized election context.

      Dictionary<string, string> jsonDictionary = new Dictionary<string, string>();
      jsonDictionary[ProjectIdKey]      = projectId.ToString();
      jsonDictionary[ResourceIdKey]     = resourceId.ToString();

      return jsonDictionary;
    }

    /// <summary>
    /// The server id ties the reference to A360ResourceServer. The version string is passed through
    /// without changes.
    /// </summary>
    public static ExternalResourceReference CreateExternalResourceReference(Guid projectId, string projectName, Guid resourceId, string resourceName, string version)
    {
      Guid serverId                   = A360ResourceServer.ServerId;
      IDictionary<string, string> ids = CreateReferenceInformation(projectId, resourceId);
      string inSessionPath            = CreateInSessionPath(projectName, resourceName);

      return new ExternalResourceReference(serverId, ids, version, inSessionPath);
    }


    /// <summary>
    /// The load content's version is set from the local file. The entries are then reset, filled
    /// from the file and built, in that order, and the load status follows the result of reading
    /// the file.
    /// </summary>
    private void LoadKeynoteTableData(string filePath, ExternalResourceLoadContent content)
    {
      KeyBasedTreeEntriesLoadContent keynoteTableLoadContent = (KeyBasedTreeEntriesLoadContent)content;
      if (keynoteTableLoadContent == null)
      {
        content.LoadStatus = ExternalResourceLoadStatus.LoadFailure;
        return;
      }

      FileInfo fileInfo = new FileInfo(filePath);
      if (fileInfo.Exists)
      {
        // The version is the file's last write time in UTC, as a string. A newer copy on disk
        // therefore gives a different version.
        string localCopyVersion = fileInfo.LastWriteTimeUtc.ToString();
        if (!keynoteTableLoadContent.Version.Equals(localCopyVersion))
        {
          keynoteTableLoadContent.Version = localCopyVersion;
        }
      }
      else if (keynoteTableLoadContent.Version.Equals(string.Empty))
      {
        // A missing file with no version yet gets "0", so the version is never left empty.
        keynoteTableLoadContent.Version = "0"; // Same as the number returned by LocalCloudCache.
      }

      // Reset runs before the load so that entries from an earlier load are not mixed with the new
      // ones. BuildEntries runs after the load, even when the load fails.
      keynoteTableLoadContent.Reset();

      bool success = KeynoteEntries.LoadKeynoteEntriesFromFile(filePath, keynoteTableLoadContent);
      keynoteTableLoadContent.BuildEntries();
      content.LoadStatus = success ? ExternalResourceLoadStatus.Succeeded : ExternalResourceLoadStatus.LoadFailure;
    }
  }
}
