using Foundation;
using AppKit;

namespace RenderBoss
{
	[Register ("RelinkAEPView")]
	partial class RelinkAEPView
	{
		[Outlet]
		NSButton AddUpdateDictionaryCheck { get; set; }

		[Outlet]
		NSTextField NewPathText { get; set; }

		[Outlet]
		NSTextField OriginalPathText { get; set; }

		[Action ("BrowseNewPathClick:")]
		partial void BrowseNewPathClick (NSObject sender);

		[Action ("ChangeClick:")]
		partial void ChangeClick (NSObject sender);

		void ReleaseDesignerOutlets ()
		{
			if (OriginalPathText != null) {
				OriginalPathText.Dispose ();
				OriginalPathText = null;
			}

			if (NewPathText != null) {
				NewPathText.Dispose ();
				NewPathText = null;
			}

			if (AddUpdateDictionaryCheck != null) {
				AddUpdateDictionaryCheck.Dispose ();
				AddUpdateDictionaryCheck = null;
			}
		}
	}
}
