/*
 * Serves as the macOS application delegate: it handles the main menu's actions and hands each one
 * to the static RenderBoss object, its UI, Remote, Updater and Machines members, or to helpers
 * that open links, files and the clipboard. The constructor stores the instance in
 * RenderBoss.AppDelegate so other code can reach it, for example to call fillFromLine. The
 * Selected Jobs submenu works in two steps: each time AppKit validates that item, ValidateMenuItem
 * rebuilds OutputFileDictionary and attaches a click handler to each item once. A later click
 * looks up the item in that dictionary and opens the mapped path. Pasting license fields reads the
 * clipboard and splits it into email, password and serial for the license view.
 */
using Foundation;
using System;
using AppKit;
using System.Threading;
using System.Collections.Generic;

namespace RenderBoss
{
    [Register("AppDelegate")]
    public class AppDelegate : NSApplicationDelegate
    {
        /// <summary>
        /// Maps each Selected Jobs menu item to the path it opens; ValidateMenuItem replaces the
        /// whole dictionary and activate_openFromDictionary reads it at click time, so a click
        /// always uses the latest mapping.
        /// </summary>
        Dictionary<NSMenuItem, string> OutputFileDictionary = new Dictionary<NSMenuItem, string>();
        /// <summary>
        /// Items that already have activate_openFromDictionary attached; nothing in this class
        /// removes entries, so each item is subscribed at most once for the life of the delegate.
        /// </summary>
        List<NSMenuItem> MenuItemsActivatedListener = new List<NSMenuItem>();
        public AppDelegate()
        {
            RenderBoss.AppDelegate = this;
        }

        /// <summary>
        /// AppKit calls validateMenuItem: before it shows or enables a menu item; returning true
        /// enables every item this delegate validates, and validating SelectedJobsMenu also
        /// refreshes the path mapping.
        /// </summary>
        [Action("validateMenuItem:")]
        public bool ValidateMenuItem(NSMenuItem item)
        {
            if (item == SelectedJobsMenu)
            {
                try
                {
                    // The three outlet items are passed in and the result maps menu items to
                    // paths; handlers are attached before the dictionary is swapped, which is
                    // harmless because the handler reads the dictionary only when clicked.
                    Dictionary<NSMenuItem, string> dictionary = RenderBossUI.GetOpenRenderMenus(OpenRenderedFileMenu, OpenOutputFolderMenu, RevealProjectFileMenu);
                    foreach (KeyValuePair<NSMenuItem, string> i in dictionary)
                    {
                        addOpenFromDictionaryListener(i.Key);
                    }
                    OutputFileDictionary = dictionary;
                }
                catch (Exception ex)
                {
                    // On failure OutputFileDictionary keeps its previous contents, so the submenu
                    // items still open whatever they mapped to before.
                    Logger.LogError(ex, "Main Menu - Job Menu activated");
                }
            }
            return true;
        }

        public override void DidFinishLaunching(NSNotification notification)
        {
        }

        public override void WillTerminate(NSNotification notification)
        {
        }

