/*
 * Decides the final status of a finished render job, along with the notification, sound and report
 * link that go with it. calculateAll runs calculateBasicStatus, which tries the checks in a fixed
 * priority and returns the first non-null result: Error, Warning, Stopped, no machines for video,
 * then Success. Errors and warnings are checked only when the job was not stopped. The checks read
 * counts and flags already filled on the RenderJob, such as linesWithErrors, errorsReportedByAe,
 * softErrors and aeConsoleLog, and the text helpers pull a short message out of that console log.
 * calculateAll then addresses the notification to the source machine and removes or restores it
 * depending on how the render was stopped.
 */
using QuaviBex;
using System;
using System.IO;
using System.Linq;

namespace RenderBoss.Renders
{
    internal class EndOfRenderStatusCalculator :SelfLogging
    {
        /// <summary>
        /// The job being judged; the calculator writes to it only through outputAnalysis.analyze
        /// and the no-machines flags.
        /// </summary>
        RenderJob render;

        internal EndOfRenderStatusCalculator(RenderJob render)
        {
            this.render = render;

        }

        private EndOfRenderResult checkForErrors()
        {
            // Errors count when this is the last machine rendering or the log had no soft errors,
            // and always count when AE never ran. For example, soft errors on a machine that is
            // not last, with 2 error lines, give no Error here, and the job falls through to the
            // warning check.
            bool shouldAnalyze = render.isLastMachineRendering;
            bool hasErrors = render.linesWithErrors.Count > 0 || render.outputAnalysis.errorsReportedByAe > 0;
            bool noSoftErrors = !render.softErrors;

            if (
                        (shouldAnalyze || noSoftErrors) && hasErrors
                        ||
                        (!render.aeExecuted)
                        )
            {
                EndOfRenderResult error = new EndOfRenderResult("Error");
                error.soundAction = RemoteActionsManager.RenderErrorSoundAction;

                if (render.bossInfoLocal.notifyErrors)
                    error.notification = new NotificationInfo();

                if (render.aeExecuted)
                {
                    // The larger of the two counts is reported, so 3 parsed lines with 5 errors
                    // logged by AE gives 'Render had 5 errors'.
                    int errors = Math.Max(render.linesWithErrors.Count, render.outputAnalysis.errorsReportedByAe);
                    error.reason = $"Render had {errors} errors";

                    log($"Error Lines: {render.linesWithErrors.Count}  Frame File Errors:{render.outputAnalysis.errorsReportedByAe}");

                    if (error.notification != null)
                    {
                        error.notification.icon = (int)MessageBox.TrayIcon.Error;

                        // When error text is found in the console log it becomes the message;
                        // otherwise the message is generic and titled with this machine's name.
                        string errStr = parseErrorText();

                        if (string.IsNullOrWhiteSpace(errStr))
                        {
                            error.notification.title = MachineManager.ThisMachineName;
                            error.notification.message = $"AE produced error(s) rendering {render.getPrettyName()}. See the report for more info.";
                        }
                        else
                        {
                            error.notification.title = "Error - " + render.getPrettyName();
                            error.notification.message = errStr;
                        }
                    }

                }
                else
                {
                    // AE did not run. The message depends on the case: the project file exists
                    // (the renderer could not start), the render came from another machine (sync),
                    // this machine sent it (the file was removed locally), or none of these
                    // (access).
                    error.reason = $"AE could not execute";
                    if (error.notification != null)
                    {
                        error.notification.title = render?.getPrettyName();

                        if (render.aepFileExists)
                        {
                            error.notification.message = $"{MachineManager.ThisMachineName} couldn't start After Effects. Make sure the correct version is installed or try restarting the machine.";
                        }
                        else if (render.isRemoteRender)
                        {
                            error.notification.message = $"{MachineManager.ThisMachineName} couldn't find the After Effects Project. Make sure it's syncing correctly.";
                        }
                        else if (render.bossInfoLocal.sourceMachine.Equals(MachineManager.ThisMachineName, StringComparison.OrdinalIgnoreCase))
                        {
                            error.notification.message = $"Couldn't find the After Effects Project. Make sure it wasn't deleted by another app.";
                        }
                        else
                        {
                            error.notification.message = $"{MachineManager.ThisMachineName}  couldn't find the After Effects Project. Make sure it has access to it.";
                        }
                    }
                }
                
                log($"Status set to Error. Error Lines:{render.linesWithErrors.Count} Errors:{render.outputAnalysis.errorsReportedByAe} AE Executed:{render.aeExecuted} Soft Errors:{render.softErrors} Last Machine Rendering:{render.isLastMachineRendering}");
                return error;
            }
            return null;

        }

