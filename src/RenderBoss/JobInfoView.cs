/*
 * Shows information about a render job as HTML in a web view. On load the controller takes the
 * next selected job, closes any info window already open for that job, and registers itself with
 * the UI. It then starts from an empty page and either lets RenderBoss.PopulateInfoWindow fill it
 * or shows a "No job selected" message and closes its window. The controller unregisters itself
 * when its view disappears.
 */
using System;
using System.Threading;

using Foundation;
using AppKit;
using WebKit;
using RenderBoss.Renders;

namespace RenderBoss
{
    public partial class JobInfoView : NSViewController
    {
        internal RenderJob job;

        public JobInfoView(IntPtr handle) : base(handle)
        {
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            this.job = RenderBoss.GetNextSelectedJob();

            var previousInfoView = RenderBoss.UI.GetInfoViewFromJob(job);
            // Closing the earlier view keeps at most one info window per job.
            if(previousInfoView != null) previousInfoView?.window?.Close();

            RenderBoss.UI.AddJobInfoView(this);


            string source = RenderHtmlInfo.GetHtml("");
            setHtml(source);

            if (job != null)
            {
                RenderBoss.PopulateInfoWindow(this,true,true);
            }
            else
            {
                source = RenderHtmlInfo.GetHtml("<h2>No job selected.</h2>");
                setHtml(source);


                // The view may not be in a window yet during ViewDidLoad. This code polls up to
                // 500 times, sleeping 1 ms between tries, and closes the window once View.Window
                // is set. If the window is still null after 500 tries, it stays open.
                new Thread(new ThreadStart(delegate {
                    InvokeOnMainThread(() =>
                    {
                        for (int uiCounter = 0; uiCounter < 500; ++uiCounter)
                        {
                            if (window == null)
                            {
                                Thread.Sleep(1);
                            }
                            else
                            {
                                Console.WriteLine(string.Format("Took {0} cycles", uiCounter));
                                window.Close();
                                break;
                            }
                        }
                    });

                })).Start();
            }
            
        }

        public override void ViewDidDisappear()
        {
            base.ViewDidDisappear();
            RenderBoss.UI.RemoveJobInfoView(this);
        }

        /// <summary>
        /// Null until the view is attached to a window.
        /// </summary>
        internal NSWindow window { get {return View.Window; } }

        public void setHtml(string html)
        {
            // Dispatches to the main thread, so callers on worker threads can also set the page.
            InvokeOnMainThread(() => { 
            HtmlView.LoadHtmlString(html, new NSUrl(""));
                });
            
        }
    }
}