        public override NSApplicationTerminateReply ApplicationShouldTerminate(NSApplication sender)
        {
            // Now lets the application quit at once, with no confirmation or deferred reply.
            return NSApplicationTerminateReply.Now;
        }
        #region SELECTED JOBS SUBMENU
        /// <summary>
        /// Without the Contains check every validation of the submenu would add another handler,
        /// and one click would then open the same file several times.
        /// </summary>
        void addOpenFromDictionaryListener(NSMenuItem item)
        {
            if (!MenuItemsActivatedListener.Contains(item))
            {
                item.Activated += activate_openFromDictionary;
                MenuItemsActivatedListener.Add(item);
            }
        }
        /// <summary>
        /// Click handler shared by all Selected Jobs items; the sender is the clicked NSMenuItem.
        /// </summary>
        void activate_openFromDictionary(object sender, EventArgs e)
        {
            NSMenuItem item = (NSMenuItem)sender;
            try
            {
                // The indexer throws KeyNotFoundException for an item missing from the latest
                // mapping; the empty catch below turns that into a click that does nothing, as
                // does a null path.
                string filename = OutputFileDictionary[item];
                if (filename == null) return;
                QuaviBex.MacTools.OpenFile(filename);
            }
            catch (Exception)
            {

            }
        }
        #endregion
        /// <summary>
        /// Parses pasted license text into up to three fields and shows them in the license view.
        /// Each line that contains a colon is replaced by everything after its first colon, with
        /// each piece trimmed and joined with no separator. Example: "Email: name", "Password: pw",
        /// "Serial: AB: CD" gives "name", "pw" and "ABCD". A line with no colon is kept as it
        /// stands.
        /// </summary>
        internal void fillFromLine(string clipboardText)
        {
            try
            {
                // Nothing is parsed unless the license view exists, so a paste with no license
                // view open is ignored.
                if (RenderBoss.LicenseView == null) return;
                // Only spaces and the first character of Environment.NewLine are trimmed from both
                // ends, and lines are split on that same single character.
                string text = clipboardText.Trim(new char[] { ' ', Environment.NewLine[0] });
                if (string.IsNullOrEmpty(text)) return;
                string[] lines = text.Split(Environment.NewLine[0]);
                for (int i = 0; i < lines.Length; i++)
                {
                    // Splitting on every colon means a value that itself contains colons loses
                    // them when the pieces are rejoined.
                    string[] s = lines[i].Split(':');
                    if (s.Length > 1)
                    {
                        string t = "";
                        for (int e = 1; e < s.Length; e++)
                        {
                            t += s[e].Trim();
                        }
                        lines[i] = t;
                    }
                }
                string emailDisplay = null;
                string passwordDisplay = null;
                string serialCodeDisplay = null;
                // Lines map by position: first to email, second to password, third to serial;
                // fields with no line stay null and lines beyond the third are ignored.
                if (lines.Length > 0)
                    emailDisplay = lines[0];
                if (lines.Length > 1)
                    passwordDisplay = lines[1];
                if (lines.Length > 2)
                    serialCodeDisplay = lines[2];
                RenderBoss.LicenseView?.displayLicenseInfo(emailDisplay, passwordDisplay, serialCodeDisplay, null);
            }
            catch (Exception ex)
            {
                // Parsing errors are recorded through Logger.Add rather than shown to the user.
                Logger.Add(ex, "Pasting License Info");
            }
        }

        /// <summary>
        /// Outlets are connected from the interface file at load time; they stay null until then.
        /// </summary>
        [Outlet]
        NSMenu MainMenu { get; set; }

        [Outlet]
        NSMenuItem OpenOutputFolderMenu { get; set; }

        [Outlet]
        NSMenuItem OpenRenderedFileMenu { get; set; }

        [Outlet]
        NSMenuItem PasteAllFieldsMenuItem { get; set; }

        [Outlet]
        NSMenuItem PasteFieldsOutlet { get; set; }

        [Outlet]
        NSMenuItem RevealProjectFileMenu { get; set; }

        [Outlet]
        NSMenuItem SelectedJobsMenu { get; set; }

        /// <summary>
        /// Disposes each outlet that is set and clears its property, so later code sees null
        /// instead of a disposed object.
        /// </summary>
        void ReleaseDesignerOutlets()
        {
            if (MainMenu != null)
            {
                MainMenu.Dispose();
                MainMenu = null;
            }
            if (OpenOutputFolderMenu != null)
            {
                OpenOutputFolderMenu.Dispose();
                OpenOutputFolderMenu = null;
            }
            if (OpenRenderedFileMenu != null)
            {
                OpenRenderedFileMenu.Dispose();
                OpenRenderedFileMenu = null;
            }
            if (PasteAllFieldsMenuItem != null)
            {
                PasteAllFieldsMenuItem.Dispose();
                PasteAllFieldsMenuItem = null;
            }
            if (PasteFieldsOutlet != null)
            {
                PasteFieldsOutlet.Dispose();
                PasteFieldsOutlet = null;
            }
            if (RevealProjectFileMenu != null)
            {
                RevealProjectFileMenu.Dispose();
                RevealProjectFileMenu = null;
            }
            if (SelectedJobsMenu != null)
            {
                SelectedJobsMenu.Dispose();
                SelectedJobsMenu = null;
            }
        }
        #region ACTIONS
        /// <summary>
        /// The update check runs on a new thread so the menu action returns at once; the status
        /// label is set first, then checkUpdates is called with true and false.
        /// </summary>
        [Action("CheckForUpdatesClick:")]
        void CheckForUpdatesClick(NSObject sender)
        {
            new Thread(() =>
            {
                RenderBoss.UI.setStatusLabel("Checking for updates...", false, true, 3, 90, "CheckForUpdatesClick");
                RenderBoss.Updater.checkUpdates(true, false);
            }).Start();
        }