        private EndOfRenderResult checkForWarnings()
        {
            // WARNING is matched case-sensitively and counts only if its last occurrence comes
            // after the last 'aerender version', so warnings printed before the latest renderer
            // start are skipped. With no version line, lastAe is -1 and any warning counts.
            bool WPresent = render.aeConsoleLog.Contains("WARNING");
            if (WPresent)
            {
                int lastW = render.aeConsoleLog.LastIndexOf("WARNING");
                int lastAe = render.aeConsoleLog.LastIndexOf("aerender version");
                if (lastW < lastAe)
                {
                    WPresent = false;
                }
            }
            int warnings = 0;
            int framesWarnings = 0;
            // Either count stays 0 when reading it throws, for example when the analysis results
            // are null.
            try
            {
                 framesWarnings = render.outputAnalysis.results.framesWithWarnings.Count;
            }
            catch (Exception)
            {
            }
            try
            {
                warnings = render.linesWithWarnings.Count;
            }
            catch (Exception)
            {
            }
            

            bool hasWarn = warnings > 0 || framesWarnings > 0 ;

            // With no counted warnings, a console warning alone still counts. It does not count
            // when there are soft errors, or when the proxy work-area message appears while
            // FramesMM is above 0.
            if (!hasWarn)
            {
                hasWarn = WPresent && !render.softErrors
                && (render.isLastMachineRendering
                  || !render.softErrors)
                && !(render.aeConsoleLog.Contains(
                        "Current work area settings will cause the proxy to be out of sync with the original.")
                       && render.FramesMM > 0);
            }


            EndOfRenderResult resultWarn = null;

            if (hasWarn)
            {
                // The warning result carries the warning sound. A notification is built only when
                // notifyErrors is set, and it is titled 'Finished with Warnings' only when warning
                // text could be extracted.
                resultWarn = new EndOfRenderResult("Warning", null, render.isLastMachineRendering);
                resultWarn.soundAction = RemoteActionsManager.RenderWarningSoundAction;

                if (render.bossInfoLocal.notifyErrors)
                {
                    string errWarnStr = parseWarningText();
                    resultWarn.notification = new NotificationInfo();

                    if (string.IsNullOrWhiteSpace(errWarnStr))
                    {
                        resultWarn.notification.title = MachineManager.ThisMachineName;
                        resultWarn.notification.message = $"Warning(s) produced rendering {render.getPrettyName()}. See the report for more info.";
                    }
                    else
                    {
                        resultWarn.notification.title = "Finished with Warnings";
                        resultWarn.notification.message = render.getPrettyName() + " | " + errWarnStr;
                    }
                    resultWarn.notification.icon = (int)MessageBox.TrayIcon.Warning;
                }
            }

            return resultWarn;
        }

