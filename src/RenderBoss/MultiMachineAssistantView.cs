/*
 * Walks the user through choosing a shared Work Folder, either creating one on a first machine or
 * pointing an additional machine at an existing one. Each step is an NSBox panel, and ShowView
 * hides every other panel in allViews so only one is visible. Browse buttons fill a text field and
 * check whether the folder looks networked. The go-to-success actions validate the path, call
 * RenderBoss.ChangeWorkFolder and show the matching success panel. Errors are reported in message
 * boxes and leave the current panel showing.
 */
using System;
using System.IO;

using Foundation;
using AppKit;
using ObjCRuntime;
using CoreGraphics;
using System.Linq;

namespace RenderBoss
{
    [Register("MultiMachineAssistantView")]
    public class MultiMachineAssistantView : NSViewController
    {
        /// <summary>
        /// Rebuilt on every access from the two step arrays plus the welcome panel; until
        /// ViewDidLoad fills the arrays it holds only WelcomeView.
        /// </summary>
        AppKit.NSBox[] allViews => ViewsFirstMachine.Concat(ViewsAdditionalMachine).Concat(new NSBox[] { WelcomeView }).ToArray();
        NSBox[] ViewsFirstMachine = new NSBox[0];
        NSBox[] ViewsAdditionalMachine = new NSBox[0];

        public override void ViewDidLoad()
        {
            // Filled here rather than in the field initialisers because outlets are connected only
            // once the view has loaded.
            ViewsFirstMachine = new NSBox[] { FirstMachineStep1, FirstMachineSuccess };
            ViewsAdditionalMachine = new NSBox[] { AdditionalMachineStart, AdditionalMachineSuccess };


            // The panel with the current folder and this machine's IPv4 address appears only when
            // the Work Folder differs, ignoring case, from the default.
            if (!RenderBoss.Settings.workfolder.Equals(Settings.DefaultWorkFolder.FullName, StringComparison.OrdinalIgnoreCase))
            {
                WelcomeViewWorkFolderText.StringValue = RenderBoss.Settings.workfolder;
                WelcomeViewIPText.StringValue = QuaviBex.LANTools.GetLocalIPv4();
                CurrentWorkFolderPanel.Hidden = false;
            }

            //Show Welcome Menu
            ShowView(WelcomeView); 



        }



        //Show / Hide Views Handling

        void ShowView(NSBox viewToShow)
        {

            // A null target leaves every panel as it was, and null panels are skipped while
            // hiding.
            if (viewToShow == null) return;

            foreach (var box in allViews)
            {
                if (box == viewToShow) continue;
                if (box == null) continue;
                box.Hidden = true;
            }

            viewToShow.Hidden = false;
        }

        //Folder Handling

        void browseAndValidateWorkFolder(NSTextField control)
        {
            // Both steps are queued together on the main thread, so validation sees the text the
            // dialog has just set.
            InvokeOnMainThread(() =>
            {
                browseFolder(control);
                validateWorkFolder(control, false);
            });
        }

        void browseFolder(NSTextField control)
        {
            string path = RenderBossUI.GetUserSelectedFolder();

            // Cancelling the dialog keeps the field's previous text.
            if (path == null)
                return;

            control.StringValue = path;
        }