        /// <summary>
        /// With no job info windows open this hides the main window; otherwise it closes the window
        /// of the last JobInfoView the dictionary enumeration yields and leaves the main window
        /// alone.
        /// </summary>
        [Action("CloseMainWindowClick:")]
        void CloseMainWindowClick(NSObject sender)
        {
            if (RenderBoss.UI.JobInfoViews.Count == 0)
            {
                RenderBoss.UI.showHideMainWindow(false);
                return;
            }
            try
            {
                JobInfoView foundKey = null;
                foreach (KeyValuePair<global::RenderBoss.Renders.RenderJob, JobInfoView> i in RenderBoss.UI.JobInfoViews)
                {
                    foundKey = i.Value;
                }
                if (foundKey != null)
                {
                    // View.Window can be null if the view is not in a window; the resulting
                    // exception is caught and logged below.
                    foundKey.View.Window.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Closing Info Window");
            }
        }

        [Action("DeleteTempFramesFromSelectedJobClick:")]
        void DeleteTempFramesFromSelectedJobClick(NSObject sender)
        {
            RenderBoss.ClearTempImagesFromSelectedJobs();
        }

        [Action("DeleteUnfinishedFramesFromSelectedJobClick:")]
        void DeleteUnfinishedFramesFromSelectedJobClick(NSObject sender)
        {
            RenderBoss.ClearUnfinishedTempImagesFromSelectedJobs();
        }

        [Action("DownloadsClick:")]
        void DownloadsClick(NSObject sender)
        {
            // Passes the literal "Download" to OpenLink, where other help items pass RenderBoss
            // link fields.
            QuaviBex.WebTools.OpenLink("Download");
        }

        [Action("Exit:")]
        void Exit(NSObject sender)
        {
            RenderBoss.Exit("offline", true, false);
        }

        /// <summary>
        /// Same call as StopSelectedJobsClick but with true, the force-stop variant.
        /// </summary>
        [Action("ForceStopSelectedJobsClick:")]
        void ForceStopSelectedJobsClick(NSObject sender)
        {
            RenderBoss.SendStopActionToSelectedRenders(true);
        }

        [Action("HelpPortalClick:")]
        void HelpPortalClick(NSObject sender)
        {
            QuaviBex.WebTools.OpenLink(RenderBoss.link_Help);
        }

        [Action("InstallAEExtensionClick:")]
        void InstallAEExtensionClick(NSObject sender)
        {
            // The string returned by the install call becomes the message box text; true installs
            // the scripts and RemoveAEExtensionClick passes false to remove them.
            new MessageBox(AdobeTools.AutoInstallAEScriptsInUserFolder(true), "", MessageBox.Buttons.OK, MessageBox.Icons.Information).show(false);
        }

        [Action("MultiMachineTutorialClick:")]
        void MultiMachineTutorialClick(NSObject sender)
        {
            QuaviBex.WebTools.OpenLink("MultiMachineTutorialMac");
        }

        [Action("PasteFieldsAction:")]
        void PasteFieldsAction(NSObject sender)
        {
            // Reads plain text from the system clipboard and hands it to fillFromLine, which
            // ignores it unless the license view is open.
            string clip = QuaviBex.MacClipboard.Paste();
            fillFromLine(clip);
        }

        [Action("ProcessVideoClick_Always:")]
        void ProcessVideoClick_Always(NSObject sender)
        {
             // The three video actions only differ in the command sent to the selected machines:
             // Always, Never or WhenNeeded.
             RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.SetVideos_Always);
        }

