using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using QuaviBex;

namespace RenderBoss
{
    /// <summary>
    /// A support request. While the form is filled in, it gathers the logs (this machine's log file and the
    /// machines' logs copied to the work folder) into a zip. Send uploads the request, the zip and an
    /// attachment to the support function, each as one file under blobName.
    /// </summary>
    public class SupportRequestSender
    {
        const string SupportUrl = "https://support.azurewebsites.example/api/SupportUpload?code=YOUR_FUNCTION_KEY";
        const string LocalSupportUrl = "http://localhost:7071/api/SupportUpload?";

        readonly string zipFile;

        public string blobName { get; }
        public bool filesReady { get; private set; }

        /// <summary>
        /// fileSafeDate names the upload; without it, the time and this machine's name do.
        /// </summary>
        public SupportRequestSender(string fileSafeDate)
        {
            blobName = fileSafeDate ?? DateTimeTools.UnixTime() + "-" + MachineManager.ThisMachineName;
            zipFile = IO.GetFileInAppFolder("Support " + blobName + ".zip");
            new Thread(compressLogs).Start();
        }

        void compressLogs()
        {
            var logs = new List<string> { Logger.GetLogFile() };
            try
            {
                logs.AddRange(Directory.GetFiles(RenderBoss.Settings.workfolder, "Log *.txt"));
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Finding the machines' logs in the work folder", false);
            }
            IO.CompressFiles(logs.ToArray(), zipFile);
            filesReady = true;
        }

        /// <summary>
        /// Uploads the request (with this machine's name and version), the logs when includeLogs, and the
        /// attachment when one is given. True when every upload was accepted.
        /// </summary>
        public async Task<bool> Send(string name, string email, string subject, string key, string message, bool includeLogs, string attachmentPath)
        {
            while (!filesReady) await Task.Delay(200);
            string request = JsonConvert.SerializeObject(new { name, email, subject, key, message, machine = MachineManager.ThisMachineName, version = RenderBoss.Info.Version });
            bool sent = await upload("request " + MachineManager.ThisMachineName + ".json", System.Text.Encoding.UTF8.GetBytes(request));
            if (sent && includeLogs) sent = await upload(MachineManager.ThisMachineName + " logs.zip", File.ReadAllBytes(zipFile));
            if (sent && !string.IsNullOrWhiteSpace(attachmentPath)) sent = await upload(Path.GetFileName(attachmentPath), File.ReadAllBytes(attachmentPath));
            return sent;
        }

        async Task<bool> upload(string fileName, byte[] content)
        {
            string url = (RenderBoss.Settings.useLocalHost ? LocalSupportUrl : SupportUrl + "&") + "blob=" + blobName.UrlEncode() + "&name=" + fileName.UrlEncode();
            try
            {
                using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
                using (HttpResponseMessage response = await client.PostAsync(url, new ByteArrayContent(content)))
                {
                    Logger.Add($"Support upload of {fileName}: {(int)response.StatusCode}", nameof(SupportRequestSender));
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, "Uploading " + fileName + " for support", false);
                return false;
            }
        }

        public void clear()
        {
            IO.TryDeleteFile(zipFile);
        }
    }
}
