/*
 * Sends HTTP requests to paths under a root URL with optional basic authentication and returns the
 * response body as a string. By default, failures become a message string returned in place of the
 * body, so callers cannot tell them apart by type; with throwErrors they are rethrown.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;

namespace QuaviBex.Web
{
    public class ApiCommunicator
    {
        public string user = "";
        public string key = "";
        public string rootUrl = "";
        public int globalTimeout = 5000;
        /// <summary>
        /// Overwritten on each call to SendRequest.
        /// </summary>
        HttpWebRequest request;

        public ApiCommunicator(string url, string userName, string userKey)
        {
            this.rootUrl = url;
            this.user = userName;
            this.key = userKey;
        }

        public string SendRequest(string subUrl, string json = null, string operation = "GET", int timeout = 30000, bool throwErrors = false, string contentType = "application/json; charset=utf-8", Dictionary<string, string> headers = null)
        {
            // Sets the protocol for every ServicePointManager connection in the process, not only
            // this request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            operation = operation.ToUpper();
            string result = "";
            string urlStr = this.rootUrl + subUrl;

            try
            {
                request = WebRequest.Create(urlStr) as HttpWebRequest;

                // Credentials are attached when either user or key is non-blank. When a headers
                // dictionary is given, the Authorization header is also added to it, which changes
                // the caller's dictionary and throws if that key is already present.
                if (user.Trim().Length > 0 || key.Trim().Length > 0)
                {
                    // E.g. user a and key b encode a:b as Basic YTpi.
                    string auth = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(this.user + ":" + this.key));
                    if (headers != null)
                    {
                        headers.Add("Authorization", auth);
                    }
                    Console.WriteLine("User: " + this.user + " url: " + urlStr);
                    request.Credentials = new NetworkCredential(this.user, this.key);
                }
                if (headers != null)
                {
                    foreach (var header in headers)
                    {
                        request.Headers.Add(header.Key, header.Value);
                    }
                }
                request.KeepAlive = true;
                request.Method = operation;
                request.Timeout = timeout;
                request.ContentType = contentType;
                request.ProtocolVersion = HttpVersion.Version11;
                request.UserAgent = "runscope/0.1";

                // The body is written before GetResponse. ContentLength comes from the UTF-8 byte
                // count, not the character count, so non-ASCII text is sized correctly.
                if (json != null)
                {
                    json = json.ToString();
                    byte[] byteArray = Encoding.UTF8.GetBytes(json);
                    request.ContentLength = byteArray.Length;
                    request.GetRequestStream().Write(byteArray, 0, byteArray.Length);
                }

                using StreamReader instr = new StreamReader(request.GetResponse().GetResponseStream());
                result = instr.ReadToEnd();
                return result;

            }
            catch (WebException e)
            {
                // With throwErrors false, errors come back as text holding the message and stack
                // trace, in place of the body.
                if (throwErrors)
                {
                    throw e;
                }
                result = "WebException in sendRequest " + operation + ": (" + urlStr + "): " + e.Message + "\nStack Trace:\n" + e.StackTrace;
            }
            catch (JsonReaderException e)
            {
                if (throwErrors)
                {
                    throw e;
                }
                // This message and the general one show only subUrl, while the WebException
                // message shows the full URL.
                result = string.Format("JSON Reader Error in SendRequest {0}: ({1}): {2}\nLine:{3} Position:{4} Data:{5}\nStack Trace:\n{6}", operation, subUrl, e.Message, e.LineNumber, e.LinePosition, e.Data, e.StackTrace);
            }
            catch (Exception e)
            {
                if (throwErrors)
                {
                    throw e;
                }
                result = "Exception in sendRequest " + operation + " : (" + subUrl + "): " + e.Message + "\n" + e.StackTrace;
            }
            return result;

        }
    }
}
