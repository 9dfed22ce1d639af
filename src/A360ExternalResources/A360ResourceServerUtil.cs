using System;
using System.Collections.Generic;

namespace A360ExternalResources
{
  /// <summary>
  /// Helpers shared by the A360 resource server helpers.
  /// </summary>
  static class A360ResourceServerUtil
  {
    /// <summary>
    /// Reads the Guid stored under the key of a reference's information; a missing key or a value that is not a Guid
    /// throws.
    /// </summary>
    public static Guid ExtractGuid(IDictionary<string, string> info, string key)
    {
      return Guid.Parse(info[key]);
    }

    /// <summary>
    /// Returns the last '/' segment, e.g. "/Tower" gives "Tower"; a trailing slash gives an empty
    /// name. Split always yields at least one element, so the exception branch is never reached.
    /// </summary>
    public static string GetProjectNameFromPath(string path)
    {
      string[] pathParts = path.Split(new char[] { '/' });
      if (pathParts.Length > 0)
      {
        return pathParts[pathParts.Length - 1];
      }
      else
      {
        throw new ArgumentException();
      }
    }
  }
}
