using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Collaborate.Interface;
using Autodesk.Revit.Exceptions;
using Exception = System.Exception;
using DB = Autodesk.Revit.DB;

namespace A360ExternalResources
{
  /// <summary>
  /// This class implements the external resource server for A360 cloud-based Revit links.
  /// </summary>
  class A360ResourceServerLinkedModelHelper : IA360ResourceServerHelper
  {
    private const string LinkProjectIdKey   = "LinkedModelProjectId";
    private const string LinkedModelIdKey   = "LinkedModelModelId";
    private const string FolderForLinkedModels  = "LinkedModels";

    /// <summary>
    /// A reference to an object supervising this helper instance.
    /// </summary>
    private A360ResourceServer _server = null;
    /// <summary>
    /// Gets the Revit document currently "in progress" to work with.
    /// </summary>
    private Document CurrentDocument
    {
      get
      {
        if (_server == null)
        {
          return null;
        }
        return _server.CurrentDocument;
      }
    }

    private Autodesk.Revit.ApplicationServices.Application _revitApplication = null;

    public A360ResourceServerLinkedModelHelper(A360ResourceServer server, Autodesk.Revit.ApplicationServices.Application revitApplication)
    {
      _server = server;
      _revitApplication = revitApplication;
    }


    public void LoadResource(Guid loadRequestId, ExternalResourceType resourceType,
                             ExternalResourceReference desiredResource, 
                             ExternalResourceLoadContext loadContext,
                             ExternalResourceLoadContent loadResults)
    {
      try
      {
        LinkLoadContent linkLoadContent = loadResults as LinkLoadContent;
        // Anything other than link content fails without throwing, unlike the failures below,
        // which are rethrown.
        if (linkLoadContent == null)
        {
          loadResults.LoadStatus = ExternalResourceLoadStatus.LoadFailure;
          return;
        }

        LoadOperationType loadType = loadContext.LoadOperationType;

        IDictionary<string, string> info = desiredResource.GetReferenceInformation();
        var linkedModelProjectId = A360ResourceServerUtil.ExtractGuid(info, LinkProjectIdKey);
        var linkedModelModelId = A360ResourceServerUtil.ExtractGuid(info, LinkedModelIdKey);

        // Revit document in progress may have been just freshly linked or to a project different than this link.
        Guid hostProjectId, hostModelId;
        // Applies only when a host document is set; the names are fetched solely for the error
        // message.
        if (GetProjectAndModelGuidFromCurrentDocument(out hostProjectId, out hostModelId))
        {
          if (linkedModelProjectId != hostProjectId)
          {
            string hostProjectName, hostModelName, linkedModelProjectName, linkedModelModelName;
            SynchronousManagementClientAccess.GetProjectAndModelName(hostProjectId, hostModelId, out hostProjectName, out hostModelName);
            SynchronousManagementClientAccess.GetProjectAndModelName(linkedModelProjectId, linkedModelModelId, out linkedModelProjectName, out linkedModelModelName);

            throw new InvalidLinkBetweenDifferentA360Projects(hostProjectName, hostModelName, linkedModelModelName);
          }
        }

        // The cache path is fixed per project and model pair, so every load of the same link
        // reuses one local file.
        LocalCloudCache.prepareForLinkedModelAddition(linkedModelProjectId, linkedModelModelId);
        string localCopy = LocalCloudCache.getLinkedModel(linkedModelProjectId, linkedModelModelId);

        FilePath savedPath = new FilePath(localCopy);

        var done = InsureLocalCopyIsUpToDate(loadType, localCopy, linkedModelProjectId, linkedModelModelId);

        // The path is set even when the refresh failed, pointing Revit at whatever local copy
        // exists.
        linkLoadContent.SetLinkDataPath(savedPath);
        loadResults.LoadStatus = done ? ExternalResourceLoadStatus.Succeeded : ExternalResourceLoadStatus.LoadFailure;
      }
      catch (Exception ex)
      {
        loadResults.LoadStatus = ExternalResourceLoadStatus.LoadFailure;
        CollaborateUtils.JournalCollaborationException(_revitApplication, "A360ResourceServerLinkedModelHelper.LoadResource", "Exception encountered. ", ex);
        // Rethrowing with "throw ex" resets the stack trace; the journal entry above keeps the
        // full one.
        throw ex; // That the AC expects.
      }
    }


