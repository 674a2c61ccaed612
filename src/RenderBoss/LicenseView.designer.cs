using Foundation;

namespace RenderBoss
{
    partial class LicenseView
    {
        [Outlet]
        AppKit.NSButton AllowCopiesCheck { get; set; }

        [Outlet]
        AppKit.NSTextField EmailText { get; set; }

        [Outlet]
        AppKit.NSTextField KeyText { get; set; }

        [Outlet]
        AppKit.NSTextField NameText { get; set; }

        [Outlet]
        AppKit.NSTextField StatusLabel { get; set; }

        [Outlet]
        AppKit.NSButton SubmitButton { get; set; }

        [Action ("ClearClick:")]
        partial void ClearClick (NSObject sender);

        [Action ("KeyTextEnterPress:")]
        partial void KeyTextEnterPress (NSObject sender);

        [Action ("LoadFromNetworkClick:")]
        partial void LoadFromNetworkClick (NSObject sender);

        [Action ("NameTextAction:")]
        partial void NameTextAction (NSObject sender);

        [Action ("SubmitClick:")]
        partial void SubmitClick (NSObject sender);

        void ReleaseDesignerOutlets ()
        {
            if (AllowCopiesCheck != null)
            {
                AllowCopiesCheck.Dispose ();
                AllowCopiesCheck = null;
            }

            if (EmailText != null)
            {
                EmailText.Dispose ();
                EmailText = null;
            }

            if (KeyText != null)
            {
                KeyText.Dispose ();
                KeyText = null;
            }

            if (NameText != null)
            {
                NameText.Dispose ();
                NameText = null;
            }

            if (StatusLabel != null)
            {
                StatusLabel.Dispose ();
                StatusLabel = null;
            }

            if (SubmitButton != null)
            {
                SubmitButton.Dispose ();
                SubmitButton = null;
            }
        }
    }
}
