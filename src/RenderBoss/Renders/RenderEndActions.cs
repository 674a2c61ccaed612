/*
 * Holds the steps run when a render ends, each working on RenderBoss.CurrentJob. They log the
 * job's state, write HTML notes and an analysis table for the report, count missing output files,
 * read error counts from the AE console log and launch a configured program.
 * EndOfRender_ParseErrors fills errorsReportedByAe and softErrors, and
 * EndOfRender_CountMissingFiles adds warning lines. EndOfRenderStatusCalculator reads both when it
 * picks the final status, so these steps have to run before it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.IO;

using System.Text.RegularExpressions;

using QuaviBex;

namespace RenderBoss.Renders
{
    public class RenderEndActions : SelfLogging
    {
        /// <summary>
        /// Read again on every access; EndOfRender_AddAnalysisDetailsHtml takes its own job
        /// parameter, which hides this property inside that method.
        /// </summary>
        static RenderJob currentRender => RenderBoss.CurrentJob;

        /// <summary>
        /// forcedExit is only logged here and changes nothing.
        /// </summary>
        internal static void EndOfRender_Log(bool forcedExit)
        {

            Log("RENDER FINISHED: " + "'" + currentRender.getName() + "'");

            Log(string.Format("- AE Executed: {0} ({1})", currentRender.aeExecuted, currentRender.bossInfoLocal.aeExeInUse));
            Log("- forcedExit: " + forcedExit);
            Log("- Current render stopped: " + currentRender.stopped);
            Log("- Main Thread Active: " + RenderThreadManager.IsProcessActive(RenderBoss.ThreadManager.getMainRenderThread()));
            Log("- Is Last Machine Rendering: " + currentRender.isLastMachineRendering);
        }



        /// <summary>
        /// Rebuilds renderNotes from scratch. When the project file exists, the note points to the
        /// renderer install; otherwise the note text is replaced by a not-found explanation. For
        /// remote renders, the sync causes come first; the general causes are always listed.
        /// </summary>
        internal static void EndOfRender_AddNotesForReport()
        {

            currentRender.renderNotes = "<p>";
            if (currentRender.aepFileExists)
            {
                // A render sent from another machine points to matching that machine's After
                // Effects version, and the message text quotes its name; a local render points to
                // the renderer install.
                if (!currentRender.bossInfoLocal.sourceMachine.Equals(MachineManager.ThisMachineName, StringComparison.OrdinalIgnoreCase))
                {

                    currentRender.renderNotes +=
                        "There was a problem running the After Effects renderer. " +
                        "Make sure this computer has installed the same version of After Effects as in the machine that sent the render (" + currentRender.bossInfoLocal.sourceMachine + ").";
                }
                else
                {
                    currentRender.renderNotes += "There was a problem running the After Effects renderer. Make sure it's properly installed and updated.";
                }
            }
            else
            {


                currentRender.renderNotes = "The After Effects project file was not found (" +
                    currentRender.bossInfoLocal.aepFilepath + "). Here are the most common causes of this error:<br/>";

                if (currentRender.isRemoteRender)
                {
                    currentRender.renderNotes +=
                    "<br/>   -The file from a remote computer (in this case " + currentRender.bossInfoLocal.sourceMachine +
                    ") could not be matched in the local network. Here's what you can do:";

                    currentRender.renderNotes +=
                        "<br/>             -Make sure your syncing app (Dropbox, Google Drive, Resilio Sync, etc) is on for both the Work Folder and the folder where your media and project is (if they're different)";
                    currentRender.renderNotes +=
                        "<br/>             -Make sure you're not syncing other files. " + RenderBoss.Info.Name + " automatically waits accordingly to the size of the file " +
                        "and the speed of your connection, but if the syncing app is too busy, it might not be enough time. Wait until all your files are synced before " +
                        "sending new renders.";
                    currentRender.renderNotes += "<br/>             -Make sure the folder structures match. " + RenderBoss.Info.Name + " automatically looks for a match to the aep sent from your remote computer " +
                            "based on the drives you have connected and folders you've used in the past to render. " +
                            "If that's not working you can try specifying the matching folders in the After Effects extension, before sending the render. "
                            + "For example if in your remote computer your projects are in D:\\Projects but at home they are in \\server\\Projects, "
                            + "you can input those two folders and " + RenderBoss.Info.Name + " will look there first.";

                    currentRender.renderNotes += "<br/>             -Make sure your syncing app is placing the files on a folder accessible by this machine (and all the others you want to use to render).";
                    currentRender.renderNotes += "<br/><br/>   -Other common causes not related to remote rendering could be:";
                }
                currentRender.renderNotes += "<br/>        -The file is not accessible to this machine on the network. " +
                "Make sure the After Effects project is saved in a Network Folder that this machine has access and permissions to read.";
                currentRender.renderNotes += "<br/>        -Make sure the file is not being deleted by an external application. This is less common, but sometimes syncing apps, backup apps, etc. Can change file names and even delete files automatically.";
            }

            currentRender.renderNotes += "</p>";

            // A stopped job with missing effects gets notes holding only the effect list, which
            // replaces everything built above; each name is stripped of symbols and becomes an
            // <li> entry.
            if (currentRender.stopped &&
                 currentRender.missingEffects.Count > 0 &&
                    !currentRender.renderNotes.Contains("<h3>Missing Effects:</h3>"))
            {
                currentRender.renderNotes = "<h3>Missing Effects:</h3>";
                currentRender.renderNotes += "<ul>";
                foreach (AEEffect effect in currentRender.missingEffects)
                {
                    currentRender.renderNotes += "<li>" + TextTools.RemoveNonAlphanumericAndSymbols(effect.name);
                }
                currentRender.renderNotes += "</ul>";
            }
        }

        /// <summary>
        /// Counts what is still missing on disk through countUnfinishedFrames and returns that
        /// analysis, or logs and returns null when there is none. When the missing-video list
        /// exists, videosFound is recomputed as totalVideos minus that list's count.
        /// </summary>
        internal static OutputFileCountResult EndOfRender_CountMissingFiles(bool addWarning = true)
        {
            var analysis = currentRender.countUnfinishedFrames(false);
            if (analysis == null)
            {
                Logger.Add("ERROR OutputFileResults is null", Logger.print_renderFinish);
                return null;
            }

            long missingFrames = analysis.totalFrames - analysis.framesFound;
            int missingVideos = 0;
            if (analysis?.videosMissing != null)
            {
                missingVideos = analysis.videosMissing.Count;
                analysis.videosFound = analysis.totalVideos - missingVideos;
            }
            // Missing videos trigger the report only when finalVideoProcessing is 0, while missing
            // frames always do. For example, 100 frames with 97 found and 2 videos missing under
            // final video processing gives 3 missing frames; with addWarning set, both 'Missing
            // Video File' lines and 'Missing Frames: 3' go into linesWithWarnings.
            if (missingFrames > 0 || (currentRender.bossInfoLocal.finalVideoProcessing == 0 && missingVideos > 0))
            {

                string missingFileReport = $"Files missing - Frames: {missingFrames}  Videos: {missingVideos}";
                Logger.Add($"WARNING: {missingFileReport} - Attached to render log: {addWarning}");
                if (addWarning)
                {
                    if (missingVideos > 0)
                    {
                        foreach (var videoFile in analysis.videosMissing)
                        {
                            currentRender.linesWithWarnings.Add("Missing Video File: " + videoFile.filepath);
                        }
                    }

                    if (missingFrames > 0)
                    {

                        currentRender.linesWithWarnings.Add($"Missing Frames: {missingFrames}");
                    }
                }
            }
            return analysis;
        }


        internal static void EndOfRender_ParseErrors()
        {
            // 'logged one error' or any 'After Effects error:' sets the count to 1 and skips the
            // numbered match entirely.
            if (Regex.IsMatch(currentRender.aeConsoleLog, "logged one error", RegexOptions.IgnoreCase) ||
               Regex.IsMatch(currentRender.aeConsoleLog, "After Effects error:", RegexOptions.IgnoreCase))
            {
                currentRender.outputAnalysis.errorsReportedByAe = 1;
            }
            else
            {
                // 'logged 12 errors' splits into 'logged', '12', 'errors', and the second word
                // parses to 12. With no match at all, errorsReportedByAe keeps its previous value.
                Match errorMatch = Regex.Match(currentRender.aeConsoleLog, "logged \\d+ errors", RegexOptions.IgnoreCase);

                if (errorMatch.Success)
                {
                    try
                    {
                        currentRender.outputAnalysis.errorsReportedByAe = Int32.Parse(errorMatch.Value.Split(' ')[1]);
                    }
                    catch (Exception)
                    {
                        Log("Couldn't parse number from match " + errorMatch.Value);
                    }
                }
            }
            // Soft errors are file messages matched case-sensitively: a failed delete, a missing
            // or named .aecache file, or any text ending in ' could not be found.'. With soft
            // errors set, errors on a machine that is not the last rendering do not make the
            // status Error.
            currentRender.softErrors =
                        currentRender.aeConsoleLog.Contains("Unable to delete existing file")
                        || currentRender.aeConsoleLog.Contains(".aecache.tmp' could not be found")
                        || currentRender.aeConsoleLog.Contains(".aecache'")
                        || currentRender.aeConsoleLog.Contains("' could not be found.");
        }

        /// <summary>
        /// Appends the job's summary table to analysisHtml: one header row, and one row with the
        /// source machine, render machines, time added, time finished and duration. A null job adds
        /// nothing.
        /// </summary>
        internal static void EndOfRender_AddAnalysisDetailsHtml(RenderJob currentRender)
        {
            if (currentRender == null)
                return;

            long secondsLast = (long)(currentRender.getTimeFinished() - currentRender.getTimeStarted()).TotalSeconds - 12; // Report can't be calculated before AfterRender operations

            string durationString = "";
            // For example, a 90 s span gives 78 s, formatted through SecondsToHumanReadable with 2
            // passed. A result of 0 or less leaves the cell empty and logs the raw times.
            if (secondsLast > 0)
                durationString = DateTimeTools.SecondsToHumanReadable(secondsLast, 2);
            else
                Logger.Add("Render Duration: " + secondsLast + "  " + currentRender.getTimeFinished().ToString() + " - " + currentRender.getTimeStarted().ToString());

            // ************************************
            // ADD LINK FOR RENDER MACHINES
            string renderMachines = MachineManager.ThisMachineName + "<br/>";
            if (currentRender != null)
            {
                // This machine is always listed first, without a link. Each other machine with a
                // non-null machine entry that is not RenderBoss.thisMachine gets a link to its
                // copy of the report: '../' plus the URL-encoded 'name/job.html', reusing the
                // .jboss file name with .html.
                List<RenderJobStatus> possiblyUsedMachines = currentRender.getAllMachinesUsingFile(true);

                foreach (RenderJobStatus machineUsedRender in possiblyUsedMachines)
                {
                    // ADD MACHINES THAT ARE ACTUALLY CONTRIBUTING TO RENDERING (NOT NULL STATUS)
                    if (machineUsedRender?.machine != null)
                        if (!machineUsedRender.machine.IsSameMachine(RenderBoss.thisMachine))
                        {

                            var fileName = new FileInfo(currentRender.filepath).Name.Replace(".jboss", ".html");

                            string urlPath = machineUsedRender.machineName.ToLower() + "/" + fileName;
                            urlPath = TextTools.UrlEncode(urlPath);
                            renderMachines +=
                            "<a href =\"../" + urlPath + "\">" + machineUsedRender.machineName + "</a><br/>";
                        }
                }
            }
            // ************************************
            currentRender.analysisHtml.Add("<table>" +
                "<tr>" +
                "<td>" + "<strong>" + "Source Machine" + "<strong>" + "</td>" +
                "<td>" + "<strong>" + "Render Machine(s)" + "<strong>" + "</td>" +
                "<td>" + "<strong>" + "Time Added" + "<strong>" + "</td>" +
                "<td>" + "<strong>" + "Time Finished" + "<strong>" + "</td>" +
                "<td>" + "<strong>" + "Render Time" + "<strong>" + "</td>" +
                "</tr>");

            // The source machine links to its node page, rendernode_ plus the lowercased,
            // URL-encoded name plus .html, one folder up.
            currentRender.analysisHtml.Add(
                " <tr>" +
                "<td>" + "<a href=\"../rendernode_" + currentRender.bossInfoLocal.sourceMachine.ToLower().UrlEncode() + ".html" + "\">" + currentRender.bossInfoLocal.sourceMachine.Capitalize(false) + "</a>" + "</td>" +
                "<td>" + renderMachines + "</td>" +
                "<td>" + currentRender.getTimeAdded() + "</td>" +
                "<td>" + currentRender.getTimeFinished() + "</td>" +
                "<td>" + durationString + "</td>" +
                "</tr>"
                );
            currentRender.analysisHtml.Add(" </table>");

        }

        internal static void EndOfRender_ProcessStats()
        {
        }

        internal static void EndOfRender_TryUpdateWebReport()
        {
            int numTries = 0;
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    numTries++;
                    if (numTries == 1)
                    {
                        Log("Update Reports - NOT IMPLEMENTED YET");
                        numTries--;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    LogError(ex, i.ToString() + ". Error updating web after finishRender() ");
                    Thread.Sleep(2000);
                }
            }
        }

        /// <summary>
        /// Runs the program in executeAfterRender, adding executeAfterRenderArgs when set, and does
        /// not wait for it to finish. A failure to start is logged and the render end continues;
        /// nothing happens when no path is set.
        /// </summary>
        internal static void ExecutePostRenderAction()
        {
            string executeAfterPath = RenderBoss.Settings.executeAfterRender;
            if (!String.IsNullOrWhiteSpace(executeAfterPath))
            {
                try
                {
                    Process proc = new Process();
                    proc.StartInfo.FileName = executeAfterPath;

                    if (!String.IsNullOrWhiteSpace(RenderBoss.Settings.executeAfterRenderArgs))
                    {
                        proc.StartInfo.Arguments = RenderBoss.Settings.executeAfterRenderArgs;
                    }
                    Log("Executing Post-Render Action: " + executeAfterPath + " Args: " + RenderBoss.Settings.executeAfterRenderArgs);
                    proc.Start();
                }
                catch (Exception e)
                {
                    Logger.LogError(e, "Post-Render Action");
                }
            }
        }
    }
}