    public void SetupBrowserData(ExternalResourceBrowserData browseData)
    {
      try
      {
        SetupBrowserDataImpl(browseData);
      }
      catch (Exception ex)
      {
        CollaborateUtils.JournalCollaborationException(_revitApplication, "A360ResourceServerLinkedModelHelper.SetupBrowserData", "Exception encountered. ", ex);
        throw ex; // That the AC expects.
      }

    }

    /// <summary>
    /// Gets project and model ids of the Revit document currently in progress (if any).
    /// </summary>
    /// <param name="projectId"></param>
    /// <param name="modelId"></param>
    /// <returns></returns>
    private bool GetProjectAndModelGuidFromCurrentDocument(out Guid projectId, out Guid modelId)
    {
      projectId = Guid.Empty;
      modelId = Guid.Empty;

      if (CurrentDocument != null)
      {
        // The project and central Guids identify the host on the cloud; these are what the link
        // ids are compared against.
        projectId = CurrentDocument.WorksharingProjectGUID;
        modelId = CurrentDocument.WorksharingCentralGUID;
        return true;
      }

      return false;
    }

    public void SetupBrowserDataImpl(ExternalResourceBrowserData browseData)
    {
      string path = browseData.FolderPath;

      ExternalResourceMatchOptions options = browseData.GetMatchOptions();
      if (!SupportsExternalResourceType(options.ResourceType))
      {
        return;
      }

      // Get information about the Revit document in progress, to exclude it form listing it as candidate for linking to itself.
      Guid hostProjectId, hostModelId;
      // The return value is ignored; without a document both ids stay Guid.Empty, which matches no
      // project at root, so nothing is listed.
      GetProjectAndModelGuidFromCurrentDocument(out hostProjectId, out hostModelId);

      IEnumerable<IProject> projects = SynchronousManagementClientAccess.GetProjects();

      // At the root level?  Add all of the project names as folder options.
      if (path == "/")
      {
        // Only use the project where the RVT link is located.
        IEnumerable<string> projectNames = projects.Where(p => p.Id == hostProjectId).Select(p => p.Name);

        foreach (string projectName in projectNames)
        {
          browseData.AddSubFolder(projectName);
        }
      }
      else // Otherwise pick assets assuming this is a sub-directory.
      {
        // Project names are matched exactly, so two projects sharing a name are both listed.
        string projectName = A360ResourceServerUtil.GetProjectNameFromPath(path);

        IEnumerable<IProject> matchingProjects = projects.Where(proj => proj.Name == projectName);

        foreach (IProject project in matchingProjects)
        {
          IEnumerable<IModel> modelsIt = SynchronousManagementClientAccess.GetModels(project.Id);
          // Excluding the host model keeps a document from being offered as a link to itself.
          IEnumerable<IModel> models = modelsIt.Where(m => m.Id != hostModelId);     // Exclude the host model to avoid self-linking.
          foreach (IModel model in models)
          {
            AddResourceToBrowseData(project, model, browseData);
          }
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
      return resourceType == DB.ExternalResourceTypes.BuiltInExternalResourceTypes.RevitLink;
    }


    public string GetInSessionPath(ExternalResourceReference err, string savedPath)
    {
      IDictionary<string, string> referenceInformation = err.GetReferenceInformation();
      Guid projectId      = A360ResourceServerUtil.ExtractGuid(referenceInformation, LinkProjectIdKey);
      Guid linkedModelId  = A360ResourceServerUtil.ExtractGuid(referenceInformation, LinkedModelIdKey);

      string inSessionPath = CreateInSessionPath(projectId, linkedModelId);

      return inSessionPath;
    }


    public bool IsResourceWellFormed(ExternalResourceReference extRef)
    {
      IDictionary<string, string> info = extRef.GetReferenceInformation();

      if (!info.ContainsKey(LinkProjectIdKey) ||
          !info.ContainsKey(LinkedModelIdKey))
      {
        return false;
      }

      Guid projectId;
      if (!Guid.TryParse(info[LinkProjectIdKey], out projectId))
      {
        return false;
      }

      Guid linkedModelId;
      if (!Guid.TryParse(info[LinkedModelIdKey], out linkedModelId))
      {
        return false;
      }

      return true;
    }

    #region Helpers    
    private bool NeedToUpdateLocalCopy(LoadOperationType loadType, string localCopy, ModelPath centralModel)
    {
      // A missing local copy must always be fetched, whatever the load type.
      FileInfo info = new FileInfo(localCopy);
      if (!info.Exists)
      {
        return true;
      }
      
      if (!centralModel.CloudPath)
      {
        return false;
      }

      // During automatic loads with a host document an existing copy is used as is, avoiding a
      // server check on every open.
      if ((LoadOperationType.Automatic == loadType)    // Automatic loads keep the existing local copy.
          && (null != CurrentDocument))
      {
        return false;
      }

      BasicFileInfo basicInfo = null;
      try
      {
        basicInfo = BasicFileInfo.Extract(localCopy);
      }
      catch (Exception)  // the file may be broken for any number of reasons. Ask bim 360 for a new copy.
      {
        return true;
      }

      // These three values from the local file's header are what the server compares against the
      // current central model.
      int localCentralVersion = basicInfo.LatestCentralVersion;
      Guid localCentralEpisodeId = basicInfo.LatestCentralEpisodeGUID;
      Guid localCentralModelId = basicInfo.ModelIdentity;

      bool stale = false;
      try
      {
        stale = !WorksharingUtils.IsUpToDate(centralModel.GetProjectGUID(), centralModel.GetModelGUID(), localCentralVersion,
            localCentralEpisodeId, localCentralModelId);        // checks the server
      }
      catch (CentralModelIncompatibleRollbackException ex)
      {
        // local copy is ahead of the central file - this could be due to the central file was rolled back
        CollaborateUtils.JournalCollaborationStatus(_revitApplication, "IsUpToDate in NeedToUpdateLocalCopy", ex.ToString());
        // A local copy ahead of the central model (after a rollback) is treated as stale and
        // refetched.
        stale = true;
      }
      catch (CentralModelException ex)
      {
        CollaborateUtils.JournalCollaborationStatus(_revitApplication, "IsUpToDate in NeedToUpdateLocalCopy", ex.ToString());
        // Other central model errors abort the load and reach LoadResource, which marks failure
        // and rethrows.
        throw; // Let the exception flows towards the AC.
      }

      return stale;
    }


    /// <summary>
    /// Always returns true; any lookup failure surfaces as an exception, not as false.
    /// </summary>
    private bool GetProjectAndModelNames(Guid projectId, Guid modelId, out string projectName, out string modelName)
    {
      projectName = modelName = "";

      SynchronousManagementClientAccess.GetProjectAndModelName(projectId, modelId, out projectName, out modelName);

      return true;
    }


    private bool InsureLocalCopyIsUpToDate(LoadOperationType loadType, string localCopy, Guid linkedModelProjectId, Guid linkedModelModelId)
    {
      CloudPath centralModelLocation = null;
      string centralModelNameForDiagnosis = "";
      {
        string projectName, modelName;
        if (GetProjectAndModelNames(linkedModelProjectId, linkedModelModelId, out projectName, out modelName))
        {
          // The cloud path is built from the fresh names, so a renamed project or model is still
          // resolved by id.
          centralModelLocation = new CloudPath(linkedModelProjectId, projectName, linkedModelModelId, modelName);
          centralModelNameForDiagnosis = ModelPathUtils.ConvertModelPathToUserVisiblePath(centralModelLocation);

          if (!NeedToUpdateLocalCopy(loadType, localCopy, centralModelLocation))
          {
            CollaborateUtils.JournalCollaborationStatus(_revitApplication, "InsureLocalCopyIsUpToDate", "RVT link \"" + centralModelNameForDiagnosis + "\" is already up-to-date with its central model.");
            return true;
          }
        }
        else
        {
          CollaborateUtils.JournalCollaborationStatus(_revitApplication, "InsureLocalCopyIsUpToDate", "GetProjectAndModelNames failed to get the project and model names.");
          return false;
        }
      }

      FilePath targetTransientLocation = new FilePath(localCopy);

      // Recreates the local copy from the central model, overwriting the existing file.
      bool succeeded = RelatedFileUtils.CreateRelatedFile(centralModelLocation, targetTransientLocation, true);

      if (succeeded)
      {
        CollaborateUtils.JournalCollaborationStatus(_revitApplication, "InsureLocalCopyIsUpToDate", "RVT link \"" + centralModelNameForDiagnosis + "\" has been successfully recreated from its central model.");
      }
      else
      {
        CollaborateUtils.JournalCollaborationStatus(_revitApplication, "InsureLocalCopyIsUpToDate", "failure while trying to recreate RVT link \"" + centralModelNameForDiagnosis + "\" from its central model.");
      }

      return succeeded;
    }
    #endregion

    #region IExternalResourceHelper Members

    private void AddResourceToBrowseData(IProject project, IModel model, ExternalResourceBrowserData browseData)
    {
      Guid projectId = project.Id;
      Guid modelId = model.Id;
      IDictionary<string, string> info = CreateReferenceInformation(projectId, modelId);

      browseData.AddResource(model.Name, info);
    }
    #endregion

    public static IDictionary<string, string> CreateReferenceInformation(Guid projectId, Guid modelId)
    {
      // Create the solution-specific serialized election context.

      Dictionary<string, string> jsonDictionary = new Dictionary<string, string>();
      jsonDictionary[LinkProjectIdKey] = projectId.ToString();
      jsonDictionary[LinkedModelIdKey] = modelId.ToString();

      return jsonDictionary;
    }

    private string CreateInSessionPath(Guid projectId, Guid modelId)
    {
      // Names come from the server on every call, so this path costs a cloud round trip.
      string projectName, modelName = "";
      if (GetProjectAndModelNames(projectId, modelId, out projectName, out modelName))
      {
        return CreateInSessionPath(projectName, modelName);
      }
      else
      {
        return "";
      }
    }

    /// <summary>
    /// Create a string representing the link path as displayed in the link management dialog of Revit.
    /// NOTE: this string is not used to persist link information in the cloud, so its format is 
    /// free to evolve without breaking backward/forward compatibility.
    /// </summary>
    /// <param name="projectName"></param>
    /// <param name="resourceName"></param>
    /// <returns></returns>
    private string CreateInSessionPath(string projectName, string resourceName)
    {
      // Prepend something to show that this is A360, and then the project/resource names, to show the user what was broken.
      string path = "A360://";
      path += projectName;
      path += "/";
      path += resourceName;

      return path;
    }


    /// <summary>
    /// Unloads all A360 RVT links in a given Revit document.
    /// </summary>
    /// <param name="doc"></param>
    internal static void UnloadCloudBasedLinks(Document doc)
    {
      // Only external file links are listed, so cloud links are among them; links that are not
      // loaded are skipped.
      IList<ElementId> links = RevitLinkType.GetLinks(doc, true, false);
      foreach (ElementId id in links)
      {
        if (RevitLinkType.IsLoaded(doc, id))
        {
          RevitLinkType linkType = doc.GetElement(id) as RevitLinkType;
          if (linkType != null)
          {
            ExternalResourceReference reference = linkType.GetExternalResourceReference(ExternalResourceTypes.BuiltInExternalResourceTypes.RevitLink);
            // Links belonging to other servers are left loaded.
            if (reference.ServerId == A360ResourceServer.ServerId)
            {
              linkType.Unload(null);
            }
          }
        }
      }
    }
  }

  /// <summary>
  /// Thrown when a link points to a model in a different A360 project than its host. The host and
  /// linked model names are carried for the message.
  /// </summary>
  internal class InvalidLinkBetweenDifferentA360Projects : Exception
  {
    private string _hostModel;
    private string _hostProject;
    private string _linkedModel;

    internal InvalidLinkBetweenDifferentA360Projects(string hostProject, string hostModel, string linkedModel)
    {
      _hostModel = hostModel;
      _hostProject = hostProject;
      _linkedModel = linkedModel;
    }

    public string HostModel
    {
      get { return _hostModel; }
    }

    public string HostProject
    {
      get { return _hostProject; }
    }

    public string LinkedModel
    {
      get { return _linkedModel; }
    }
  };
}
