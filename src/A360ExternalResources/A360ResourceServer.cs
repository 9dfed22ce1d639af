using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Collaborate.Interface;
using Autodesk.Revit.DB.ExternalService;
using Exception = System.Exception;
using Application = Autodesk.Revit.ApplicationServices.Application;
using DB = Autodesk.Revit.DB;

namespace A360ExternalResources
{
  /// <summary>
  /// External resource server that routes each request to a per-resource-type helper; linked models
  /// are always handled, keynote tables only when the debug switch enables them at construction.
  /// </summary>
  public class A360ResourceServer : IExternalResourceServer
  {
    /// <summary>
    /// Identifier for this resource server.
    ///
    /// IMPORTANT: this must match the A360 server identifier on the client for interoperability to take place.
    /// </summary>
    internal static Guid ServerId = new Guid("d2c3617d-7a16-45bc-b395-44897852f485");

    /// <summary>
    /// IMPORTANT: this name must match the name used by the client to identify A360 projects.
    /// </summary>
    internal const string ServerName = "A360";

    /// <summary>
    /// IMPORTANT: this id must match the vendor id used by the client to specify A360 as the vendor.
    /// </summary>
    internal const string VendorId = "ADSK";

    /// <summary>
    /// Maps each resource type in the maintained collection of external resource server helpers to the helper handling it.
    /// </summary>
    private Dictionary<ExternalResourceType, IA360ResourceServerHelper> _implementationsByResourceType = null;

    private Autodesk.Revit.ApplicationServices.Application _revitApplication = null;
    /// <summary>
    /// The Revit document that is currently suitable to work with.
    /// </summary>
    private Document _document = null;

    /// <summary>
    /// Exceptions thrown by helper async processes may be stored in this list until it is convenient for the server to deal with them.
    /// </summary>
    private List<Exception> _exceptionsFromHelpers = null;

    /// <summary>
    /// This implementation of IExternalResourceServer supports two external resource types, attached resources and linked models.
    /// We use a separate object to manage each resource type.
    /// </summary>
    /// <param name="revitApplication"></param>
    public A360ResourceServer(Application revitApplication)
    {
      this.Version = 0;
      _implementationsByResourceType = new Dictionary<ExternalResourceType, IA360ResourceServerHelper>();

      // The keynote helper is registered only if this switch is on when the server is built;
      // toggling it later has no effect until a new server instance is created.
      if (DebugModeInterface.getEnableAttachedResourcesForA360())
      {
        _implementationsByResourceType[ExternalResourceTypes.BuiltInExternalResourceTypes.KeynoteTable] = new A360ResourceServerAttachedResourceHelper(revitApplication);
      }

      // The linked model helper gets a back reference to this server so it can read
      // CurrentDocument at load and browse time.
      _implementationsByResourceType[ExternalResourceTypes.BuiltInExternalResourceTypes.RevitLink] = new A360ResourceServerLinkedModelHelper(this, revitApplication);

      _revitApplication = revitApplication;
      // Helpers' exceptions are collected here instead of propagating, and stay until
      // GetAndClearAllExceptions drains them.
      _exceptionsFromHelpers = new List<Exception>();
    }

    /// <summary>
    /// Returns the helper that will manage the specified resource type.
    /// </summary>
    /// <param name="resourceType"></param>
    /// <returns></returns>
    private IA360ResourceServerHelper GetServerImpl(ExternalResourceType resourceType)
    {
      IA360ResourceServerHelper helper;
      bool found = _implementationsByResourceType.TryGetValue(resourceType, out helper);

      return found ? helper : null;
    }


    /// <summary>
    /// Registers the A360 external resource server with Revit if necessary.
    ///
    /// This code will be called for both the Revit client and the bim 360 client. If the registration
    /// is meant to happen in the Revit client then revitApplication and doc will non-null. Otherwise they
    /// will be null.
    /// </summary>
    internal static void Register(Application revitApplication, Document doc)
    {
      ExternalServiceId extRefService = ExternalServices.BuiltInExternalServices.ExternalResourceService;
	    ExternalService service = ExternalServiceRegistry.GetService(extRefService);

      // AddServer is only called when the id is not yet registered, so calling Register again for
      // another document reuses the existing server and only updates its document.
      if (!service.IsRegisteredServerId(A360ResourceServer.ServerId))
      {
	      //Register our external server in the session
	      service.AddServer(new A360ResourceServer(revitApplication));
      }

      // Set our current document.
      A360ResourceServer server = service.GetServer(A360ResourceServer.ServerId) as A360ResourceServer;
      // GetServer may return a server of another type under this id; the cast yields null and the
      // document is then left unset.
      if (server != null)
      {
        // On the bim 360 client doc is null, which makes the linked model helper skip the
        // same-project check and the host exclusion.
        server.CurrentDocument = doc;
      }
    }


    /// <summary>
    /// Unregisters the A360 external resource server with Revit if necessary.
    ///
    /// This code will be called for both the Revit client and the bim 360 client.
    /// </summary>
    internal static void Unregister()
    {
      ExternalServiceId extRefService = ExternalServices.BuiltInExternalServices.ExternalResourceService;
      ExternalService service = ExternalServiceRegistry.GetService(extRefService);

      if (service.IsRegisteredServerId(A360ResourceServer.ServerId))
      {
	      //Remove our external server in the session
	      service.RemoveServer(A360ResourceServer.ServerId);
      }
    }

