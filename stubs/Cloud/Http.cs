// Replacement for the cloud HTTP client libraries (Http, Http.Fluent, Http.Tasks, JsonApi,
// Extensions): the request contract, JSON:API documents, Urn and Maybe. Written from the
// add-in's calls.
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Autodesk.Bcg.Http;
using Newtonsoft.Json.Linq;

namespace Autodesk.Http
{
    public enum HttpAction { Get, Create, Update, Delete }

    public interface IRequest
    {
        HttpAction Action { get; }
        List<KeyValuePair<string, string>> Headers { get; }
    }

    /// <summary>The answer of a service: its HTTP status.</summary>
    public abstract class Response
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
        public bool IsSuccessStatusCode => (int)StatusCode >= 200 && (int)StatusCode < 300;
    }
}

namespace Autodesk.Http.Fluent
{
    public class JsonResponse<T>
    {
        public T Body { get; set; }
    }
}

namespace Autodesk.Http.Tasks
{
    public static class ServiceTasks
    {
        /// <summary>The faulted task of a request that the service answered with this status.</summary>
        public static Task<T> Failed<T>(HttpStatusCode status, string what)
        {
            var source = new TaskCompletionSource<T>();
            source.SetException(new HttpRequestStatusException(status, what));
            return source.Task;
        }
    }
}

namespace Autodesk.JsonApi
{
    public class ApiResource
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public JToken Attributes { get; set; }
    }

    public class ApiDocument
    {
        public List<ApiResource> Resources { get; } = new List<ApiResource>();
        public List<ApiResource> Included { get; } = new List<ApiResource>();
    }
}

namespace Autodesk.JsonApi.Model
{
    public class ApiResourceIdentifier
    {
        public ApiResourceIdentifier(Autodesk.Extensions.Urn id, string type)
        {
            Id = id;
            Type = type;
        }

        public Autodesk.Extensions.Urn Id { get; }
        public string Type { get; }
    }
}

namespace Autodesk.Extensions
{
    public struct Maybe<T>
    {
        private readonly T _value;

        public Maybe(T value)
        {
            _value = value;
            HasValue = value != null;
        }

        public static Maybe<T> None => new Maybe<T>();
        public bool HasValue { get; }

        public T Value
        {
            get
            {
                if (!HasValue)
                {
                    throw new InvalidOperationException("The Maybe has no value.");
                }
                return _value;
            }
        }
    }

    /// <summary>A uniform resource name, "urn:&lt;namespace id&gt;:&lt;specific string&gt;".</summary>
    public sealed class Urn
    {
        private Urn(string namespaceId, string specificString)
        {
            NamespaceId = namespaceId;
            NamespaceSpecificString = specificString;
        }

        public string NamespaceId { get; }
        public string NamespaceSpecificString { get; }

        public static Urn FromString(string value)
        {
            var urn = TryFromString(value);
            if (!urn.HasValue)
            {
                throw new FormatException("'" + value + "' is not a URN.");
            }
            return urn.Value;
        }

        public static Maybe<Urn> TryFromString(string value)
        {
            if (value == null || !value.StartsWith("urn:", StringComparison.OrdinalIgnoreCase))
            {
                return Maybe<Urn>.None;
            }
            string rest = value.Substring(4);
            int colon = rest.IndexOf(':');
            if (colon <= 0 || colon == rest.Length - 1 || rest.IndexOfAny(new[] { ' ', '\t' }) >= 0)
            {
                return Maybe<Urn>.None;
            }
            return new Maybe<Urn>(new Urn(rest.Substring(0, colon), rest.Substring(colon + 1)));
        }

        public override string ToString()
        {
            return "urn:" + NamespaceId + ":" + NamespaceSpecificString;
        }
    }
}

namespace Autodesk.Extensions.Comparison
{
    public static class ObjectComparison
    {
        public static bool IsNotNull(this object value)
        {
            return value != null;
        }
    }
}
