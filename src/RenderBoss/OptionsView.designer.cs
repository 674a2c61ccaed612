#pragma warning disable 1591

namespace RenderBoss
{
	[global::Foundation.Register ("OptionsView")]
	partial class OptionsView
	{
		[global::Foundation.Outlet]
		AppKit.NSButton Check_CheckForUpdates { get; set; }

		[global::Foundation.Outlet]
		AppKit.NSButton Check_PlaySounds { get; set; }

		[global::Foundation.Outlet]
		AppKit.NSButton Check_ReceiveActions { get; set; }

		[global::Foundation.Outlet]
		AppKit.NSButton Check_ReceiveNotifications { get; set; }

		[global::Foundation.Outlet]
		AppKit.NSButton Check_ReceiveSettings { get; set; }

		[global::Foundation.Outlet]
		AppKit.NSButton Check_ReceiveSystem { get; set; }

		[global::Foundation.Outlet]
		AppKit.NSButton Check_ReceiveUpdates { get; set; }

		[global::Foundation.Outlet]
		AppKit.NSButton Check_RenderOnlyNodeCheck { get; set; }

		[global::Foundation.Outlet]
		AppKit.NSButton Check_RunOnStartup { get; set; }

		[global::Foundation.Outlet]
		AppKit.NSButton Check_StartHidden { get; set; }

		[global::Foundation.Outlet]
		AppKit.NSButton Check_TryAEInstallationFirst { get; set; }

		[global::Foundation.Outlet]
		AppKit.NSPopUpButton Dropdown_TempFilePolicy { get; set; }

		[global::Foundation.Outlet]
		AppKit.NSTextField Text_AEInstallation { get; set; }

		[global::Foundation.Outlet]
		AppKit.NSTextField Text_WorkFolder { get; set; }

		[global::Foundation.Action ("Click_Cancel:")]
		partial void Click_Cancel (Foundation.NSObject sender);

		[global::Foundation.Action ("Click_ChangeAEInstallPath:")]
		partial void Click_ChangeAEInstallPath (Foundation.NSObject sender);

		[global::Foundation.Action ("Click_ChangeWorkFolder:")]
		partial void Click_ChangeWorkFolder (Foundation.NSObject sender);

		[global::Foundation.Action ("Click_OK:")]
		partial void Click_OK (Foundation.NSObject sender);

		[global::Foundation.Action ("Click_ResetAEInstallPath:")]
		partial void Click_ResetAEInstallPath (Foundation.NSObject sender);

		[global::Foundation.Action ("Click_ResetWorkFolder:")]
		partial void Click_ResetWorkFolder (Foundation.NSObject sender);

		[global::Foundation.Action("Click_RestoreDefaults:")]
		partial void Click_RestoreDefaults (Foundation.NSObject sender);
		void ReleaseDesignerOutlets ()
		{
			if (Check_CheckForUpdates != null) {
				Check_CheckForUpdates.Dispose ();
				Check_CheckForUpdates = null;
			}

			if (Check_PlaySounds != null) {
				Check_PlaySounds.Dispose ();
				Check_PlaySounds = null;
			}

			if (Check_ReceiveActions != null) {
				Check_ReceiveActions.Dispose ();
				Check_ReceiveActions = null;
			}

			if (Check_ReceiveNotifications != null) {
				Check_ReceiveNotifications.Dispose ();
				Check_ReceiveNotifications = null;
			}

			if (Check_ReceiveSettings != null) {
				Check_ReceiveSettings.Dispose ();
				Check_ReceiveSettings = null;
			}

			if (Check_ReceiveSystem != null) {
				Check_ReceiveSystem.Dispose ();
				Check_ReceiveSystem = null;
			}

			if (Check_ReceiveUpdates != null) {
				Check_ReceiveUpdates.Dispose ();
				Check_ReceiveUpdates = null;
			}

			if (Check_RunOnStartup != null) {
				Check_RunOnStartup.Dispose ();
				Check_RunOnStartup = null;
			}

			if (Check_StartHidden != null) {
				Check_StartHidden.Dispose ();
				Check_StartHidden = null;
			}

			if (Check_TryAEInstallationFirst != null) {
				Check_TryAEInstallationFirst.Dispose ();
				Check_TryAEInstallationFirst = null;
			}

			if (Dropdown_TempFilePolicy != null) {
				Dropdown_TempFilePolicy.Dispose ();
				Dropdown_TempFilePolicy = null;
			}

			if (Text_AEInstallation != null) {
				Text_AEInstallation.Dispose ();
				Text_AEInstallation = null;
			}

			if (Text_WorkFolder != null) {
				Text_WorkFolder.Dispose ();
				Text_WorkFolder = null;
			}

			if (Check_RenderOnlyNodeCheck != null) {
				Check_RenderOnlyNodeCheck.Dispose ();
				Check_RenderOnlyNodeCheck = null;
			}
		}
	}
}
#pragma warning restore 1591
