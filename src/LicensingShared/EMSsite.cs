/*
 * Sends blocking GET and POST requests to the license server and returns the response body parsed
 * as XML. Each call creates its own HttpClient, which InitializeClient sets up with a ten-second
 * timeout, an XML Accept header and, when a product key id is given, Basic authentication. A
 * non-success status becomes an HttpEx that carries the status code. The request runs inside
 * Task.Run and the caller waits on it, so HttpEx reaches the caller unwrapped. Transport failures
 * such as timeouts reach the caller as AggregateException, because the .Result calls inside the
 * task wrap them.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Xml.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.Net.Http.Headers;

namespace LicensingShared
{
    internal class EMSsite
    {

        /// <summary>
        /// Carries the HTTP status of a failed call. The parameterless constructor leaves
        /// ExceptionCode at 0.
        /// </summary>
        [Serializable]
        public class HttpEx : Exception
        {
            public HttpEx() { }

            public HttpEx(string message, HttpStatusCode statusCode) : base(message) => this.ExceptionCode = statusCode;

            protected HttpEx(SerializationInfo info, StreamingContext context) : base(info, context) { }

            public override void GetObjectData(SerializationInfo info, StreamingContext context) => base.GetObjectData(info, context);

            public HttpStatusCode ExceptionCode { get; private set; }
        }

        /// <summary>
        /// One shared timeout for every request made through InitializeClient.
        /// </summary>
        private static readonly TimeSpan tenSeconds = TimeSpan.FromSeconds(10);

        public XDocument HttpPost(UriBuilder url, string pkid, string postBody = "")
        {
            using (var httpClient = new HttpClient())
            {
                InitializeClient(pkid, httpClient);

                // An empty or null body sends the POST with no content at all.
                StringContent httpContent = string.IsNullOrEmpty(postBody) ? null : new StringContent(postBody, Encoding.UTF8, "text/xml");

                // The blocking .Result calls run on a thread-pool thread, which has no
                // synchronization context. This means the internal continuations do not need the
                // caller's thread while that thread is blocked below.
                var responseTask = Task.Run(() =>
                {
                    using (var response = httpClient.PostAsync(url.ToString(), httpContent).Result)
                    {
                        // The body is read before the status check so that it can be appended to
                        // the error message on failure.
                        string responseData = response.Content.ReadAsStringAsync().Result;
                        if (response.IsSuccessStatusCode)
                        {
                            using (var content = response.Content)
                            {
                                string responseContent = content.ReadAsStringAsync().Result;
                                // An empty successful response yields null rather than a parse
                                // error, so callers must handle null.
                                if (string.IsNullOrEmpty(responseContent))
                                    return null;
                                // A non-XML body throws an XmlException here.
                                return XDocument.Parse(responseContent);
                            }
                        }
                        throw new HttpEx("Unable to POST to license server due to (" + response.StatusCode + "): " + response.ReasonPhrase + ", " + responseData, response.StatusCode);
                    }
                });
                // Waiting inside the using block keeps the client alive until the request has
                // finished.
                return responseTask.GetAwaiter().GetResult();
            }
        }

        public XDocument HttpGet(UriBuilder url, string pkid)
        {
            using (var httpClient = new HttpClient())
            {
                InitializeClient(pkid, httpClient);

                // Same flow as HttpPost, but without a request body.
                var responseTask = Task.Run(() =>
                {
                    using (var response = httpClient.GetAsync(url.ToString()).Result)
                    {
                        string responseData = response.Content.ReadAsStringAsync().Result;
                        if (response.IsSuccessStatusCode)
                        {
                            using (var content = response.Content)
                            {
                                string responseContent = content.ReadAsStringAsync().Result;
                                if (string.IsNullOrEmpty(responseContent))
                                    return null;
                                return XDocument.Parse(responseContent);
                            }
                        }
                        throw new HttpEx("Unable to GET from license server due to (" + response.StatusCode + "): " + response.ReasonPhrase + ", " + responseData, response.StatusCode);
                    }
                });
                return responseTask.GetAwaiter().GetResult();
            }
        }
        private static void InitializeClient(string pkid, HttpClient httpClient)
        {
            httpClient.Timeout = tenSeconds;
            httpClient.DefaultRequestHeaders.Add("Accept", "application/xml");
            // The credentials are the user name "pkId" with the key id as password, Base64-encoded
            // from "pkId:<pkid>". ASCII encoding turns any non-ASCII character into '?'.
            if (!string.IsNullOrEmpty(pkid))
            {
                // add Basic auth
                var credentials = Convert.ToBase64String(Encoding.ASCII.GetBytes(string.Format("pkId:{0}", pkid)));
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);
            }

        }
    }
}
