// Replacement for the cloud client base library (Bcg): application services with a real Unity
// container, loggers, endpoints, request metadata, Guard and UriStringBuilder. Written from the
// add-in's calls; it talks to no server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Autodesk.Bcg.Configuration;
using Autodesk.Bcg.Diagnostics;
using Unity;

namespace Autodesk.Bcg
{
    /// <summary>A client application that ApplicationServices registers with its settings.</summary>
    public abstract class ClientApplication
    {
        public IDictionary<string, object> Settings { get; internal set; }
    }

    public class ApplicationRegistry
    {
        private readonly Dictionary<Type, ClientApplication> _applications = new Dictionary<Type, ClientApplication>();

        public void RegisterApplication<T>(IDictionary<string, object> settings) where T : ClientApplication, new()
        {
            _applications[typeof(T)] = new T { Settings = new Dictionary<string, object>(settings) };
        }

        internal T Get<T>() where T : ClientApplication
        {
            return _applications.TryGetValue(typeof(T), out var application) ? (T)application : null;
        }
    }

    public class ApplicationContext
    {
        public const string DefaultLoggerName = "BcgDiagnostics";
        public const string NamedLoggerName = "BcgNamed";

        public IUnityContainer Container { get; } = new UnityContainer();

        /// <summary>The application registered under that type, or null before registration.</summary>
        public T GetApplication<T>() where T : ClientApplication
        {
            return ApplicationServices.Instance.Get<T>();
        }

        public ILog GetLogger()
        {
            return Resolve(DefaultLoggerName);
        }

        /// <summary>The logger for a named component: the one registered for named loggers.</summary>
        public ILog GetLogger(string name)
        {
            return Resolve(NamedLoggerName);
        }

        private ILog Resolve(string registrationName)
        {
            return Container.IsRegistered<ILog>(registrationName) ? Container.Resolve<ILog>(registrationName) : new NullLog();
        }
    }

    public static class ApplicationServices
    {
        public static ApplicationRegistry Instance { get; } = new ApplicationRegistry();
        public static ApplicationContext Context { get; } = new ApplicationContext();
    }

    public static class Guard
    {
        public static void NonPositiveValue(int value, string name)
        {
            if (value <= 0)
            {
                throw new ArgumentOutOfRangeException(name, value, name + " must be positive.");
            }
        }

        public static void IsNull(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }
    }

    /// <summary>Builds a URI from a base, path components (each escaped) and query components.</summary>
    public class UriStringBuilder
    {
        private readonly string _baseUri;

        public UriStringBuilder(string baseUri)
        {
            _baseUri = baseUri.TrimEnd('/');
        }

        public IList<string> PathComponents { get; } = new List<string>();
        public QueryComponentCollection QueryComponents { get; } = new QueryComponentCollection();

        public Uri ToUri()
        {
            string uri = _baseUri;
            foreach (var path in PathComponents)
            {
                uri += "/" + Uri.EscapeDataString(path);
            }
            if (QueryComponents.Count > 0)
            {
                uri += "?" + string.Join("&", QueryComponents.Select(q => q.Key + "=" + q.Value));
            }
            return new Uri(uri);
        }
    }

    /// <summary>Query components in the order added; values are taken as already encoded.</summary>
    public class QueryComponentCollection : List<KeyValuePair<string, string>>
    {
        public void Add(string key, string value)
        {
            Add(new KeyValuePair<string, string>(key, value));
        }
    }
}

namespace Autodesk.Bcg.Configuration
{
    public class EndpointElement
    {
        public string Region { get; set; }
        public string ServiceName { get; set; }
        public string Url { get; set; }
    }
}

namespace Autodesk.Bcg.Diagnostics
{
    public enum LogLevel { Debug, Info, Warn, Error, Fatal }

