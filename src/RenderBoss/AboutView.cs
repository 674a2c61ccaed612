/*
 * Fills the About panel's title with the product name, any non-stable release track and the
 * version, and starts an update check on request.
 */
using System;
using AppKit;
using Foundation;
using System.Threading;

namespace RenderBoss
{
    [Register("AboutView")]
    public class AboutView : NSView
    {
        public AboutView(IntPtr handle) : base(handle) { }

        public override void AwakeFromNib()
        {
            string productText = "Render Boss";
            // When product info is missing or unparsed, the plain default name is kept and only
            // the credit lines are added.
            if(RenderBoss.Info != null && RenderBoss.Info.parsed)
            {
                productText = RenderBoss.Info.Name;

                // A non-stable track is shown in parentheses; stable, empty or whitespace tracks
                // add nothing.
                if(!string.IsNullOrWhiteSpace(RenderBoss.Info.ReleaseTrack) && !RenderBoss.Info.ReleaseTrack.Equals("stable", StringComparison.OrdinalIgnoreCase))
                {
                    productText += $" ({RenderBoss.Info.ReleaseTrack})";
                }

                //normally version already includes release track, but just in case
                productText += $" {RenderBoss.Info.Version}";
            }

            productText +=
                    "\n© 2020 Sample Works LLC" +
                    "\nDeveloped by Jordan Example";

            MainTitleLabel.StringValue = productText; 
        }

        [Outlet]
        AppKit.NSTextField MainTitleLabel { get; set; }

        [Outlet]
        AppKit.NSTextField MoreInfoLabel { get; set; }

        [Action("CheckForUpdatesClick:")]
        void CheckForUpdatesClick(NSObject sender)
        {
            // The check runs on a new thread so the click handler returns at once.
            new Thread(() =>
            {
                RenderBoss.UI.setStatusLabel("Checking for updates...");
                RenderBoss.Updater.checkUpdates(requestedByUser: true);
            }).Start();


        }

        /// <summary>
        /// Disposes each connected label and clears its reference, so a repeat call does nothing.
        /// </summary>
        private void ReleaseDesignerOutlets()
        {
            if (MainTitleLabel != null)
            {
                MainTitleLabel.Dispose();
                MainTitleLabel = null;
            }

            if (MoreInfoLabel != null)
            {
                MoreInfoLabel.Dispose();
                MoreInfoLabel = null;
            }
        }

    }
}
