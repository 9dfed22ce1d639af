/*
 * Answers whether a named feature flag is enabled, through one shared instance. One fixed flag
 * name always yields true. Other names are sent to the feature-flags client, and the answer is
 * true only when the client exists, reports the flag enabled, and the request passes a success
 * check.
 */
using Autodesk.C4R.Client;
using Autodesk.C4R.Client.FeatureFlags;
using Autodesk.C4R.Client.FeatureFlags.Model;
using System;
using System.Threading.Tasks;

namespace Autodesk.Revit.DB.Collaborate
{
    public class CollaborateHelper
    {
        private static CollaborateHelper smInstance;
        /// <summary>
        /// Creates the instance on the first call and returns that same instance afterwards.
        /// </summary>
        public static CollaborateHelper GetInstance()
        {
            if(smInstance == null)
            {
                smInstance = new CollaborateHelper();
            }

            return smInstance;
        }

        private CollaborateHelper()
        {
        }

        public static readonly string ForgeDmFeatureFlag = "urn:adsk.skyscraper:fs.feature:allow-forge-client-betas";

        public async Task<bool> CheckFeatureFlag(string featureFlagName, bool defaultResult, string namespaceName = null)
        {
            if (featureFlagName == ForgeDmFeatureFlag)
            {
                return true;
            }

            IFeatureFlagsClient featureFlagClient = CollaborateUtils.GetFeatureFlagsClient();
            // Without a client the result is false, whatever defaultResult says; defaultResult
            // only travels inside the request.
            if (featureFlagClient == null)
            {
                return false;
            }
            var req = new FeatureFlagsEnabledRequest() { FeatureFlagName = featureFlagName, Namespace = namespaceName, DefaultResult = defaultResult };

            var task = featureFlagClient.IsEnabledAsync(req);
            FeatureFlagsEnabledResponse response = await task.ConfigureAwait(false);
            // An enabled response still yields false if CheckRequestSuccess rejects the completed
            // task.
            if (response != null && response.IsEnabled &&
                CollaborateUtils.CheckRequestSuccess("CollaborateHelper.CheckFeatureFlag", "check feature flag", task))
            {
                return true;
            }

            return false;
        }
    }

}
