// Replacement for the cloud's C4R client application, its per-region clients (data management,
// feature flags, channel), the cloud settings client and the analytics service, answered from the
// CloudStore.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Bcg;
using Autodesk.Bcg.Configuration;
using Autodesk.C4R.Client.Entities;
using Autodesk.C4R.Client.FeatureFlags;
using Autodesk.C4R.Client.FeatureFlags.Model;
using Autodesk.C4R.Client.Forge;
using Autodesk.C4R.Client.Revit;
using Autodesk.Http;

namespace Autodesk.C4R.Client
{
    /// <summary>The gateway client application: a default endpoint and one endpoint per region.</summary>
    public class C4RClientApplication : ClientApplication
    {
        public const string EndpointProperty = "endpoint";
        public const string MultiRegionEndpointsProperty = "multi_region_endpoints";

        /// <summary>The default endpoint for a null or empty region, else the region's; null when unknown.</summary>
        internal EndpointElement GetEndpoint(string region)
        {
            if (string.IsNullOrEmpty(region))
            {
                return Settings[EndpointProperty] as EndpointElement;
            }
            var endpoints = (IDictionary<string, EndpointElement>)Settings[MultiRegionEndpointsProperty];
            return endpoints.TryGetValue(region, out var endpoint) ? endpoint : null;
        }
    }

    public interface IChannelClient
    {
        EndpointElement Endpoint { get; }
    }

    public class ChannelClient : IChannelClient
    {
        public ChannelClient(EndpointElement endpoint) { Endpoint = endpoint; }
        public EndpointElement Endpoint { get; }
    }

    /// <summary>The clients of the registered gateway application, per region; null before
    /// registration or for a region without an endpoint.</summary>
    public static class ContextClients
    {
        public static IForgeClient GetForgeClient(this ApplicationContext context, string region = null)
        {
            var endpoint = Endpoint(context, region);
            return endpoint == null ? null : new ForgeClient(endpoint);
        }

        public static IFeatureFlagsClient GetFeatureFlagsClient(this ApplicationContext context, string region = null)
        {
            var endpoint = Endpoint(context, region);
            return endpoint == null ? null : new FeatureFlagsClient(endpoint);
        }

        public static IChannelClient GetChannelClient(this ApplicationContext context, string region = null)
        {
            var endpoint = Endpoint(context, region);
            return endpoint == null ? null : new ChannelClient(endpoint);
        }

        private static EndpointElement Endpoint(ApplicationContext context, string region)
        {
            return context.GetApplication<C4RClientApplication>()?.GetEndpoint(region);
        }
    }
}

namespace Autodesk.C4R
{
    public class StoredAnalyticsRecord
    {
        public IDictionary<string, string> Properties;
        public bool ClearData;
    }

    public static class Skyscraper
    {
        public static readonly List<StoredAnalyticsRecord> Records = new List<StoredAnalyticsRecord>();

        public static void LogAnalyticsRequest(IDictionary<string, string> properties, bool clearData)
        {
            Records.Add(new StoredAnalyticsRecord { Properties = new Dictionary<string, string>(properties), ClearData = clearData });
        }
    }
}

namespace Autodesk.C4R.Client.FeatureFlags.Model
{
    public class FeatureFlagsEnabledRequest
    {
        public string FeatureFlagName { get; set; }
        public string Namespace { get; set; }
        public bool DefaultResult { get; set; }
    }

    public class FeatureFlagsEnabledResponse : Response
    {
        public bool IsEnabled { get; set; }
    }
}

namespace Autodesk.C4R.Client.FeatureFlags
{
    public interface IFeatureFlagsClient
    {
        Task<FeatureFlagsEnabledResponse> IsEnabledAsync(FeatureFlagsEnabledRequest request);
    }

    /// <summary>Answers the stored flag, or the request's default for an unknown flag.</summary>
    public class FeatureFlagsClient : IFeatureFlagsClient
    {
        public FeatureFlagsClient(EndpointElement endpoint) { Endpoint = endpoint; }
        public EndpointElement Endpoint { get; }

        public Task<FeatureFlagsEnabledResponse> IsEnabledAsync(FeatureFlagsEnabledRequest request)
        {
            bool enabled = CloudStore.FeatureFlags.TryGetValue(request.FeatureFlagName, out var stored) ? stored : request.DefaultResult;
            return Task.FromResult(new FeatureFlagsEnabledResponse { IsEnabled = enabled });
        }
    }
}

namespace Autodesk.C4R.Client.Revit
{
    public class GeoEntry
    {
        public string Name { get; set; }
    }

    public class RcmConfiguration
    {
        public List<GeoEntry> Geomap { get; set; }
    }

    public class RevitConfiguration
    {
        public RcmConfiguration Rcm { get; set; }
    }
}

namespace CloudSettingsClient
{
    /// <summary>The cloud settings service: endpoints per region and service, and the regions.</summary>
    public static class SettingsClientWrapper
    {
        public const string GatewayServiceName = "gateway";
        public const string ManagementServiceName = "management";

        public static string DefaultRegion => CloudStore.DefaultRegion;

        /// <summary>The endpoint of a service in a region (null or empty: the default); null when unknown.</summary>
        public static Task<EndpointElement> GetServiceEndpointAsync(string region, string serviceName)
        {
            region = string.IsNullOrEmpty(region) ? DefaultRegion : region;
            EndpointElement endpoint = null;
            if (CloudStore.Endpoints.TryGetValue(region, out var services) && services.TryGetValue(serviceName, out var url))
            {
                endpoint = new EndpointElement { Region = region, ServiceName = serviceName, Url = url };
            }
            return Task.FromResult(endpoint);
        }

        public static Task<RevitConfiguration> GetRevitConfigurationAsync()
        {
            var geomap = CloudStore.Endpoints.Keys.Select(region => new GeoEntry { Name = region }).ToList();
            return Task.FromResult(new RevitConfiguration { Rcm = new RcmConfiguration { Geomap = geomap } });
        }
    }
}
