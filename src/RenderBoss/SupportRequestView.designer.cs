#pragma warning disable 1591

namespace RenderBoss
{
	[global::Foundation.Register ("SupportRequestView")]
	partial class SupportRequestView
	{
		[global::Foundation.Outlet]
		AppKit.NSTextField AttachmentText { get; set; }

		[global::Foundation.Outlet]
		AppKit.NSTextView DescriptionText { get; set; }

		[global::Foundation.Outlet]
		AppKit.NSScrollView DescriptionTextContainer { get; set; }

		[global::Foundation.Outlet]
		AppKit.NSTextField EmailText { get; set; }

		[global::Foundation.Outlet]
		AppKit.NSTextField KeyText { get; set; }

		[global::Foundation.Outlet]
		AppKit.NSTextField NameText { get; set; }

		[global::Foundation.Outlet]
		AppKit.NSTextField StatusLabel { get; set; }

		[global::Foundation.Outlet]
		AppKit.NSTextField SubjectText { get; set; }

		[global::Foundation.Action ("SendRequestClick:")]
		partial void SendRequestClick (Foundation.NSObject sender);

		void ReleaseDesignerOutlets ()
		{
			if (StatusLabel != null) {
				StatusLabel.Dispose ();
				StatusLabel = null;
			}

			if (AttachmentText != null) {
				AttachmentText.Dispose ();
				AttachmentText = null;
			}

			if (DescriptionText != null) {
				DescriptionText.Dispose ();
				DescriptionText = null;
			}

			if (DescriptionTextContainer != null) {
				DescriptionTextContainer.Dispose ();
				DescriptionTextContainer = null;
			}

			if (EmailText != null) {
				EmailText.Dispose ();
				EmailText = null;
			}

			if (KeyText != null) {
				KeyText.Dispose ();
				KeyText = null;
			}

			if (NameText != null) {
				NameText.Dispose ();
				NameText = null;
			}

			if (SubjectText != null) {
				SubjectText.Dispose ();
				SubjectText = null;
			}
		}
	}
}
#pragma warning restore 1591
