namespace Autodesk.Revit.DB.Collaborate
{
    /// <summary>
    /// Defines the constants related to Collaborate and external services APIs.
    /// </summary>
    public class Constants
    {
        /// <summary>
        /// Header field hub id.
        /// </summary>
        public static readonly string ExternalServicesHubId = "hubId";

        /// <summary>
        /// Header field region.
        /// </summary>
        public static readonly string ExternalServicesRegion = "region";

        /// <summary>
        /// GLOBAL region 
        /// </summary>
        public static readonly string DefaultServicesRegion = "GLOBAL";


        /// <summary>
        /// The Url path components for Oauth redirect path.
        /// </summary>
        public static readonly string[] OAuthRedirectPathComponents = { "oauth", "OAuthRedirect" };

        /// <summary>
        /// Header field for oauth redirection.
        /// </summary>
        public static readonly string OAuthRedirect = "oauth_redirect_url";

        /// <summary>
        /// OXYGEN THE SERVER.
        /// </summary>
        public static readonly string[] OxygenServerUrls = new string[] { "https://accounts.example", "https://accounts-staging.example", "http://accounts-dev.example" };

        /// <summary>
        /// The OAuth protocol.
        /// </summary>
        public static readonly string OAuth = "OAuth";

        /// <summary>
        /// Header flag for detecting whether the user is in tampered state or not.
        /// </summary>
        public static readonly string ReducedPermissionsHeader = "x-ads-reducedpermissions";
    }
}