        [Action("ProcessVideoClick_Never:")]
        void ProcessVideoClick_Never(NSObject sender)
        {
             RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.SetVideos_Never);
        }

        [Action("ProcessVideoClick_WhenNeeded:")]
        void ProcessVideoClick_WhenNeeded(NSObject sender)
        {
             RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.SetVideos_WhenNeeded);
        }

        [Action("PurchaseNewLicenseClick:")]
        void PurchaseNewLicenseClick(NSObject sender)
        {
            QuaviBex.WebTools.OpenLink(RenderBoss.link_Buy);
        }

        [Action("QuickStartGuideClick:")]
        void QuickStartGuideClick(NSObject sender)
        {
            QuaviBex.WebTools.OpenLink(RenderBoss.link_QuickStart);
        }

        [Action("RemoveAEExtensionClick:")]
        void RemoveAEExtensionClick(NSObject sender)
        {
            new MessageBox(AdobeTools.AutoInstallAEScriptsInUserFolder(false), "", MessageBox.Buttons.OK, MessageBox.Icons.Information).show(false);
        }

        [Action("RemoveSelectedJobClick:")]
        void RemoveSelectedJobClick(NSObject sender)
        {
            RenderBoss.RemoveSelectedJobs(true);
        }

        [Action("RemoveSelectedMachinesClick:")]
        void RemoveSelectedMachinesClick(NSObject sender)
        {
            RenderBoss.Machines.RemoveSelected();
        }

        /// <summary>
        /// The Selected Jobs submenu does its work through ValidateMenuItem and the per-item click
        /// handlers rather than this action.
        /// </summary>
        [Action("SelectedJobsAction:")]
        void SelectedJobsAction(NSObject sender)
        {

        }

        [Action("SendAppExitCommand:")]
        void SendAppExitCommand(NSObject sender)
        {
             // The remote actions from here to the system shutdown each send one
             // RemoteActionsManager command to the machines selected in the UI.
             RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.ExitApp);
        }

        [Action("SendAppRestartClick:")]
        void SendAppRestartClick(NSObject sender)
        {
             RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.RestartApp);
        }

        [Action("SendCheckForUpdatesClick:")]
        void SendCheckForUpdatesClick(NSObject sender)
        {
             RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.UpdateApp);
        }

        [Action("SendClearLogsClick:")]
        void SendClearLogsClick(NSObject sender)
        {
             RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.ResetLogs);
        }

        [Action("SendCopyLogToWorkFolderClick:")]
        void SendCopyLogToWorkFolderClick(NSObject sender)
        {
             RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.CopyLogs);
        }

        [Action("SendRefreshStatusClick:")]
        void SendRefreshStatusClick(NSObject sender)
        {
             RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.RefreshStatus);
        }

        [Action("SendReloadLicenseClick:")]
        void SendReloadLicenseClick(NSObject sender)
        {
             RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.RecheckLicense);
        }

        [Action("SendResetLicenseClick:")]
        void SendResetLicenseClick(NSObject sender)
        {
             RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.ResetLicense);
        }

        [Action("SendSystemRestartClick:")]
        void SendSystemRestartClick(NSObject sender)
        {
             // RestartSystem and ShutdownSystem act on the selected machines themselves, while
             // RestartApp and ExitApp act only on the application running there.
             RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.RestartSystem);
        }

        [Action("SendSystemShutdownClick:")]
        void SendSystemShutdownClick(NSObject sender)
        {
             RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.ShutdownSystem);
        }

        [Action("SetSelectedJobsToRenderInAllMachines:")]
        void SetSelectedJobsToRenderInAllMachines(NSObject sender)
        {
            // The four render/skip actions pair all machines or this machine with render or skip
            // for the jobs selected in the queue.
            RenderBoss.SetSelectedJobsToRenderInAllMachines();
        }

        [Action("SetSelectedJobsToRenderInThisMachine:")]
        void SetSelectedJobsToRenderInThisMachine(NSObject sender)
        {
            RenderBoss.SetSelectedJobsToRenderInThisMachine();
        }

        [Action("SetSelectedJobsToSkipInAllMachines:")]
        void SetSelectedJobsToSkipInAllMachines(NSObject sender)
        {
            RenderBoss.SetSelectedJobsToSkipInAllMachines();
        }

        [Action("SetSelectedJobsToSkipInThisMachine:")]
        void SetSelectedJobsToSkipInThisMachine(NSObject sender)
        {
            RenderBoss.SetSelectedJobsToSkipInThisMachine();
        }

        [Action("ShowAEConsoleTab:")]
        void ShowAEConsoleTab(NSObject sender)
        {
            // Tab index 2 is the After Effects console; the job queue is 0 and machines is 1.
            RenderBoss.UI.selectTab(2);
        }

        [Action("ShowHideBottomPanelClick:")]
        void ShowHideBottomPanelClick(NSObject sender)
        {
            RenderBoss.UI.ToggleBottomPanel();
        }

        [Action("ShowHideMultiThreadPanelClick:")]
        void ShowHideMultiThreadPanelClick(NSObject sender)
        {
            // Makes the same call as ShowHideBottomPanelClick, so both menu items toggle the same
            // panel.
            RenderBoss.UI.ToggleBottomPanel();
        }

        [Action("ShowJobQueueTab:")]
        void ShowJobQueueTab(NSObject sender)
        {
            RenderBoss.UI.selectTab(0);
        }

        [Action("ShowMachinesTab:")]
        void ShowMachinesTab(NSObject sender)
        {
            RenderBoss.UI.selectTab(1);
        }

        [Action("ShowMainWindowClick:")]
        void ShowMainWindowClick(NSObject sender)
        {
            RenderBoss.UI.showHideMainWindow(true);
        }

        [Action("StopQueueForceStopClick:")]
        void StopQueueForceStopClick(NSObject sender)
        {
             // StopQueueNow and StopRenderNow are the forced commands; the plain StopQueue and
             // StopRender versions below are the wait-for-frame variants.
             RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.StopQueueNow);
        }

        [Action("StopQueueWaitForFrameClick:")]
        void StopQueueWaitForFrameClick(NSObject sender)
        {
             RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.StopQueue);
        }

        [Action("StopRenderForceStopClick:")]
        void StopRenderForceStopClick(NSObject sender)
        {
             RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.StopRenderNow);
        }

        [Action("StopRenderWaitForFrameClick:")]
        void StopRenderWaitForFrameClick(NSObject sender)
        {
             RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.StopRender);
        }

        [Action("StopSelectedJobsClick:")]
        void StopSelectedJobsClick(NSObject sender)
        {
            // Passes false, the non-forced counterpart of ForceStopSelectedJobsClick.
            RenderBoss.SendStopActionToSelectedRenders(false);
        }

        [Action("ToggleAutoStartClick:")]
        void ToggleAutoStartClick(NSObject sender)
        {
            // Toggles auto start locally through RenderBoss, whereas the On and Off items below
            // send TurnOn or TurnOff to the selected machines.
            RenderBoss.ToggleAutoStart();
        }

        [Action("ToggleAutoStartOffClick:")]
        void ToggleAutoStartOffClick(NSObject sender)
        {
             RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.TurnOff);
        }

        [Action("ToggleAutoStartOnClick:")]
        void ToggleAutoStartOnClick(NSObject sender)
        {
             RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.TurnOn);
        }

        [Action("TroubleshootingClick:")]
        void TroubleshootingClick(NSObject sender)
        {
            // Troubleshooting and the video channel open links held in RenderBoss fields, as the
            // help portal, purchase and quick start items do.
            QuaviBex.WebTools.OpenLink(RenderBoss.link_Troubleshooting);
        }

        [Action("YouTubeChannelClick:")]
        void YouTubeChannelClick(NSObject sender)
        {
            QuaviBex.WebTools.OpenLink(RenderBoss.link_YouTube);
        }
        #endregion
    }
}