        /// <summary>
        /// Reached directly for stopped jobs, which skip the error and warning checks. A 'Missing
        /// …' reason is added only when assets are missing and the user did not stop the render.
        /// </summary>
        private EndOfRenderResult checkStopped()
        {
            if (render.stopped)
            {
                log($"Settings Status as Stopped (1) Stopped: {render.stopped}  Errors: {render.outputAnalysis.errorsReportedByAe}");
                EndOfRenderResult resultStopped = new EndOfRenderResult("Stopped");
                if (render.isMissingAssets() && !render.stoppedByUser)
                {
                    string shortMissingList = render.getShortMissingAssetList(false);
                    if (!string.IsNullOrWhiteSpace(shortMissingList))
                    {
                        resultStopped.reason = $"Missing " + shortMissingList;
                    }
                }
                if (render.bossInfoLocal.notifyErrors)
                {
                    resultStopped.notification = new NotificationInfo();
                    resultStopped.notification.title = MachineManager.ThisMachineName + " Stopped";
                    // When missing effects did not cause the stop, the message is just the job
                    // name. Otherwise the last machine names the count and the job, and plays the
                    // error sound unless the user stopped it. Other machines give only the count,
                    // with a 'This Machine Stopped' title when this machine is the source.
                    if (render.missingEffects.Count == 0 || !render.bossInfoLocal.stopOnMissingEffects)
                        resultStopped.notification.message = render.getPrettyName() ?? "";
                    else if (render.isLastMachineRendering)
                    {
                        resultStopped.notification.message = $"{render.missingEffects.Count} missing effect(s) for {render.getPrettyName()}";
                        if (!render.stoppedByUser)
                            resultStopped.soundAction = RemoteActionsManager.RenderErrorSoundAction;
                    }
                    else
                    {
                        resultStopped.notification.message = $"{render.missingEffects.Count} missing effect(s)";
                        if (render.bossInfoLocal.sourceMachine.Equals(MachineManager.ThisMachineName, StringComparison.OrdinalIgnoreCase))
                            resultStopped.notification.title = "This Machine Stopped";

                    }
                }
                return resultStopped;
            }
            return null;
        }
        /// <summary>
        /// On the last machine, finished frames (FramesMM above 0) with expected outputs but an
        /// empty distributor result array mean no machine could build the video, so
        /// noMachinesForVideoConversion and stopped are both set. checkStopped has already run by
        /// then, so this method returns the Stopped result itself, unless a video was found.
        /// </summary>
        private EndOfRenderResult checkIfNoMachinesForVideo()
        {
            if (render.isLastMachineRendering && render?.videoDistributor?.allResults != null )
            {
                if (render.FramesMM > 0 && render.videoDistributor.allResults.Length == 0 && render.bossInfoLocal.outputCount > 0)
                {

                   render.noMachinesForVideoConversion = true;
                    render.stopped = true;
                }
            }

            // This is reported only when no final video was found, or no analysis counted any.
            if (render.noMachinesForVideoConversion && (render.outputAnalysis.results?.videosFound ?? 0) == 0)
            {
                EndOfRenderResult resultStopped = new EndOfRenderResult("Stopped");
                resultStopped.reason = "No machines for video conversion";
                log($"No machine available for frames. All Results: {render.videoDistributor.allResults.Length}  Output Count:{render.bossInfoLocal.outputCount}");
                resultStopped.notification = new NotificationInfo();
                resultStopped.notification.title = "Render Stopped";
                resultStopped.notification.message = "Frames finished but no machines were available to create the final video. Set at least one to 'Always' or 'When Needed' and try again.";

                resultStopped.notification.icon = (int)MessageBox.TrayIcon.Warning;

                resultStopped.soundAction = RemoteActionsManager.RenderErrorSoundAction;


                return resultStopped;
            }
            return null;
        }
        private EndOfRenderResult getSuccessResult()
        {
            // The success notification is built only on the last machine with notifyRenderDone
            // set, and is titled for Adobe Media Encoder when finalVideoProcessing is above 0;
            // other machines return a bare Success.
            EndOfRenderResult result = new EndOfRenderResult("Success");
            if ( render.bossInfoLocal.notifyRenderDone && render.isLastMachineRendering)
            {
                NotificationInfo notification = new NotificationInfo();
                notification.title = "Render Finished";
                if (render.bossInfoLocal.finalVideoProcessing > 0)
                {
                    notification.title = "Render sent to Adobe Media Encoder.";
                }
                notification.message = render.getPrettyName();
                result.soundAction = RemoteActionsManager.RenderFinishedSoundAction;
                result.notification = notification;
            }
            return result;
        }