        void validateWorkFolder(NSTextField currentTextBox, bool mustExist = false)
        {

            string path = currentTextBox.StringValue;
            // An empty field is ignored without any message.
            if (string.IsNullOrWhiteSpace(path))
                return;

            DirectoryInfo dir = null;
            // A path DirectoryInfo cannot parse throws here, leaving dir null, which is reported
            // as invalid.
            try { dir = new DirectoryInfo(path); } catch (Exception) { }

            if (dir == null)
            {
                MessageBox.Show("Please enter a valid directory.", "", MessageBox.Buttons.OK, MessageBox.Icons.Error);
                return;
            }


            // With mustExist false every parsable path is valid; with it true, the folder or its
            // parent must exist, e.g. a new folder inside an existing one passes.
            bool validPath = dir.Exists || !mustExist;
            if (!validPath && dir.Parent != null)
                validPath = dir.Parent.Exists;

            if (validPath)
            {

                // Only paths LANTools does not judge networked get the warning below.
                bool networked = QuaviBex.LANTools.IsNetworked(path);

                Console.WriteLine("Networked " + networked);
                if (!networked)
                {
                    string label = dir.Root.FullName;
                    bool isShare = false;

                    if (dir.FullName.Equals(dir.Root.FullName, System.StringComparison.OrdinalIgnoreCase))
                        isShare = true;
                    else
                        isShare = label.Equals(dir.Parent?.FullName);

                    if (isShare)
                        label = "Shared Folders";


                    MessageBox.Show("The directory you selected is not detected to be in a network.\n\n(If you are sharing the Work Folder from this computer, you can ignore this message)", "", MessageBox.Buttons.OK, MessageBox.Icons.Warning);
                }
            }
            else if (mustExist)
            {
                // Reached only when mustExist is set and neither the folder nor its parent exists.
                MessageBox.Show("The path you selected does not exist.\nPlease enter an existing folder.", "", MessageBox.Buttons.OK, MessageBox.Icons.Error);
            }
        }



        //Outlets

        [Outlet]
        AppKit.NSBox AdditionalMachineStart { get; set; }

        [Outlet]
        AppKit.NSTextField AdditionalMachineStart_WorkFolderText { get; set; }

        [Outlet]
        AppKit.NSBox AdditionalMachineSuccess { get; set; }

        [Outlet]
        AppKit.NSBox CurrentWorkFolderPanel { get; set; }

        /// <summary>
        /// Receives the Windows and Mac connection instructions built in GoToFirstMachineSuccess.
        /// </summary>
        [Outlet]
        AppKit.NSTextField FirstMachinePathWarningLabel { get; set; }

        [Outlet]
        AppKit.NSTextField FirstMachineStart_WorkFolderText { get; set; }

        [Outlet]
        AppKit.NSBox FirstMachineStep1 { get; set; }

        [Outlet]
        AppKit.NSBox FirstMachineSuccess { get; set; }

        [Outlet]
        AppKit.NSTextField FirstMachineSuccess_WorkFolderText { get; set; }

        [Outlet]
        AppKit.NSTextField FirstMachineSuccessIPText { get; set; }

        /// <summary>
        /// Hidden together with the IP text when the Work Folder is already on a network path.
        /// </summary>
        [Outlet]
        AppKit.NSTextField LocalIPNoticeLabel { get; set; }

        [Outlet]
        AppKit.NSBox WelcomeView { get; set; }

        [Outlet]
        AppKit.NSTextField WelcomeViewIPText { get; set; }

        [Outlet]
        AppKit.NSTextField WelcomeViewWorkFolderText { get; set; }


        //Actions


        [Action("AdditionalMachineStart_WorkFolderBrowse:")]
        void AdditionalMachineStart_WorkFolderBrowse(Foundation.NSObject sender)
        {
            // Browse buttons validate with mustExist false, so a folder that does not exist yet
            // only gets the network check.
            browseAndValidateWorkFolder(AdditionalMachineStart_WorkFolderText);
        }

        [Action("FirstMachineStart_WorkFolderBrowse:")]
        void FirstMachineStart_WorkFolderBrowse(Foundation.NSObject sender)
        {
            browseAndValidateWorkFolder(FirstMachineStart_WorkFolderText);
        }




        [Action("GoToAdditionalMachineStart:")]
        void GoToAdditionalMachineStart(Foundation.NSObject sender)
        {
            ShowView(AdditionalMachineStart);

        }

