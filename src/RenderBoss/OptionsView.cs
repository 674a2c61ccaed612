/*
 * Edits application settings in a window. The controls are filled from RenderBoss.Settings on load
 * and after a restore to defaults. OK copies the controls back into the settings, places the
 * render-node file and closes the window. Cancel closes the window without copying, so edits are
 * discarded. The browse and reset buttons only change text fields, so their effect reaches the
 * settings only through OK.
 */
using System;
using Foundation;
using AppKit;
using QuaviBex;

namespace RenderBoss
{
    public partial class OptionsView : NSViewController
    {

        /// <summary>
        /// Text shown in the After Effects path field in place of an empty aeInstallationPath. An
        /// empty setting shows "(auto)", and "(auto)" in any letter case is saved back as an empty
        /// string.
        /// </summary>
        const string AUTO_AE_PATH = "(auto)";

        public OptionsView(IntPtr handle) : base(handle)
        {
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            matchUIFromSettings();
        }

        /// <summary>
        /// Maps true to On and false to Off. Mixed states are never set here.
        /// </summary>
        internal void setCheckState(NSButton check,bool on)
        {
            NSCellStateValue v = NSCellStateValue.Off;
            if (on) v = NSCellStateValue.On;
            check.State = v;
        }

        internal void matchUIFromSettings()
        {
            Settings set = RenderBoss.Settings;

            InvokeOnMainThread(() => {
            Text_WorkFolder.StringValue = set.workfolder;

            if(string.IsNullOrWhiteSpace(set.aeInstallationPath))
                Text_AEInstallation.StringValue = AUTO_AE_PATH;
            else
            {
                Text_AEInstallation.StringValue = set.aeInstallationPath;
            }

            // cleanupPolicy is used as an item index. It is saved back from IndexOfSelectedItem,
            // so the setting round-trips by position in the dropdown.
            Dropdown_TempFilePolicy.SelectItem(set.cleanupPolicy);

            setCheckState(Check_StartHidden, set.startOnTray);
            setCheckState(Check_RunOnStartup, set.runOnStartup);
            setCheckState(Check_PlaySounds, set.playSounds);
            setCheckState(Check_CheckForUpdates, set.autoUpdate);

            setCheckState(Check_ReceiveActions, set.acceptRemoteActions);
            setCheckState(Check_ReceiveNotifications, set.acceptRemoteNotifications);
            setCheckState(Check_ReceiveSettings, set.acceptSettings);
            setCheckState(Check_ReceiveSystem, set.acceptSystemCommands);
            setCheckState(Check_ReceiveUpdates, set.acceptUpdates);
            setCheckState(Check_TryAEInstallationFirst, set.forceAeVersionPath);
            setCheckState(Check_RenderOnlyNodeCheck, set.renderAsRenderOnlyNode);
            });
    }

        /// <summary>
        /// Uses the global settings when no object is passed. The work folder is applied through
        /// RenderBoss.ChangeWorkFolder rather than written to set.
        /// </summary>
        internal void matchSettingsFromUI(Settings set = null)
        {
            if (set == null) set = RenderBoss.Settings;

            // InvokeOnMainThread runs the block synchronously, so the settings are updated before
            // this method returns. Click_OK relies on that when it reads renderAsRenderOnlyNode
            // next.
            InvokeOnMainThread(() => { 
                
                RenderBoss.ChangeWorkFolder(Text_WorkFolder.StringValue); // Special function to move the whole workfolder if necessary

            

            if (Text_AEInstallation.StringValue.Equals(AUTO_AE_PATH, StringComparison.OrdinalIgnoreCase))
                set.aeInstallationPath = string.Empty;
            else
                set.aeInstallationPath = Text_AEInstallation.StringValue;


            // IndexOfSelectedItem is -1 when nothing is selected, and that value is stored as is.
            set.cleanupPolicy = (int)Dropdown_TempFilePolicy.IndexOfSelectedItem;
            
            set.startOnTray =(Check_StartHidden.State == NSCellStateValue.On);
            set.runOnStartup = (Check_RunOnStartup.State == NSCellStateValue.On);
            set.playSounds = (Check_PlaySounds.State == NSCellStateValue.On);
            set.autoUpdate = (Check_CheckForUpdates.State == NSCellStateValue.On);
            set.forceAeVersionPath = (Check_TryAEInstallationFirst.State == NSCellStateValue.On);

            set.acceptRemoteActions = (Check_ReceiveActions.State == NSCellStateValue.On);
            set.acceptRemoteNotifications = (Check_ReceiveNotifications.State == NSCellStateValue.On);
            set.acceptSettings = (Check_ReceiveSettings.State == NSCellStateValue.On);
            set.acceptSystemCommands = (Check_ReceiveSystem.State == NSCellStateValue.On);
            set.acceptUpdates = (Check_ReceiveUpdates.State == NSCellStateValue.On);

            set.renderAsRenderOnlyNode = (Check_RenderOnlyNodeCheck.State == NSCellStateValue.On);
            });

        }

        partial void Click_ChangeWorkFolder(NSObject sender)
        {
            var newWorkFolder = RenderBossUI.GetUserSelectedFolder();
            // A null result means no folder was chosen, so the field keeps its text.
            if (newWorkFolder == null)
                return;


            InvokeOnMainThread(() => {
                Text_WorkFolder.StringValue = newWorkFolder;
                });
        }


        partial void Click_ChangeAEInstallPath(NSObject sender)
        {
            var newPath = RenderBossUI.GetUserSelectedFolder();
            if (newPath == null)
                return;

            InvokeOnMainThread(() => {
            Text_AEInstallation.StringValue = newPath;
                });
        }

        partial void Click_ResetAEInstallPath(NSObject sender)
        {
            InvokeOnMainThread(() => {
                Text_AEInstallation.StringValue = AUTO_AE_PATH;
                });
        }

        partial void Click_ResetWorkFolder(NSObject sender)
        {
            InvokeOnMainThread(() => { 
 // Shows the default path only. The setting itself changes after OK.
 Text_WorkFolder.StringValue = Settings.DefaultWorkFolder.FullName;
                });
        }

        partial void Click_RestoreDefaults(NSObject sender)
        {
            // setDefaults changes the settings immediately. A later Cancel only closes the window
            // and does not undo the reset.
            if (MessageBox.Show("Are you sure you want to reset all settings?", string.Empty, MessageBox.Buttons.YesNo, MessageBox.Icons.Question) == MessageBox.Result.Yes)
            {
                RenderBoss.Settings.setDefaults();
                matchUIFromSettings();
            }
        }

        partial void Click_Cancel(NSObject sender)
        {
            View.Window.Close();
        }

        partial void Click_OK(NSObject sender)
        {
            matchSettingsFromUI();

            // Runs after the settings are copied, so it sees the checkbox value just chosen.
            AdobeTools.PlaceRenderNodeFile(RenderBoss.Settings.renderAsRenderOnlyNode);

            View.Window.Close();
        }
    }
}