    #region Implementation of IExternalResourceServer
    public ResourceVersionStatus GetResourceVersionStatus(ExternalResourceReference err)
    {
      return ResourceVersionStatus.Current;
    }

    /// <summary>
    /// Two references are the same only if they hold exactly the same keys with equal values under
    /// ordinal string comparison; key order does not matter. Two empty dictionaries count as the
    /// same.
    /// </summary>
    public bool AreSameResources(IDictionary<string, string> referenceInformation1, IDictionary<string, string> referenceInformation2)
    {
      bool isSame = true;

      // Equal counts plus every key of the first found in the second means both key sets are
      // identical, so only one direction needs checking.
      if (referenceInformation1.Count != referenceInformation2.Count)
      {
        isSame = false;
      }
      else
      {
        foreach (string key in referenceInformation1.Keys)
        {
          if (!referenceInformation2.ContainsKey(key) || (referenceInformation1[key] != referenceInformation2[key]))
          {
            isSame = false;
            break;
          }
        }
      }

      return isSame;
    }

    public string GetInSessionPath(ExternalResourceReference err, string savedPath)
    {
      // Ask each helper to convert the incoming bim 360 reference directly into a in-session reference. Return the saved path if nobody can do this.

      IEnumerable<IA360ResourceServerHelper> helpers = _implementationsByResourceType.Values;
      // The first helper that accepts the reference decides the path; dictionary order therefore
      // picks the winner if both helpers ever accept the same reference.
      foreach (IA360ResourceServerHelper helper in helpers)
      {
        try
        {
          if (helper.IsResourceWellFormed(err))
          {
            string inSessionPath = helper.GetInSessionPath(err, savedPath);
            return inSessionPath;
          }
        }
        catch (Exception e)
        {
          // A throwing helper is recorded and the next helper is tried; if none succeeds the saved
          // path is returned unchanged.
          _exceptionsFromHelpers.Add(e);
        }
      }

      return savedPath;
    }


    public bool SupportsExternalResourceType(ExternalResourceType resourceType)
    {
      // Null when no helper is registered for the type, e.g. keynote tables while the debug switch
      // is off.
      return GetServerImpl(resourceType) != null && GetServerImpl(resourceType).SupportsExternalResourceType(resourceType);
    }

    public void GetTypeSpecificServerOperations(ExternalResourceServerExtensions extensions)
    {
    }

    public void LoadResource(Guid loadRequestId, ExternalResourceType resourceType, ExternalResourceReference desiredResource,
                             ExternalResourceLoadContext loadContext,
                             ExternalResourceLoadContent loadResults)
    {
      try
      {
        // An unknown resource type leaves loadResults untouched rather than marking a failure.
        if (GetServerImpl(resourceType) != null)
        {
          GetServerImpl(resourceType).LoadResource(loadRequestId, resourceType, desiredResource, loadContext, loadResults);
        }
      }
      catch(Exception exc)
      {
        // Failures are stashed for later and reported to Revit only through the load status, so
        // the exception does not escape to the caller.
        _exceptionsFromHelpers.Add(exc);
        loadResults.LoadStatus = ExternalResourceLoadStatus.LoadFailure;
      }
    }

    public void SetupBrowserData(ExternalResourceBrowserData browseData)
    {
      ExternalResourceMatchOptions matchOptions = browseData.GetMatchOptions();
      ExternalResourceType resourceType = matchOptions.ResourceType;

      try
      {
        if (GetServerImpl(resourceType) != null)
        {
          GetServerImpl(resourceType).SetupBrowserData(browseData);
        }
      }
      catch (Exception e)
      {
        _exceptionsFromHelpers.Add(e);
      }
    }

    public bool IsResourceWellFormed(ExternalResourceReference extRef)
    {
      foreach (IA360ResourceServerHelper helper in _implementationsByResourceType.Values)
      {
        if (helper.IsResourceWellFormed(extRef))
        {
          return true;
        }
      }

      return false;
    }

    public Guid GetServerId()
    {
      return A360ResourceServer.ServerId;
    }

    public ExternalServiceId GetServiceId()
    {
      return ExternalServices.BuiltInExternalServices.ExternalResourceService;
    }

    public string GetVendorId()
    {
      return VendorId;
    }

    public string GetDescription()
    {
      return CollaborateDBRes.A360ResourceServerDescription;
    }

    public string GetIconPath()
    {
      // The icon is expected next to this assembly on disk.
      string path = Path.GetDirectoryName(this.GetType().Assembly.Location);
      return Path.Combine(path, "CollaborateDB.ico");
    }

    public bool HasResource(ExternalResourceReference extRef)
    {
      const bool defaultHasResource = true;
      return defaultHasResource;
    }

    public string GetShortName()
    {
      return GetName();
    }

    public string GetName()
    {
      return A360ResourceServer.ServerName;
    }

    public virtual string GetInformationLink()
    {
      return "http://www.autodesk.com";
    }
    #endregion

    internal Document CurrentDocument
    {
      get { return _document; }
      set { _document = value; }
    }
    private int Version { get; set; }

    /// <summary>
    /// Retrieve, so that you can then clear, the collection containing every exception stashed by the helpers since the last call to this method.
    /// </summary>
    /// <returns></returns>
    internal IEnumerable<Exception> GetAndClearAllExceptions()
    {
      List<Exception> exceptions = new List<Exception>();
      exceptions.AddRange(_exceptionsFromHelpers);
      _exceptionsFromHelpers.Clear();
      return exceptions;
    }
  }
}
