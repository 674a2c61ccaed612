#pragma warning disable 1591

namespace RenderBoss
{
	[global::Foundation.Register ("JobInfoView")]
	partial class JobInfoView
	{
		[global::Foundation.Outlet]
		WebKit.WKWebView HtmlView { get; set; }
		
		void ReleaseDesignerOutlets ()
		{
			if (HtmlView != null) {
				HtmlView.Dispose ();
				HtmlView = null;
			}
		}
	}
}
#pragma warning restore 1591
