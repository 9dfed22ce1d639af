using System.Threading.Tasks;
using Autodesk.Bcg.Net;
#pragma warning disable 618

namespace Autodesk.Revit.DB.Collaborate.Utils
{
    /// <summary>
    /// Class handling SSO header information per request
    /// </summary>
    internal class OAuthRequestSigner : IWebServiceRequestSigner
    {
        /// <summary>
        /// External services request signer implementation.
        /// </summary>
        /// <param name="data">The meta data of the request.</param>
        /// <param name="config">The web service configuration.</param>
        /// <param name="credentials">The credential from which to retrieve additional data or custom headers to set upon the request.</param>
        public Task SignAsync(IRequestMetadata data, IWebServiceClientConfig config, FixedCredentials credentials)
        {
            // The SSO headers are added only when ValidateUser returns true; otherwise the request
            // goes out without them.
            if (EntitlementExternalServiceUtils.ValidateUser())
            {
                data.Headers["Authorization"] = ManageSSO.getOAuth2Header();
                data.Headers["x-ads-ctx-user"] = ManageSSO.getLoginUserId();
            }
            // Signing is synchronous, so an already-completed task is returned.
            return Task.FromResult(0);
        }
    }
}
