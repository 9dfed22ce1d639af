using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using Unity;
using Autodesk.Bcg;
using Autodesk.Bcg.Configuration;
using Autodesk.C4R.Client;
using Autodesk.C4R.Model.Client;
using Autodesk.C4R.Versioning.Client.ObjectModel;
using Autodesk.JsonApi;
using Autodesk.Http;
using Autodesk.Http.Fluent;
using Autodesk.Http.Tasks;
using Autodesk.RevitServer.Management.Client;
using Autodesk.RevitServer.Management.Client.ObjectModel;
using Newtonsoft.Json;

namespace Autodesk.Revit.DB.Collaborate.Services
{
    /// <summary>
    /// Static helpers for JSON conversion through DataContractJsonSerializer, for the signed-in
    /// identity and for building sign-in redirects.
    /// </summary>
    public class ServiceHelper
    {
        /// <summary>
        ///  Converts a JSON serialized object to their string literal.
        /// </summary>
        /// <typeparam name="T">The type of thing we're dealing with.</typeparam>
        /// <param name="o">The <see cref="T:T"/> object to convert to a string literal.</param>
        /// <returns>A string literal from the serialized <see cref="T:o"/> object.</returns>
        public static string convertJSON<T>(T o)
        {
            return convertJSON(typeof(T), o);
        }

        /// <summary>
        /// Converts a <see cref="T:o"/> base object to a string literal
        /// </summary>
        /// <param name="T">The generic of the object type <see cref="T:T"/></param>
        /// <param name="o">The actual object <see cref="T:o"/></param>
        /// <returns>A string literal from the <see cref="T:o"/> object.</returns>
        public static string convertJSON(System.Type T, object o)
        {
            // The MemoryStream is disposed along with the StreamReader that wraps it.
            MemoryStream ms = new MemoryStream();

            DataContractJsonSerializer jsonSer = new DataContractJsonSerializer(T);
            jsonSer.WriteObject(ms, o);
            ms.Position = 0;
            using (StreamReader sr = new StreamReader(ms))
            {
                string jsonString = sr.ReadToEnd();
                // Strips the DataContract date wrapper so that dates appear as bare milliseconds.
                // For example, "\/Date(1500000000000)\/" becomes "1500000000000". Any offset
                // suffix such as "+0000" stays attached.
                jsonString = jsonString.Replace(@"\/Date(", "");
                jsonString = jsonString.Replace(@")\/", "");

                return jsonString;
            }
        }

        /// <summary>
        /// Parses the input JSON and deserializes it.
        /// </summary>
        /// <typeparam name="T">The generic of the object type <see cref="T:T"/>.</typeparam>
        /// <param name="jsonString">The string literal of the object <see cref="T:o"/>.</param>
        /// <returns>An object of the type of the input of <see cref="T:T"/>.</returns>
        public static T parseJSON<T>(string jsonString)
        {
            // The input is encoded as UTF-8 bytes. A null jsonString throws here.
            using (MemoryStream ms =
                new MemoryStream(Encoding.UTF8.GetBytes(jsonString)))
            {
                DataContractJsonSerializer deserializer = new DataContractJsonSerializer(typeof(T));
                return (T)deserializer.ReadObject(ms);
            }
        }

        /// <summary>
        /// Converts a <see cref="Task{T}"/> to its JSON
        /// </summary>
        /// <typeparam name="T">The type of the task.</typeparam>
        /// <param name="task">The <see cref="Task{T}"/></param>
        /// <returns>Serialized JSON string.</returns>
        public static string getJSONFromTask<T>(Task<T> task)
        {
            if (task == null) return null;

            Type taskType = typeof(T);
            // Blocks the caller until the task completes. A faulted task rethrows its own
            // exception rather than an AggregateException.
            return convertJSON(taskType, task.GetAwaiter().GetResult());
        }

        public static string getJSONFromFluentResponseTask<T>(Task<JsonResponse<T>> task)
        {
            if (task == null) return null;

            Type taskType = typeof(T);
            return convertJSON(taskType, task.GetAwaiter().GetResult().Body);
        }

        public static string getLoginName()
        {
            return ManageSSO.getLoginUserName();
        }

        public static string getLoginId()
        {
            return ManageSSO.getLoginUserId();
        }

        public static void OpenURL(string url)
        {
            Process.Start(url);
        }

        /// <summary>
        /// This is the method that gets called when RSCMClient needs to sign the request.
        /// </summary>
        /// <param name="request">The request coming in. This probably shouldn't be used for much, but I'm leaving it present just in case.</param>
        public static AuthenticationHeaderValue SignRequest(IRequest request)
        {
            string header = ManageSSO.getOAuth2Header();
            // Parse throws FormatException if the SSO header is not in the form "scheme
            // parameter".
            return AuthenticationHeaderValue.Parse(header);
        }

        public static void OxygenRedirectToUrl(string url)
        {
            // The target URL is URL-encoded twice, so it still arrives encoded after the server
            // decodes the redirect parameter once. For example, "/" becomes "%2f" and then
            // "%252f".
            string encodedUrl = HttpUtility.UrlEncode(HttpUtility.UrlEncode(url));

            int server = ManageSSO.getServer();
            // If the server value isn't in the expected range, don't proceed, something has gone wrong.
            if (server < 0 || server >= Constants.OxygenServerUrls.Length)
            {
                return;
            }
            string serverUrl = Constants.OxygenServerUrls[server];

            var builder = new Autodesk.Bcg.UriStringBuilder(serverUrl);
            
            foreach(var path in Constants.OAuthRedirectPathComponents)
            {
                builder.PathComponents.Add(path);
            }

            builder.QueryComponents.Add(Constants.OAuthRedirect, encodedUrl);
            addOAuthQueryParams(builder);

            OpenURL(builder.ToUri().AbsoluteUri);
        }

        public static void addOAuthQueryParams(UriStringBuilder builder)
        {
            string authHeader = ManageSSO.getOAuth2Header();
            // Quotes are removed and the header is split on spaces and commas, which keeps only
            // key=value tokens. For example, a header of the form Scheme k1="v1", k2="v2" becomes
            // the pairs k1=v1 and k2=v2.
            var query = authHeader.Replace("\"", "").Split(' ', ',')
                .Where(x => x != Constants.OAuth && x.Contains("="));

            foreach(var s in query)
            {
                // Splitting on every '=' keeps only the text before the second one, so a value
                // that contains '=' (such as base64 padding) is cut short.
                string[] keyvalue = s.Split('=');
                builder.QueryComponents.Add(keyvalue[0], keyvalue[1]);
            }
        }
    }
}