        [Action("GoToAdditionalMachineSuccess:")]
        void GoToAdditionalMachineSuccess(Foundation.NSObject sender)
        {

            // This path never creates folders; the folder must already exist.
            string path = AdditionalMachineStart_WorkFolderText.StringValue;

            DirectoryInfo dir = null;
            try { dir = new DirectoryInfo(path); } catch (Exception) { }

            if (dir == null)
            {
                MessageBox.Show("Please enter a valid directory.", "", MessageBox.Buttons.OK, MessageBox.Icons.Error);
                return;
            }

            try
            {
                if (dir.Exists)
                {
                    // The folder counts as a likely Work Folder when its machines subfolder holds
                    // at least one .rbn file or, failing that, one .json file.
                    var machinesDirInfo = QuaviBex.IO.GetSubdir(dir, RenderBoss.SubfolderName_Machines);
                    bool isProbablyWorkFolder = machinesDirInfo.Exists;

                    if (isProbablyWorkFolder)
                    {
                        isProbablyWorkFolder = machinesDirInfo.GetFiles("*.rbn").Length > 0;
                        if (!isProbablyWorkFolder)
                            isProbablyWorkFolder = machinesDirInfo.GetFiles("*.json").Length > 0;
                    }

                    if (!isProbablyWorkFolder)
                    {
                        var result = MessageBox.Show("This folder does not seem to have any machines connected.\n\nYou can still continue if you are sure, but it's recommended that you check the folder and try again.\n\nWould you like to check?", "", MessageBox.Buttons.YesNo, MessageBox.Icons.Warning);
                        // Yes means the user wants to go back and check, so it cancels; No
                        // continues with the folder as given.
                        if (result == MessageBox.Result.Yes)
                            return;
                    }

                    // The folder is switched before the success panel appears, so if
                    // ChangeWorkFolder throws, the catch below shows the error and the panel
                    // stays.
                    RenderBoss.ChangeWorkFolder(dir.FullName);
                    ShowView(AdditionalMachineSuccess);
                }
                else
                {
                    MessageBox.Show("The Work Folder you entered could not be found.\nPlease check the path and permissions, then try again.", "", MessageBox.Buttons.OK, MessageBox.Icons.Error);
                }
            }
            catch (Exception ex)
            {
                // Also covers failures while listing the machines subfolder, with the exception
                // text appended.
                MessageBox.Show($"There was an error setting the Work Folder at the path specified.\nPlease check the path and permissions, then try again.\n\n({ex.Message})", "", MessageBox.Buttons.OK, MessageBox.Icons.Error);
            }

        }
        [Action("GoToFirstMachineStart:")]
        void GoToFirstMachineStart(Foundation.NSObject sender)
        {
            ShowView(FirstMachineStep1);

        }

        [Action("GoToFirstMachineSuccess:")]
        void GoToFirstMachineSuccess(Foundation.NSObject sender)
        {
            // The whole step is queued on the main thread, since it reads fields and shows panels
            // and message boxes.
            InvokeOnMainThread(() =>
            {
                string path = FirstMachineStart_WorkFolderText.StringValue;

                DirectoryInfo dir = null;
                try { dir = new DirectoryInfo(path); } catch (Exception) { }

                if (dir == null)
                {
                    MessageBox.Show("Please enter a valid directory.", "", MessageBox.Buttons.OK, MessageBox.Icons.Error);
                    return;
                }

                string subfolder = "Render Boss Work Folder";

                try
                {
                    // A drive or volume root is not used directly: the fixed subfolder is created
                    // inside it, e.g. root R becomes R/Render Boss Work Folder.
                    if (dir.Root.FullName.Equals(dir.FullName))
                    {
                        dir = dir.CreateSubdirectory(subfolder);
                    }

                    // Creates the path and any missing parents; if that throws, the fallback tries
                    // the fixed subfolder inside it, and a second failure is shown with its
                    // message on one line and ends the step.
                    QuaviBex.IO.CreateAllDirs(dir);
                }
                catch (Exception)
                {
                    try
                    {
                        dir = dir.CreateSubdirectory(subfolder);
                    }
                    catch (Exception e)
                    {
                        MessageBox.Show($"Could not set the Work Folder at the specified path.\nPlease check the path and permissions, then try again.\n\n({e.Message.Replace("\n", " ").Trim()})", "", MessageBox.Buttons.OK, MessageBox.Icons.Error);
                        return;
                    }
                }

                // Checked after creation, so only a folder that now exists is adopted as the Work
                // Folder.
                if (dir.Exists)
                {
                    string ip = QuaviBex.LANTools.GetLocalIPv4();

                    RenderBoss.ChangeWorkFolder(dir.FullName);

                    string pathDisplay = dir.FullName;
                    // Tells other machines how to reach the share: a UNC path from this machine's
                    // IPv4 address and the folder name for Windows, and an smb address for Finder
                    // on other Macs.
                    string warning =
                        $"On Windows, the path format will be different. For example:\n\\\\{ip.ToString()}\\{dir.Name}\\ " +
                        $"\n\nOn other Macs, you might need to open Finder, then Go->Connect to Server, and find the right machine to connect to. Example: smb://{ip.ToString()}";

                    FirstMachineSuccess_WorkFolderText.StringValue = pathDisplay;
                    FirstMachinePathWarningLabel.StringValue = warning;

                    FirstMachineSuccessIPText.StringValue = ip;

                    // The IP text and local-IP notice are shown only when the folder is on this
                    // machine, not when it is already a network path.
                    bool networked = QuaviBex.LANTools.IsNetworked(dir.FullName);
                    FirstMachineSuccessIPText.Hidden = networked;
                    LocalIPNoticeLabel.Hidden = networked;

                    ShowView(FirstMachineSuccess);
                }
                else
                {
                    MessageBox.Show("The Work Folder could not be created at the path specified.\nPlease check the address and permissions, then try again.", "", MessageBox.Buttons.OK, MessageBox.Icons.Error);
                }
            });
        }