        /// <summary>
        /// Takes the first 'error:' in the console log, in any case. It falls back to the first
        /// bare 'error' when there is none or the label reaches the end of the trimmed log. It
        /// returns the text from after the label up to the next newline. For example, 'After
        /// Effects error: Out of memory' followed by a newline gives 'Out of memory' before symbol
        /// stripping; with no newline after the label, the result is empty.
        /// </summary>
        private string parseErrorText()
        {
            string errText = string.Empty;
            string label = "error:";
            int errorInd = render.aeConsoleLog.IndexOf(label, StringComparison.OrdinalIgnoreCase);
            if (errorInd < 0 || (errorInd + label.Length) >= render.aeConsoleLog.Trim().Length)
            {
                label = "error";
                errorInd = render.aeConsoleLog.IndexOf(label, StringComparison.OrdinalIgnoreCase);
            }
            if (errorInd != -1 && errorInd + label.Length < render.aeConsoleLog.Length)
            {
                int endIndex = render.aeConsoleLog.IndexOf(Environment.NewLine, errorInd);
                if (endIndex != -1)
                {
                    errText = render.aeConsoleLog.Substring(errorInd + label.Length, endIndex - (errorInd + label.Length));
                }
                errText = errText.Trim();
                errText = errText.RemoveNonAlphanumericAndSymbols();

            }

            return errText;


        }

        /// <summary>
        /// Unlike the error text, this uses the last 'WARNING:', and only if it comes after the
        /// last 'aerender version'. The end is the next PROGRESS, or an earlier '---', otherwise
        /// the next 0x01, newline or last character. For example, 'WARNING: Missing Footage: a.png
        /// --- PROGRESS' yields 'Missing Footage: a.png' before stripping and capitalizing.
        /// </summary>
        private string parseWarningText()
        {

            string errWarnStr = "";

            // PARSING TEXT
            string label = "WARNING:";
            int lastWarning = render.aeConsoleLog.LastIndexOf(label, StringComparison.OrdinalIgnoreCase);
            int lastVersThisJob = render.aeConsoleLog.LastIndexOf("aerender version");
            if (lastWarning != -1 && (lastWarning + label.Length) < render.aeConsoleLog.Length && lastVersThisJob < lastWarning)
            {

                int endIndex = render.aeConsoleLog.IndexOf("PROGRESS", lastWarning);
                int dashIndex = render.aeConsoleLog.IndexOf("---", lastWarning);
                // '---' replaces the PROGRESS end only when PROGRESS was found and the dashes come
                // first.
                if (dashIndex < endIndex && dashIndex > 0)
                {
                    endIndex = dashIndex;
                }

                if (endIndex == -1)
                {
                    endIndex = render.aeConsoleLog.IndexOf('\x0001', lastWarning);
                }

                if (endIndex == -1)
                {
                    endIndex = render.aeConsoleLog.IndexOf(Environment.NewLine, lastWarning);
                }
                if (endIndex == -1)
                {
                    endIndex = render.aeConsoleLog.Length - 1;
                }

                if (endIndex != -1 && endIndex < render.aeConsoleLog.Length)
                {
                    errWarnStr = render.aeConsoleLog.Substring(lastWarning, endIndex - lastWarning);
                }

                // The label is cut only when more text than the label remains, so a bare
                // 'WARNING:' is kept unchanged.
                if (errWarnStr.Trim().Length > label.Length)
                {
                    errWarnStr = errWarnStr.Substring(label.Length).Trim();
                }
                errWarnStr = errWarnStr.Replace("Grouped_Message_", "");
                errWarnStr = errWarnStr.RemoveNonAlphanumericAndSymbols().Capitalize(false);

                log("ErrorWarStr: " + errWarnStr);

            }


            return errWarnStr;
        }

