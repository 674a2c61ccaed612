/*
 * Copies this machine's log file into the shared work folder under a per-machine name and returns
 * a status message to show, instead of throwing. It also forwards work-folder problems, with the
 * folder path added, to ReportIssueWithLog.
 */
using System;

namespace RenderBoss
{
    public class AutoReporting
    {
        public AutoReporting()
        {
        }
        static internal void ReportWorkFolderIssue(string title)
        {
            ReportIssueWithLog(title,"Folder: " + RenderBoss.Settings.workfolder);
        }
        static internal void ReportIssueWithLog(string title, string message)
        { 
        }


        internal static string copyLogToWorkFolder()
        {
            // When there is no log file, only a message is returned and the work folder is left
            // untouched.
            if (!System.IO.File.Exists(Logger.GetLogFile()))
            {
                return "There are no logs to copy.";
            }
            try
            {
                // It deletes first because File.Copy without overwrite throws if the target
                // exists.
                System.IO.File.Delete(QuaviBex.IO.FileInFolder(RenderBoss.Settings.workfolder, "Log " + MachineManager.ThisMachineName + ".txt"));
                // The target name is "Log " plus this machine's name, so each machine keeps its
                // own copy in the same folder.
                System.IO.File.Copy(Logger.GetLogFile(), QuaviBex.IO.FileInFolder(RenderBoss.Settings.workfolder, "Log " + MachineManager.ThisMachineName + ".txt"));
                return "Logs Copied to the Work Folder.";
            }catch(Exception ex)
            {
                // Any failure in the delete or the copy comes back as text rather than as an
                // exception.
                return $"Coudln't copy the Log File  - " + ex.Message;
            }
        }
    }
}