    public interface ILog
    {
        bool IsDebugEnabled { get; }
        bool IsInfoEnabled { get; }
        bool IsWarnEnabled { get; }
        bool IsErrorEnabled { get; }
        bool IsFatalEnabled { get; }
        void Debug(object message, Exception exception = null);
        void Info(object message, Exception exception = null);
        void Warn(object message, Exception exception = null);
        void Error(object message, Exception exception = null);
        void Fatal(object message, Exception exception = null);
    }

    /// <summary>Sends each message of an enabled level to WriteInternal.</summary>
    public abstract class AbstractLog : ILog
    {
        protected AbstractLog(string name, IDictionary<string, object> properties)
        {
            Name = name;
            Properties = properties ?? new Dictionary<string, object>();
        }

        public string Name { get; }
        /// <summary>Properties of this log, as given when it was made.</summary>
        public IDictionary<string, object> Properties { get; }

        public abstract bool IsDebugEnabled { get; }
        public abstract bool IsInfoEnabled { get; }
        public abstract bool IsWarnEnabled { get; }
        public abstract bool IsErrorEnabled { get; }
        public abstract bool IsFatalEnabled { get; }

        public void Debug(object message, Exception exception = null) { Write(IsDebugEnabled, LogLevel.Debug, message, exception); }
        public void Info(object message, Exception exception = null) { Write(IsInfoEnabled, LogLevel.Info, message, exception); }
        public void Warn(object message, Exception exception = null) { Write(IsWarnEnabled, LogLevel.Warn, message, exception); }
        public void Error(object message, Exception exception = null) { Write(IsErrorEnabled, LogLevel.Error, message, exception); }
        public void Fatal(object message, Exception exception = null) { Write(IsFatalEnabled, LogLevel.Fatal, message, exception); }

        private void Write(bool enabled, LogLevel level, object message, Exception exception)
        {
            if (!enabled)
            {
                return;
            }
            WriteInternal(level, message, exception);
        }

        protected abstract void WriteInternal(LogLevel level, object message, Exception exception);
    }

    public class NullLog : AbstractLog
    {
        public NullLog() : base("NullLog", null) { }
        public override bool IsDebugEnabled => false;
        public override bool IsInfoEnabled => false;
        public override bool IsWarnEnabled => false;
        public override bool IsErrorEnabled => false;
        public override bool IsFatalEnabled => false;
        protected override void WriteInternal(LogLevel level, object message, Exception exception) { }
    }

    /// <summary>A structured log entry: a message and its properties.</summary>
    public class LogItem
    {
        public LogItem(string message)
        {
            Message = message;
        }

        public string Message { get; }
        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();

        /// <summary>The properties with the message and the time of the entry.</summary>
        public IDictionary<string, object> CompleteProperties
        {
            get
            {
                var complete = new Dictionary<string, object>(Properties);
                complete["message"] = Message;
                complete["timestamp"] = Timestamp.ToString("o");
                return complete;
            }
        }

        public DateTime Timestamp { get; } = DateTime.UtcNow;
    }
}

namespace Autodesk.Bcg.Http
{
    /// <summary>A request answered with an unsuccessful HTTP status.</summary>
    public class HttpRequestStatusException : Exception
    {
        public HttpRequestStatusException(HttpStatusCode statusCode, string message)
            : base((int)statusCode + " " + statusCode + ": " + message)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; }
    }
}

namespace Autodesk.Bcg.Net
{
    public interface IRequestMetadata
    {
        string CorrelationId { get; }
        IDictionary<string, string> Headers { get; }
    }

    /// <summary>Each request gets a new correlation id.</summary>
    public class RequestMetadata : IRequestMetadata
    {
        public string CorrelationId { get; } = Guid.NewGuid().ToString();
        public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>();
    }

    public interface IWebServiceClientConfig { }

    [Obsolete("Credentials are supplied by a request signer.")]
    public class FixedCredentials { }

    public interface IWebServiceRequestSigner
    {
#pragma warning disable 618
        Task SignAsync(IRequestMetadata data, IWebServiceClientConfig config, FixedCredentials credentials);
#pragma warning restore 618
    }
}
