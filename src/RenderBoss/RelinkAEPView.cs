/*
 * Lets the user move the project file location of the selected jobs. AwakeFromNib fills both path
 * fields from the selection, Browse replaces the new path with a chosen folder, and Change passes
 * the jobs, new folder and dictionary checkbox to changeAepLocation; a null result closes the
 * window, while a result flagged true shows its reason and, on Yes, submits again ignoring
 * warnings.
 */
using System;
using System.Collections.Generic;
using System.Management;
using Newtonsoft.Json;
using Foundation;
using AppKit;
using QuaviBex;
using RenderBoss;
using RenderBoss.Renders;

namespace RenderBoss {
	public partial class RelinkAEPView : NSView
	{
		RenderJob[] jobs = null;

		public RelinkAEPView (IntPtr handle) : base (handle){}
	
		public override void AwakeFromNib ()
		{
			//Get the jobs
			List<RenderJob> jlist = RenderBoss.GetSelectedJobs();
			if (jlist == null) return;

			if (jlist.Count == 0) return;
			else this.jobs = jlist.ToArray();

				// Several jobs show a placeholder; a single job shows the folder of its original
				// location, or the raw value when FolderOnly throws.
				if (jlist.Count > 1) OriginalPathText.StringValue = "(various)";
				if (jlist.Count == 1) {
					try {
						OriginalPathText.StringValue = IO.FolderOnly(jlist[0].bossInfoLocal.originalAepUri);
					} catch (Exception) {
						OriginalPathText.StringValue = jlist[0].bossInfoLocal.originalAepUri;
					}
				}

				this.NewPathText.StringValue = IO.FolderOnly(IO.UriToLocalPath(jlist[0].bossInfoLocal.aepFilepath, false));
		}

		string originalPath = "";

		partial void BrowseNewPathClick (NSObject sender)
		{
			 string originalName = IO.FilenameOnly(this.originalPath, false);

			string result = RenderBossUI.GetUserSelectedFolder();
			if (result == null) return;

			this.NewPathText.StringValue = result;
		}

		partial void ChangeClick (NSObject sender)
		{
			submit(false);
		}

		private void submit(bool ignoreWarnings) {
			//Try to change
			QuaviBex.Result result = RenderBoss.Jobs.changeAepLocation(this.jobs, this.NewPathText.StringValue, this.AddUpdateDictionaryCheck.State == NSCellStateValue.On, ignoreWarnings);

			if (result == null) this.Window.Close();
			else if (result.result) {
				if (MessageBox.Show(result.reason, RenderBoss.Info.Name, MessageBox.Buttons.YesNo, MessageBox.Icons.Information) == MessageBox.Result.Yes) {
					submit(true);
				}
			}
		}
	}
}