        private EndOfRenderResult calculateBasicStatus()
        {
            log("Calculating Final Render Status...");
            // CHECK ERRORS

            EndOfRenderResult result = null;
            // Stopped jobs skip analysis and the error and warning checks. analyze fills
            // outputAnalysis.results when they are missing; a failure there is logged and the
            // checks still run.
            if (!render.stopped)
            {
                try
                {
                    if (render.outputAnalysis.results == null)
                        render.outputAnalysis.analyze();
                }
                catch (Exception)
                {
                    LogDebug("Calculating Final Render Status (basic)");
                }

                result = checkForErrors();
                if (result != null) return result;
                result = checkForWarnings();
                if (result != null) return result;
            }
            result = checkStopped();
            if (result != null) return result;
            result = checkIfNoMachinesForVideo();
            if (result != null) return result;

            return getSuccessResult();



        }

        /// <summary>
        /// The only entry point: it fills in addressing for the notification and may suppress it.
        /// The report link points into this machine's report folder; for example, job file
        /// 'shot01.jboss' on machine 'NODE2' gives ~reports\node2\shot01.html.
        /// </summary>
        internal EndOfRenderResult calculateAll()
        {
            EndOfRenderResult result = calculateBasicStatus();

            result.applyToAllMachines = render.isLastMachineRendering;
            if (result.notification != null)
            {
                result.notification.target = render.bossInfoLocal.sourceMachine;
                var fileName = new FileInfo(render.filepath).Name.Replace(".jboss", ".html");
                result.notification.link = $@"~reports\{QuaviBex.Tools.ThisMachineName().ToLower()}\{fileName}".NormalizeDirSeparators();

                // Suppression rules: there is no notification when the job status is Stopped on
                // the source machine, or when the source machine itself requested the remote stop.
                // The saved n restores it when the stop came from missing effects with
                // stopOnMissingEffects set.
                bool hasRemoteStop = render.remoteStopRequestedBy != null;
                bool isSourceMachine = render.bossInfoLocal.sourceMachine.Equals(MachineManager.ThisMachineName,
                                                                StringComparison.OrdinalIgnoreCase);
                bool isStopped = render.currentStatus.status == "Stopped";
                NotificationInfo n = result.notification;
                if (isStopped && isSourceMachine) // REMOVE NOTIFICATION IF USER STOPPED RENDER (NOT IN LIST BECAUSE IT MIGHT GET DISABLED)
                {
                    result.notification = null;
                }

                if (hasRemoteStop && render.remoteStopRequestedBy.Equals(render.bossInfoLocal.sourceMachine, StringComparison.OrdinalIgnoreCase)) // REMOVE NOTIFICATION IF STOPPED BY THE SOURCE
                {
                    result.notification = null;
                }

                if (isStopped && render.missingEffects.Count > 0 && render.bossInfoLocal.stopOnMissingEffects)
                    result.notification = n;
            }
            return result;
        }
    }




    /// <summary>
    /// Outcome of the calculation. status is Error, Warning, Stopped or Success as set above, and
    /// soundAction and notification stay null when no sound or message applies.
    /// </summary>
    internal class EndOfRenderResult
    {
        internal string status;
        internal string reason;
        internal string soundAction;
        internal bool applyToAllMachines;
        internal NotificationInfo notification;
        internal EndOfRenderResult(string status)
        {
            this.status = status;
            this.reason = null;
            this.applyToAllMachines = false;

        }

        internal EndOfRenderResult(string status, string reason, bool applyToAllMachines)
        {
            this.status = status;
            this.reason = reason;
            this.applyToAllMachines = applyToAllMachines;

        }




    }
}
