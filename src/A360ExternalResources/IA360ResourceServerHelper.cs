using System;
using Autodesk.Revit.DB;

namespace A360ExternalResources
{
  /// <summary>
  /// A helper of the A360 resource server that handles one external resource type; the server routes each request
  /// for that type to it.
  /// </summary>
  interface IA360ResourceServerHelper
  {
    void LoadResource(Guid loadRequestId, ExternalResourceType resourceType, ExternalResourceReference desiredResource, ExternalResourceLoadContext loadContext, ExternalResourceLoadContent loadResults);

    void SetupBrowserData(ExternalResourceBrowserData browseData);

    bool SupportsExternalResourceType(ExternalResourceType resourceType);

    string GetInSessionPath(ExternalResourceReference err, string savedPath);

    bool IsResourceWellFormed(ExternalResourceReference extRef);
  }
}
