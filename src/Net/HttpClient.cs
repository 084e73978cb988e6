/*
 * Wraps a RestSharp RestClient configured with a cleared proxy, its own cookie container, optional
 * default headers and an optional client certificate. Requests are built from a path, URL
 * segments, parameters and a body. Every overload funnels into static SendRequest(RestClient,
 * RestRequest), which, under one static lock, widens ServicePointManager.SecurityProtocol to
 * include TLS 1.0 to 1.2 and adds a certificate callback that accepts only error-free
 * certificates. It then raises the static RequestEvents, executes the request, raises
 * ResponseEvents, and restores the previous process-wide settings. Instance methods use the client
 * built by the constructor, while the static ones accept any RestClient.
 */
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Bravibex.Net
{
    public class HttpClient
    {
        /// <summary>
        /// Static, so requests from all instances and clients are serialized while the process-wide
        /// settings are swapped.
        /// </summary>
        private static readonly object securitySettingsLock = new object();
        private RestClient client;

        public HttpClient(string url)
        {
            client = GetClient(url);
        }

        public HttpClient(string url, KeyValuePair<string, string>[] defaultHeader)
        {
            client = GetClient(url, defaultHeader);
        }

        public HttpClient(string url, KeyValuePair<string, string>[] defaultHeader, X509Certificate certificate)
        {
            client = GetClient(url, defaultHeader, certificate);
        }

        public bool IsAvailable
        {
            get { return Available(client); }
        }

        /// <summary>
        /// Sends a GET to the base URL on a worker task and polls every 200 ms for up to 10
        /// seconds. It returns true only for a non-zero StatusCode, so any HTTP answer, including
        /// 404 or 500, counts as available. The 10 seconds include any wait for the shared lock,
        /// and the task is not cancelled, so a late answer no longer changes the result.
        /// </summary>
        private static bool Available(RestClient client)
        {
            bool connected = false;
            Task timeoutTask = Task.Delay(10000);
            Task requestTask;

            requestTask = Task.Run(() =>
            {
                if (SendRequest(client, new RestRequest("", Method.GET)).StatusCode != 0)
                    connected = true;
            });

            while (!requestTask.IsCompleted)
                if (timeoutTask.IsCompleted)
                    break;
                else
                    Thread.Sleep(200);

            return connected;
        }

        private static void AddUrlSegment(RestRequest request, KeyValuePair<string, string>[] urlSegment)
        {
            if (urlSegment != null)
                foreach (KeyValuePair<string, string> parameter in urlSegment)
                    request.AddUrlSegment(parameter.Key, parameter.Value);
        }

        /// <summary>
        /// For GET, each pair becomes a GetOrPost parameter, which ends up in the query string. For
        /// other methods, all pairs are merged into one dictionary sent as the JSON body, and
        /// ToDictionary throws on duplicate keys.
        /// </summary>
        private static void AddParameter(RestRequest request, KeyValuePair<string, object>[] parameter, Method method)
        {
            if (parameter != null)
                if (method == Method.GET)
                    foreach (KeyValuePair<string, object> param in parameter)
                        request.AddParameter(param.Key, param.Value, ParameterType.GetOrPost);
                else
                {
                    Dictionary<string, object> body = parameter.ToDictionary(x => x.Key, x => x.Value);

                    request.AddJsonBody(body);
                }
        }

        /// <summary>
        /// The body is ignored for GET requests.
        /// </summary>
        private static void AddBody(RestRequest request, object body, Method method)
        {
            if (body != null && method != Method.GET)
                request.AddJsonBody(body);
        }

        /// <summary>
        /// Rejects any certificate with a name mismatch, chain errors or no certificate at all.
        /// </summary>
        private static bool CallbackValidateCertificate(object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors sslError)
        {
            return sslError == SslPolicyErrors.None;
        }

        #region Static Methode
        public static bool Available(string url)
        {
            return Available(new RestClient(url));
        }

        public static RestClient GetClient(string url)
        {
            RestClient client = new RestClient(url);
            // The cookie container keeps cookies, such as session cookies, across requests made
            // with this client. DnsRefreshTimeout is process-wide, in milliseconds, and is reset
            // each time a client is created.
            client.Proxy = null;
            client.CookieContainer = new CookieContainer();
            ServicePointManager.DnsRefreshTimeout = 1000;
            return client;
        }

        public static RestClient GetClient(string url, KeyValuePair<string, string>[] defaultHeader)
        {
            RestClient client = GetClient(url);

            if (defaultHeader != null)
                foreach (KeyValuePair<string, string> header in defaultHeader)
                    client.AddDefaultHeader(header.Key, header.Value);

            return client;
        }

        public static RestClient GetClient(string url, KeyValuePair<string, string>[] defaultHeader, X509Certificate certificate)
        {
            RestClient client = GetClient(url, defaultHeader);

            // Replaces any client certificate collection with one holding only this certificate.
            if (certificate != null)
                client.ClientCertificates = new X509CertificateCollection { certificate };
            return client;
        }

        /// <summary>
        /// Removing before adding replaces a header instead of duplicating it. Unlike GetClient,
        /// this method expects a non-null array.
        /// </summary>
        public void UpdateDefaultHeader(KeyValuePair<string, string>[] defaultHeader)
        {
            foreach (KeyValuePair<string, string> header in defaultHeader)
            {
                client.RemoveDefaultParameter(header.Key);
                client.AddDefaultHeader(header.Key, header.Value);
            }
        }

        public IRestResponse SendRequest(string path, Method method)
        {
            return SendRequest(path, null, null, null, method);
        }

        public IRestResponse SendRequest(string path, KeyValuePair<string, string>[] urlSegment, Method method)
        {
            return SendRequest(path, urlSegment, null, null, method);
        }

        public IRestResponse SendRequest(string path, KeyValuePair<string, object>[] parameter, Method method)
        {
            return SendRequest(path, null, parameter, null, method);
        }

        /// <summary>
        /// Overload resolution prefers the typed array overloads, so a
        /// KeyValuePair&lt;string,string&gt;[] passed here binds to the urlSegment overload rather
        /// than becoming a body.
        /// </summary>
        public IRestResponse SendRequest(string path, Object body, Method method)
        {
            return SendRequest(path, null, null, body, method);
        }

        public IRestResponse SendRequest(string path, KeyValuePair<string, string>[] urlSegment, KeyValuePair<string, object>[] parameter, Method method)
        {
            return SendRequest(path, urlSegment, parameter, null, method);
        }

        private IRestResponse SendRequest(string path, KeyValuePair<string, string>[] urlSegment, KeyValuePair<string, object>[] parameter, object body, Method method)
        {
            return SendRequest(client, path, urlSegment, parameter, body, method);
        }

        public static IRestResponse SendRequest(RestClient client, string path, Method method)
        {
            return SendRequest(client, path, null, null, null, method);
        }

        public static IRestResponse SendRequest(RestClient client, string path, object body, Method method)
        {
            return SendRequest(client, path, null, null, body, method);
        }

        public static IRestResponse SendRequest(RestClient client, string path, KeyValuePair<string, string>[] urlSegment, Method method)
        {
            return SendRequest(client, path, urlSegment, null, null, method);
        }

        public static IRestResponse SendRequest(RestClient client, string path, KeyValuePair<string, object>[] parameter, Method method)
        {
            return SendRequest(client, path, null, parameter, null, method);
        }

        public static IRestResponse SendRequest(RestClient client, string path, KeyValuePair<string, string>[] urlSegment, KeyValuePair<string, object>[] parameter, Method method)
        {
            return SendRequest(client, path, urlSegment, parameter, null, method);
        }

        public static IRestResponse SendRequest(RestClient client, string path, KeyValuePair<string, string>[] urlSegment, KeyValuePair<string, object>[] parameter, object body, Method method)
        {
            // Returns null instead of throwing, so callers must check the response for null.
            if (client == null || path == null)
                return null;

            RestRequest request = new RestRequest(path, method);

            // URL segments are applied first, then parameters, then the body; for a non-GET
            // request, parameters and the body both go through AddJsonBody.
            AddUrlSegment(request, urlSegment);
            AddParameter(request, parameter, method);
            AddBody(request, body, method);

            return SendRequest(client, request);
        }

        public IRestResponse SendRequest(RestRequest request)
        {
            return SendRequest(client, request);
        }

        public static IRestResponse SendRequest(RestClient client, RestRequest request)
        {
            // The process-wide settings are changed and restored by one request at a time.
            lock (securitySettingsLock)
            {
                // Saved so that the widened protocol set applies only to this request and the
                // caller's setting comes back afterwards.
                SecurityProtocolType oldSecurityLevel = ServicePointManager.SecurityProtocol;
            
                // Erzwingen von Kommunikationen von höherwertigen Protokollversionen
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            
                // The callback is present only while this request runs, and removing it with a new
                // delegate works because delegate equality compares the method.
                ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(CallbackValidateCertificate);

                // Handlers run synchronously inside the lock, before execution, and receive the
                // same RestRequest object that is then executed; slow handlers hold up every other
                // request.
                RequestEvent(client, request);
                IRestResponse response = client.Execute(request);
                ResponseEvent(response);

                ServicePointManager.SecurityProtocol = oldSecurityLevel;
                ServicePointManager.ServerCertificateValidationCallback -= new RemoteCertificateValidationCallback(CallbackValidateCertificate);

                return response;
            }
        }
        #endregion

        #region Event
        public delegate void RequestEventHandler(RequestEventArgs args);
        public class RequestEventArgs : EventArgs
        {
            public RestClient Client;
            public RestRequest Request;

            public RequestEventArgs(RestClient client, RestRequest request)
            {
                Client = client;
                Request = request;
            }
        }

        public delegate void ResponseEventHandler(ResponseEventArgs args);
        public class ResponseEventArgs : EventArgs
        {
            public IRestResponse Response;

            public ResponseEventArgs(IRestResponse response)
            {
                Response = response;
            }
        }
        
        /// <summary>
        /// Shared by all instances and clients, and raised on whichever thread calls SendRequest.
        /// </summary>
        public static event RequestEventHandler RequestEvents;
        public static event ResponseEventHandler ResponseEvents;


        private static void RequestEvent(RestClient client, RestRequest request)
        {
            if (RequestEvents != null)
                RequestEvents(new RequestEventArgs(client, request));
        }

        private static void ResponseEvent(IRestResponse response)
        {
            if (ResponseEvents != null)
                ResponseEvents(new ResponseEventArgs(response));
        }
        #endregion
    }
}