        /// <summary>
        /// Returns to the first panel; text entered in the other panels is kept.
        /// </summary>
        [Action("GoToWelcome:")]
        void GoToWelcome(NSObject sender)
        {
            ShowView(WelcomeView);
        }




        /// <summary>
        /// Called by the native runtime to wrap the controller; panel setup happens later in
        /// ViewDidLoad.
        /// </summary>
        public MultiMachineAssistantView(IntPtr handle) : base(handle)
        {
        }




        /// <summary>
        /// Disposes each outlet and clears it, so a repeat call finds every reference null and does
        /// nothing.
        /// </summary>
        private void ReleaseDesignerOutlets()
        {
            if (LocalIPNoticeLabel != null)
            {
                LocalIPNoticeLabel.Dispose();
                LocalIPNoticeLabel = null;
            }

            if (AdditionalMachineStart != null)
            {
                AdditionalMachineStart.Dispose();
                AdditionalMachineStart = null;
            }

            if (AdditionalMachineStart_WorkFolderText != null)
            {
                AdditionalMachineStart_WorkFolderText.Dispose();
                AdditionalMachineStart_WorkFolderText = null;
            }

            if (AdditionalMachineSuccess != null)
            {
                AdditionalMachineSuccess.Dispose();
                AdditionalMachineSuccess = null;
            }

            if (CurrentWorkFolderPanel != null)
            {
                CurrentWorkFolderPanel.Dispose();
                CurrentWorkFolderPanel = null;
            }

            if (FirstMachinePathWarningLabel != null)
            {
                FirstMachinePathWarningLabel.Dispose();
                FirstMachinePathWarningLabel = null;
            }

            if (FirstMachineStart_WorkFolderText != null)
            {
                FirstMachineStart_WorkFolderText.Dispose();
                FirstMachineStart_WorkFolderText = null;
            }

            if (FirstMachineStep1 != null)
            {
                FirstMachineStep1.Dispose();
                FirstMachineStep1 = null;
            }

            if (FirstMachineSuccess != null)
            {
                FirstMachineSuccess.Dispose();
                FirstMachineSuccess = null;
            }

            if (FirstMachineSuccess_WorkFolderText != null)
            {
                FirstMachineSuccess_WorkFolderText.Dispose();
                FirstMachineSuccess_WorkFolderText = null;
            }

            if (FirstMachineSuccessIPText != null)
            {
                FirstMachineSuccessIPText.Dispose();
                FirstMachineSuccessIPText = null;
            }

            if (WelcomeView != null)
            {
                WelcomeView.Dispose();
                WelcomeView = null;
            }

            if (WelcomeViewIPText != null)
            {
                WelcomeViewIPText.Dispose();
                WelcomeViewIPText = null;
            }

            if (WelcomeViewWorkFolderText != null)
            {
                WelcomeViewWorkFolderText.Dispose();
                WelcomeViewWorkFolderText = null;
            }
        }
    }
}
