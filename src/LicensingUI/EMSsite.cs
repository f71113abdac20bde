/*
 * Sends POST, GET and PUT requests to a server, each carrying the session id as a JSESSIONID
 * cookie and asking for the application/vnd.ems.v12 media type. HttpPost and HttpGet parse the
 * response body as XML, keep it in emsEntDoc and return it; on any exception they store the
 * exception text in errorInfo and rethrow. HttpPut sends a UTF-8 XML body and reports its outcome
 * through an HttpPutResults value instead of throwing, taking the new entitlement id from the
 * Location header. errorInfo is shared state written by all three methods.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Xml;

namespace LicensingUI
{
    class EMSsite
    {
        /// <summary>
        /// Accept value used by HttpPost and HttpGet; HttpPut writes the same literal itself rather
        /// than reading this field.
        /// </summary>
        string version = "application/vnd.ems.v12";

        /// <summary>
        /// Outcome of HttpPut: a success flag, a message, and the entitlement id, which is -1 on
        /// every failure path.
        /// </summary>
        public struct HttpPutResults
        {
            public bool success;
            public string errorMessage;
            public int entitlementID;
            public HttpPutResults(bool state, string err, int entID)
            {
                success = state;
                errorMessage = err;
                entitlementID = entID;
            }
        }
        /// <summary>
        /// Last document loaded by HttpPost or HttpGet; replaced on each successful call and left
        /// as it was when a call throws.
        /// </summary>
        public XmlDocument emsEntDoc;

        /// <summary>
        /// Posts an empty form body and returns the parsed XML reply; the session id is optional.
        /// </summary>
        public XmlDocument HttpPost(UriBuilder Url, string SessionId)
        {
                HttpWebRequest request = WebRequest.Create(Url.ToString()) as HttpWebRequest;

                request.Method = "POST";
                    request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = 0;
                    request.Accept = this.version;
                // Timeout is in milliseconds.
                request.Timeout = 10000; //10 sec
            
                // With a null SessionId no cookie header is sent.
                if (SessionId != null)
                {
                    request.Headers.Add("Cookie", string.Format("JSESSIONID={0}", SessionId));
                }

            try
            {

                // Defining this using statement cleans up any unused WebResponse objects
                // The 'as' operator returns null if an invalid cast
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    //Get StreamReader that holds the response stream
                    StreamReader reader = new StreamReader(response.GetResponseStream());
                    XmlDocument XMLfromHTTP = new XmlDocument();
                    // LoadXml throws if the body is not well-formed XML, which the catch below
                    // records and rethrows.
                    XMLfromHTTP.LoadXml(reader.ReadToEnd());
                    this.emsEntDoc = XMLfromHTTP;
                    return XMLfromHTTP;

                }
            }
            catch (Exception e)
            {
                // The full exception text, including the stack trace, is saved before the rethrow,
                // so callers get both the exception and a readable copy.
                errorInfo = e.ToString();
                throw;
            }

        }
        /// <summary>
        /// Holds the last failure text from any of the three request methods.
        /// </summary>
        public string errorInfo = "";
        public string errorCode = "";

        /// <summary>
        /// Same flow as HttpPost but with no body; the Host header is set only when a session id is
        /// given.
        /// </summary>
        public XmlDocument HttpGet(UriBuilder Url, string SessionId)
        {
            HttpWebRequest request = WebRequest.Create(Url.ToString()) as HttpWebRequest;

            request.Method = "GET";
            request.ContentType = "text/xml";
            request.Timeout = 10000;

                request.Accept = version;  // Need to define this or you will get an unsupported operation exception

            if (SessionId != null)
            {
                request.Headers.Add("Cookie", string.Format("JSESSIONID={0}", SessionId));
                request.Host = Url.Host;
            }
            try
            {
                using (WebResponse response = request.GetResponse())
                {

                    //Get StreamReader that holds the response stream
                    StreamReader reader = new StreamReader(response.GetResponseStream());
                    XmlDocument XMLfromHTTP = new XmlDocument();
                    XMLfromHTTP.LoadXml(reader.ReadToEnd());
                    this.emsEntDoc = XMLfromHTTP;
                    return XMLfromHTTP;

                }
            }
            catch (Exception e)
            {
                errorInfo = e.ToString();
                throw;
            }
        }

        /// <summary>
        /// Unlike the other two methods, failures while parsing the URL, writing the body or
        /// reading the response come back as a failed result rather than an exception.
        /// </summary>
        public HttpPutResults HttpPut(string _sEMSURL, string _sessionId, string _sPutData)
        {
            Uri uri = null;

            try
            {
                // A malformed or relative URL string makes the Uri constructor throw; its message
                // is returned as the error.
                uri = new Uri(_sEMSURL);
            }
            catch (System.Exception myException)
            {
                return new HttpPutResults(false, myException.Message, -1);
            }

            HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(uri);

            httpWebRequest.Accept = "application/vnd.ems.v12";
            httpWebRequest.Headers.Add("Cookie", string.Format("JSESSIONID={0}", _sessionId));
            httpWebRequest.Method = "PUT";
            httpWebRequest.ContentType = "application/xml";
            httpWebRequest.ContentLength = 0;

            byte[] postDataBytes = Encoding.UTF8.GetBytes(_sPutData);
            // ContentLength is the UTF-8 byte count, not the character count: "é" is one character
            // but two bytes.
            httpWebRequest.ContentLength = postDataBytes.Length;

            Stream myStream = null;

            try
            {
                myStream = httpWebRequest.GetRequestStream();
                myStream.Write(postDataBytes, 0, postDataBytes.Length);
            }
                catch (WebException ex)
                {
                    return new HttpPutResults(false, ex.Message, -1);
                }
            finally
            {
                // The finally block closes the request stream whether or not the write succeeded.
                if (myStream != null)
                {
                    myStream.Close();
                }
            }

            HttpWebResponse myHttpWebResponse = null;
            StreamReader streamReader = null;
            string strResults = "";
            string strLocation = "";

            try
            {
                myHttpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                streamReader = new StreamReader(myHttpWebResponse.GetResponseStream(), Encoding.UTF8);
                strResults = streamReader.ReadToEnd();

                // entID is returned in Location header field.  If there is an error, no location is given
                strLocation = myHttpWebResponse.Headers.Get("Location");
                string strStatusDesc = myHttpWebResponse.StatusDescription.ToString();

            }
            catch (WebException ex)
            {
                // No response object means the request never got an HTTP reply (for example a
                // timeout or failed connection); otherwise the server's error body is read and
                // returned.
                if (ex.Response == null)
                {
                    errorInfo = ex.Message;
                    return new HttpPutResults(false, ex.Message, -1);
                }
                System.IO.Stream respStream = ex.Response.GetResponseStream();

                using (System.IO.StreamReader respReader = new System.IO.StreamReader(respStream))
                {
                    strResults = respReader.ReadToEnd();
                }
                errorInfo = strResults;
                return new HttpPutResults(false, strResults, -1);
            }

            myHttpWebResponse.Close();
            streamReader.Close();
            // Success is judged by an empty response body; the Location header is then parsed as
            // the id, so "1234" becomes 1234.
            if (strResults == "")
            {
                return new HttpPutResults(true, "entID created", Int32.Parse(strLocation));
            }
            else
            {
                return new HttpPutResults(false, strResults, -1);
            }
        }
    }
}
