using QuaviBex.Web;
using Newtonsoft.Json;
using RenderBoss;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace QuaviBex
{
	public class WebTools
	{

		/// <summary>
		/// Picks RestSharp or WebRequest for Get, Post and Patch; both return ":::" plus the
		/// message on failure unless throws is set.
		/// </summary>
		private static bool USE_REST_SHARP = true;

		public static string GetUrlFriendlyEmail(string email)
		{
			return email.ToUpper().Replace("@", "a").Replace(".", "_");
		}

		public static string SendPushbulletPush(string title, string body, string token = null)
		{
			var push = new { body, title, type = "note" };
			ApiCommunicator comm = new ApiCommunicator("https://api.pushbullet.com/v2/", "", "");
			Dictionary<string, string> headers = new Dictionary<string, string>();
			// A null token still adds the header, with a null value.
			headers.Add("Access-Token", token);

			object ret = comm.SendRequest("pushes", JsonConvert.SerializeObject(push), "POST", 30000, true , "application/json; charset=utf-8", headers);

			return ret.ToString();
		}

		public static void AutoReportIssue(string Title, string Info)
		{
			// Runs on its own thread so reporting never blocks the caller; failures are only
			// logged.
			Thread t = new Thread(() =>
			{
				try
				{
					string json = JsonConvert.SerializeObject(new { Title, Info, RenderBoss.RenderBoss.Info.Version });
					Logger.Add("Error " + Title);
					string result = Post(@"https://support.azurewebsites.example/api/AutoReportedIssue?code=YOUR_FUNCTION_KEY", json, 0, true);
					// A ":::" prefix marks the error string that Post returns instead of throwing.
					if (result.StartsWith(":::"))
					{
						Logger.Add("Error: " + result);
					}
				}
				catch (Exception)
				{
					Logger.Add("Logging Issue");
				}
            });
			t.Start();
		}

		public static bool IsEmailValid(string email)
		{
			// Top-level domain parts must be 2 to 4 word characters, so longer ones such as
			// ".museum" do not match.
			Match match = Regex.Match(email, @"^([\w\+\.\-]+)@([\w\-]+)((\.(\w){2,4})+)$");
			return match.Success;
		}

		public static string RequestEmailNotification(string email, string subject, string body, bool useLocalHost = false)
		{
			string json = JsonConvert.SerializeObject(new { email, subject, body });
			string url = @"https://emailnotification.azurewebsites.example/api/RenderBossClientEmailNotification?code=YOUR_FUNCTION_KEY";
			// Local address for running the email function on this machine.
			if (useLocalHost) url = "http://localhost:7071/api/RenderBossClientEmailNotification";
			return Post(url, json, 10000);
		}


		public static void OpenLink(string linkName, string bookmark = null)
		{
			string bookmarkAppend = "";
			if (!string.IsNullOrWhiteSpace(bookmark))
			{
				bookmarkAppend = "&bookmark=" + bookmark;
			}
			// The name and bookmark go into the query string without URL encoding.
			Process.Start("https://linkredirection.azurewebsites.example/api/LinkRedirection?code=YOUR_FUNCTION_KEY&name=" + linkName + bookmarkAppend);
		}

		public static string TextToHtml(string txt)
		{
			txt = txt.Replace("\r\n", "<br>");
			txt = txt.Replace("\r", "<br>");
			txt = txt.Replace("\n", "<br>");
			txt = "<html><body>" + txt + "</body></html>";
			return txt;
		}

		public static async Task<double> TestInternetSpeed()
		{
			//Create the web request for a 3 MB file
			HttpWebRequest requestFile;
			try
			{
				requestFile = WebRequest.Create(@"https://www.downloads.example/software/3mb.txt") as HttpWebRequest;
				// The 5 second timeout covers getting the response headers only.
				requestFile.Timeout = 5000;
				DateTime start = DateTime.Now;
				if (RenderBoss.RenderBoss.Exiting) return 0;
				WebResponse resp = await requestFile.GetResponseAsync();
				using (Stream body = resp.GetResponseStream()) await body.CopyToAsync(Stream.Null);
				if (RenderBoss.RenderBoss.Exiting) return 0;
				double elapsedMillis = (DateTime.Now - start).TotalMilliseconds;
				// The time to download the whole body is measured, so this is kilobytes per
				// millisecond for 3000 KB, e.g. 1500 ms gives 2.
				return 3000 / elapsedMillis;
			}
			catch (Exception)
			{

			}
			return 0;


		}

		public static string GetPublicIP()
		{
			try
			{
				var request = WebRequest.Create("http://checkip.dyndns.org");
				request.Timeout = 5000;
				var response = request.GetResponse();
				var stream = response.GetResponseStream();
				var sr = new StreamReader(stream);
				// Takes the text after the first ':', drops one leading space, and stops at the
				// next '<'.
				string externalIP = sr.ReadToEnd().Trim().Split(':')[1].Substring(1).Split('<')[0];
				return externalIP ?? "";
			}
			catch (Exception)
			{

			}
			return "";
		}

		public static string ReadText(string url)
		{
			try
			{
				HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
				request.Timeout = 10000;
				HttpWebResponse response = request.GetResponse() as HttpWebResponse;

				string content = "";

				using (Stream stream = response.GetResponseStream())
				{
					content = new StreamReader(response.GetResponseStream()).ReadToEnd();
				}



				return content;
			}
			catch (WebException ex)
			{
				// Only WebException is caught; other errors reach the caller.
				return null;
			}
		}

		public static object ReadJson(string url)
		{
			try
			{
				HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
				request.ContentType = "application/json: charset-utf-8";
				HttpWebResponse response = request.GetResponse() as HttpWebResponse;

				string content = "";

				using (Stream stream = response.GetResponseStream())
				{
					content = new StreamReader(response.GetResponseStream()).ReadToEnd();
				}

				return JsonConvert.DeserializeObject<object>(content);

			}
			catch (WebException ex)
			{
				return null;
			}
		}

		public static string Get(string url, int timeout = 0, bool throws = false)
		{
			if(USE_REST_SHARP)
			{
				return Get_RestSharp(url, timeout, throws);
			}
			return Get_WebRequest(url,timeout,throws);
		}

		public static string Post(string url, string json, int timeout=0, bool throws = false)
		{

			if (USE_REST_SHARP)
			{
				return Post_RestSharp(url,json,timeout,throws);
			}
			return Post_WebRequest(url, json, timeout, throws);

		}

		public static string Patch(string url, string json, int timeout = 0, bool throws = false)
		{
			if (USE_REST_SHARP)
			{
				return Patch_RestSharp(url, json, timeout, throws);
			}
			return Patch_WebRequest(url, json, timeout, throws);
		}

		//Networking using RestSharp

		private static string Get_RestSharp(string url, int timeout = 0, bool throws = false)
		{
			try
			{
				RestClient restClient = new RestClient(url);
				RestRequest request = new RestRequest(Method.GET);
				// Zero or a negative timeout keeps the library default.
				if (timeout > 0)
				{
					request.Timeout = timeout;
				}
				// Strips the outer quotes and unescapes \" so a JSON string reply reads as plain
				// text.
				string resp = restClient.Get(request).Content.Trim('\"').Replace("\\\"", "\"");
				return resp;

			}
			catch (Exception ex)
			{
				// "throw ex" resets the stack trace to this method.
				if (throws) throw ex;
				Logger.LogError(ex, "GET", true);
				return ":::" + ex.Message;
			}
		}

		private static string Post_RestSharp(string url, string json, int timeout = 0, bool throws = false)
		{
			try
			{
				RestClient restClient = new RestClient(url);
				RestRequest request = new RestRequest("", DataFormat.Json);
				request.Body = new RequestBody("application/json", "body", json);

				if (timeout > 0)
				{
					request.Timeout = timeout;
				}

				string resp = restClient.Post(request).Content.Trim('\"').Replace("\\\"", "\"");
				return resp;

			}
			catch (Exception ex)
			{
				if (throws) throw ex;
				Logger.LogError(ex, "POST", true);
				return ":::" + ex.Message;
			}
		}

		private static string Patch_RestSharp(string url, string json, int timeout = 0, bool throws = false)
		{
			try
			{
				RestClient restClient = new RestClient(url);
				RestRequest request = new RestRequest("", DataFormat.Json);
				request.Body = new RequestBody("application/json", "body", json);

				if (timeout > 0)
				{
					request.Timeout = timeout;
				}

				string resp = restClient.Patch(request).Content.Trim('\"').Replace("\\\"", "\"");
				return resp;

			}
			catch (Exception ex)
			{
				if (throws) throw ex;
				Logger.LogError(ex, "PATCH", true);
				return ":::" + ex.Message;
			}
		}

		//Networking using WebRequest (Backup)

		private static string Get_WebRequest(string url, int timeout = 0, bool throws = false)
		{
			try
			{
				WebRequest request = WebRequest.CreateHttp(url);
				if (timeout > 0)
				{
					request.Timeout = timeout;
				}
				request.Method = "GET";
				WebResponse response = request.GetResponse();
				StreamReader reader = new StreamReader(response.GetResponseStream());
				return reader.ReadToEnd();
			}
			catch (WebException ex)
			{
				if (throws) throw ex;
				Logger.LogError(ex, "GET", true);
				return ":::" + ex.Message;
			}
		}

		private static string Post_WebRequest(string url, string json, int timeout = 0, bool throws = false)
		{
			try
			{
				WebRequest request = WebRequest.CreateHttp(url);
				if (timeout > 0)
				{
					request.Timeout = timeout;
				}
				request.Method = "POST";
				request.ContentType = "application/json";

				byte[] byteArray = Encoding.UTF8.GetBytes(json);

				request.ContentLength = byteArray.Length;

				request.GetRequestStream().Write(byteArray, 0, byteArray.Length);
				WebResponse response = request.GetResponse();
				StreamReader reader = new StreamReader(response.GetResponseStream());
				return reader.ReadToEnd();
			}
			catch (WebException ex)
			{
				if (throws) throw ex;
				Logger.LogError(ex, "POST", true);
				return ":::" + ex.Message;
			}
		} 

		private static string Patch_WebRequest(string url, string json, int timeout = 0, bool throws = false)
		{
			try
			{
				WebRequest request = WebRequest.CreateHttp(url);
				request.Method = "PATCH";
				request.ContentType = "application/json";

				byte[] byteArray = Encoding.UTF8.GetBytes(json);

				request.ContentLength = byteArray.Length;
				// Timeout is set after ContentLength here, but before the request stream is opened
				// as with POST.
				if (timeout > 0)
				{
					request.Timeout = timeout;
				}
				request.GetRequestStream().Write(byteArray, 0, byteArray.Length);
				WebResponse response = request.GetResponse();
				StreamReader reader = new StreamReader(response.GetResponseStream());
				return reader.ReadToEnd();
			}
			catch (WebException ex)
			{
				if (throws) throw ex;
				Logger.LogError(ex, "PATCH", true);
				return ":::" + ex.Message;
			}
		}

	}
}
