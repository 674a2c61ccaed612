/*
 * Acts as the controller for the main macOS window: it binds designer outlets, forwards button and
 * menu actions to the static RenderBoss services, and exposes setters that other code calls to
 * update labels, tables, console text and charts. Most setters hop onto the main thread through
 * InvokeOnMainThread (synchronous) or BeginInvokeOnMainThread (queued), so background workers can
 * call them. ViewDidLoad wires the app together: it creates RenderBossUI around this controller,
 * builds the RenderBoss instance from it, then pushes the loaded settings into the controls. Two
 * charts are drawn by hand from NSTextField rectangles: a per-thread-count bar chart fed by
 * setSpeedForThreadCount, and a frame-history line chart fed by addPerformanceHistoryPoint. Both
 * keep their views in lists and reuse them across redraws, and resetPerformanceCharts tears them
 * down. Table updates are skipped when the incoming table hash equals the one drawn last.
 */
using AppKit;
using CoreGraphics;
using Foundation;
using QuaviBex;
using RenderBoss.Renders;
using RenderBoss.Tables;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace RenderBoss
{
	/// <summary>
	/// Exposes the class to the Objective-C runtime under the name "ViewController". The storyboard
	/// uses that name to create this controller and connect the outlets and actions declared below.
	/// </summary>
	[Register("ViewController")]
	public class ViewController : NSViewController
	{
		/// <summary>
		/// The RenderBoss instance that ViewDidLoad builds from the RenderBossUI wrapper.
		/// </summary>
		public RenderBoss boss;
		/// <summary>
		/// Hash of the machines table drawn last. It starts null, so the first non-null hash never
		/// matches it and the first table is always drawn.
		/// </summary>
		private string lastTableHash_machines;
		/// <summary>
		/// Hash of the render jobs table drawn last. UpdateRenderJobsTable uses it the same way as
		/// the machines hash.
		/// </summary>
		private string lastTableHash_jobs;

		/// <summary>
		/// Groups the views that make up one chart element: a filled rectangle and up to two
		/// labels. The per-thread bar chart sets all three. The history chart's scale lines set
		/// only bar and yLabel, so xLabel stays null there.
		/// </summary>
		private struct ChartBar
        {
			public NSTextField bar;
			public NSTextField xLabel;
			public NSTextField yLabel;
        }

		/// <summary>
		/// One sample in the history line chart: its data plus the views that
		/// drawMachinePerformanceLineChart creates lazily. Because this is a struct, the draw
		/// method must write its modified copy back into the list, or the views would be lost.
		/// </summary>
		private struct LinePoint
        {
			/// <summary>
			/// True for the first point and for any point whose thread count differs from the point
			/// before it. Such points are drawn as a taller orange mark with a thread-count label.
			/// </summary>
			public bool isThreadChange;
			public int frame;
			public int threadCount;
			public double speed;
			public NSTextField mainLine;
			public NSTextField connectingLine;
			public NSTextField xLabel;
			public NSTextField yLabel;
        }

		#region less important

		/// <summary>
		/// Text shown above a per-thread bar slot that has no recorded speed.
		/// </summary>
		private const string NO_DATA = "n/a";

		/// <summary>
		/// Axis caption for the history chart. It is created on the first draw and re-added to the
		/// chart view whenever it has been detached.
		/// </summary>
		private NSTextField perfHistoryLegendX = null;
		private NSTextField perfHistoryLegendY = null;
		/// <summary>
		/// Lowest truncated speed seen by addPerformanceHistoryPoint. A value of 0 counts as "not
		/// set yet", so the next point always replaces it.
		/// </summary>
		private int minChartPoint = 0;
		/// <summary>
		/// Highest truncated speed plus one. It is the top of the history chart's y mapping, and
		/// resetPerformanceCharts sets it back to 0.
		/// </summary>
		private int maxChartPoint = 0;

		/// <summary>
		/// Null while the view is not in a window. close and reopen catch the exceptions this can
		/// cause.
		/// </summary>
		private NSWindow window => View.Window;

		#endregion

		#region timer menu test stuff


		/// <summary>
		/// Maps each job context menu item to the path it should open. JobListAction replaces the
		/// whole map, and activate_openFromDictionary looks up the clicked item in it.
		/// </summary>
		private Dictionary<NSMenuItem, string> OutputFileDictionary = new Dictionary<NSMenuItem, string>();

		/// <summary>
		/// Items that already have activate_openFromDictionary attached. Repeated JobListAction
		/// calls then do not stack handlers, which would open the same file once per stacked
		/// handler.
		/// </summary>
		private List<NSMenuItem> MenuItemsActivatedListener = new List<NSMenuItem>();

		/// <summary>
		/// Sentinel meaning "no previous point" when the history chart draws connecting lines. Real
		/// points never sit at x 0, because their x starts at widthAvailable, which is at least 30.
		/// </summary>
		private readonly CGPoint START_POINT = new CGPoint(0, 0);

		/// <summary>
		/// Background colour of the history chart's grid lines.
		/// </summary>
		private NSColor chartScaleColor = NSColor.TextBackground;

		/// <summary>
		/// Speed keyed by thread count, the source data for the per-thread bar chart. Each key is
		/// one bar.
		/// </summary>
		public Dictionary<int, double> speedPerThreadCount = new Dictionary<int, double>();
		/// <summary>
		/// Bar views reused by drawThreadPerformanceChart, one per slot in the thread-count range.
		/// </summary>
		List<ChartBar> performancePerThreadChartBars = new List<ChartBar>();
		/// <summary>
		/// History samples in insertion order. The chart places them by list index, not by frame
		/// number.
		/// </summary>
		List<LinePoint> performanceHistoryChartPoints = new List<LinePoint>();
		/// <summary>
		/// Vertical grid lines and frame-number labels, reused between history chart redraws.
		/// </summary>
		List<ChartBar> perfHistoryScaleLabelsX = new List<ChartBar>();
		/// <summary>
		/// Horizontal grid lines and speed labels, reused between history chart redraws.
		/// </summary>
		List<ChartBar> perfHistoryScaleLabelsY = new List<ChartBar>();

		/// <summary>
		/// Number of gaps on the frame axis: 8 gaps give 9 vertical lines and labels.
		/// </summary>
		int performanceHistoryChartScaleStepCountX = 8;
		/// <summary>
		/// Number of gaps on the speed axis: 4 gaps give 5 horizontal lines and labels.
		/// </summary>
		int performanceHistoryChartScaleStepCountY = 4;

		/// <summary>
		/// Simulated frame counter advanced by Test2_Click.
		/// </summary>
		int currentFrame = 1;
		int test;
		/// <summary>
		/// Simulated thread count for Test2_Click. It starts at 0 to 3 and is raised to 1 before
		/// the first use.
		/// </summary>
		int currentThreadCount = new Random().Next(4);

		// Shared comms folder - watch it
		FileChangeDetector folder = new FileChangeDetector(@"/Volumes/Projects/_Render Boss/Nodes");


		#endregion

		/// <summary>
		/// Constructor the runtime calls with the native handle when it loads the controller from
		/// the storyboard.
		/// </summary>
		public ViewController (IntPtr handle) : base (handle)
		{
		}

		// called from the boss class when user should say stuff first time
		internal void ShowFirstTimeNotice(bool show)
        {
			// Runs synchronously on the main thread. Passing false hides the notice box.
			InvokeOnMainThread(() =>
			{
				FirstTimeNotice.Hidden = !show;
			});
		}
        
		/// <summary>
		/// The order here matters. RenderBoss.UI must exist before the RenderBoss constructor
		/// receives it and before matchUIToSettings, which calls
		/// RenderBoss.UI.updateTargetThreadsView. Settings are read from file only when
		/// Settings.allLoaded is still false.
		/// </summary>
		public override void ViewDidLoad ()
		{
			base.ViewDidLoad ();
			// The dev options tab is removed at startup; showHideDevOptions(true) puts it back.
			showHideDevOptions(false);
			RenderBoss.UI = new RenderBossUI(this);
			boss = new RenderBoss(RenderBoss.UI);
			matchUIToSettings(!RenderBoss.Settings.allLoaded);
			// The stored flag goes straight to BottomPanel.Hidden; see ShowHideBottomPanel.
			ShowHideBottomPanel(RenderBoss.Settings.showBottomPanel);

			if (RenderBoss.Settings.startOnTray)
			{
				// Hides the whole application right after load when the start-on-tray setting is
				// on.
				AppKit.NSApplication.SharedApplication.Hide(this);
			}
			// Raises the BgWorker flags for both queues, so the machines and jobs tables are
			// requested to refresh once loading is done.
			RenderBoss.BgWorker.updateNeeded_MachineQueue = true;
			RenderBoss.BgWorker.updateNeeded_RenderJobQueue = true;
			Console.WriteLine("Set Update machine and Job Queue to true");
		}

		#region JobMenu Populator


		#region menu populator

		/// <summary>
		/// Draws a machines table on the main thread. Null input is ignored, and so is a table
		/// whose hash equals the last one drawn. The hash is stored before FillUITable runs, so a
		/// fill that throws is not retried for the same table.
		/// </summary>
		internal void UpdateMachinesTable(TableForUI machineTable)
		{
			InvokeOnMainThread(() =>
			{
				if (machineTable == null)
				{
					return;
				}
				string thisHash = machineTable.hash;
				if (thisHash.Equals(lastTableHash_machines))
				{
					return;
				}
				Logger.Add(String.Format("Printing Machines Table - Rows: {0}", machineTable.RowCount));
				lastTableHash_machines = thisHash;
				machineTable.FillUITable(MachinesTable);
			});
		}

		/// <summary>
		/// Reads the current selection directly from the table view. Unlike the setters in this
		/// file, it does not switch to the main thread.
		/// </summary>
		internal NSIndexSet GetSelectedMachinesIndices()
        {
			return MachinesTable.SelectedRows;
        }

		internal NSIndexSet GetSelectedJobsIndices()
		{
			return RenderJobsTable.SelectedRows;
		}


		/// <summary>
		/// Same hash check as UpdateMachinesTable. When the hash is unchanged the call is dropped
		/// entirely, including a replaceAll request.
		/// </summary>
		internal void UpdateRenderJobsTable(TableForUI renderJobsTableData, bool replaceAll = false)
        {
			InvokeOnMainThread(()=>
            {

				if (renderJobsTableData == null)
				{
					return;
				}
				string thisHash = renderJobsTableData.hash;
				if (thisHash.Equals(lastTableHash_jobs))
				{
					return;
				}
				lastTableHash_jobs = thisHash;
                // replaceAll is passed on unchanged to FillUITable.
                renderJobsTableData.FillUITable(RenderJobsTable, replaceAll);
            });
        }

		/// <summary>
		/// Attaches the open handler at most once per menu item, tracked in
		/// MenuItemsActivatedListener.
		/// </summary>
		private void addOpenFromDictionaryListener(NSMenuItem item)
		{
			if (!MenuItemsActivatedListener.Contains(item))
			{
                item.Activated += activate_openFromDictionary;
				MenuItemsActivatedListener.Add(item);
			}
		}
		/// <summary>
		/// Opens the path mapped to the clicked menu item. A null path returns early. A missing key
		/// throws KeyNotFoundException, which the empty catch swallows together with any failure
		/// from MacTools.OpenFile, so such a click does nothing.
		/// </summary>
		private void activate_openFromDictionary(System.Object sender, System.EventArgs e)
        {
			NSMenuItem item = (NSMenuItem)sender;
			try
			{
				string path = OutputFileDictionary[item];

				if (path == null)
				{
					return;
				}
				// run it
				MacTools.OpenFile(path);
			}
			catch (Exception)
			{ }
		}

		#endregion

		#endregion

		#region settings UI stuff

		/// <summary>
		/// Copies back only the work folder text and the scroll-to-bottom check. Auto-start and
		/// thread style are written to settings by their own handlers when changed.
		/// SaveOptionsClick calls this before Settings.save, so the saved file sees the UI values.
		/// </summary>
		private void matchSettingsToUI()
        {
			RenderBoss.Settings.workfolder = WorkFolderLabel.StringValue;
			// A checkbox IntValue of 1 means checked.
			RenderBoss.Settings.scrollToBottom = AEConsoleScrollToBottomCheck.IntValue == 1;
		}

		/// <summary>
		/// Sets the auto-start checkbox on the main thread: true maps to On and false to Off.
		/// </summary>
		internal void setAutoStartCheck(bool on)
		{
			InvokeOnMainThread(()=>
			{
				NSCellStateValue checkState = NSCellStateValue.Off;
				if (on)
				{
					checkState = NSCellStateValue.On;
				}

				AutoStartCheckbox.State = checkState;
			});
		}


		/// <summary>
		/// Pushes settings into the controls, optionally reloading them from file first. The work
		/// folder label is set outside the try, and the remaining controls inside it. Any exception
		/// from the remaining controls is logged and the rest of the block is skipped.
		/// </summary>
		private void matchUIToSettings(bool loadFromFile = false)
		{
			if (loadFromFile)
			{
				RenderBoss.Settings.load();
			}

			string fullpath = RenderBoss.Settings.workfolder;

			WorkFolderLabel.StringValue = fullpath;

			try
			{
				setAutoStartCheck(RenderBoss.Settings.watchWorkFolder);

				AEConsoleScrollToBottomCheck.IntValue = RenderBoss.Settings.scrollToBottom ? 1 : 0;
				// The thread management policy is stored as a dropdown index, the same index
				// ThreadStyleDropdown_Change saves.
				ThreadStyleDropdown.SelectItem(ThreadStyleDropdown.ItemAtIndex(RenderBoss.Settings.threadManagementPolicy));

				// Refreshes the target-threads display through the RenderBossUI wrapper, so
				// RenderBoss.UI must already be set.
				RenderBoss.UI.updateTargetThreadsView();
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, "Checkboxes in UI were null, apparently.");
			}

		}

		#endregion

		/// <summary>
		/// Reads and writes the label directly, without switching to the main thread.
		/// </summary>
		internal String workFolderText
		{
			get { return WorkFolderLabel.StringValue; }
			set { WorkFolderLabel.StringValue = value; }
		}

		#region reporting to UI

		/// <summary>
		/// Because SetAEConsoleText always adds a newline, clearing leaves the console holding a
		/// single line break, not an empty string.
		/// </summary>
		internal void ClearAEConsole()
		{
			SetAEConsoleText(string.Empty);
		}
		/// <summary>
		/// Appends the text plus a newline to the console.
		/// </summary>
		internal void PrintToAEConsole(String txt)
		{
			SetAEConsoleText(txt, true);
		}
		/// <summary>
		/// Posts a macOS user notification with the default sound. The title is set only when it is
		/// not blank, and the call does not switch threads.
		/// </summary>
		internal void ShowNotification(string message, string title)
		{
			NSUserNotification notification = new NSUserNotification();
			if (!string.IsNullOrWhiteSpace(title)) { notification.Title = title; }
			notification.InformativeText = message;
			notification.SoundName = (string)NSUserNotification.NSUserNotificationDefaultSoundName;
			NSUserNotificationCenter.DefaultUserNotificationCenter.DeliverNotification(notification);
		}
		/// <summary>
		/// Queues the update with BeginInvokeOnMainThread and returns before the text changes. When
		/// concatenating, the current text is read at execution time, so queued appends build up in
		/// order. If the scroll check is on, it scrolls to a point at the text view's full bounds
		/// height, which shows the end.
		/// </summary>
		internal void SetAEConsoleText(string value, bool concat = false)
		{
			BeginInvokeOnMainThread(() =>
			{
				string newValue = value + Environment.NewLine;
				if (concat)
				{
					newValue = AEConsoleText.String + newValue;
				}

				AEConsoleText.Value = newValue;
				if (this.AEConsoleScrollToBottomCheck.IntValue == 1)
				{
					AEConsoleText.ScrollPoint(new CGPoint(0, AEConsoleText.Bounds.Height));
				}
			});

		}

		/// <summary>
		/// Write-only and asynchronous: the int is converted to double for the progress indicator.
		/// </summary>
		internal int ProgressBar
		{
			set
			{
				BeginInvokeOnMainThread(() =>
				{
					RenderProgressBar.DoubleValue = (double)value;
				});
				
			}
		}

		/// <summary>
		/// The getter reads the label at once while the setter is queued, so a get right after a
		/// set can still return the old text.
		/// </summary>
		internal string StatusLabelText
        {
            get { return StatusLabel.StringValue; }
            set
            {
                BeginInvokeOnMainThread(() =>
                {
                    StatusLabel.StringValue = value;
                });
            }
		}

		/// <summary>
		/// Not switched to the main thread. Setting any text also unhides the label.
		/// </summary>
		internal string ThreadNoticeText
        {
            get { return ThreadNoticeLabel.StringValue; }
            set
			{
                ThreadNoticeLabel.StringValue = value;
                ThreadNoticeLabel.Hidden = false;
            }
        }

		/// <summary>
		/// Reads and writes the label colour directly, without switching threads.
		/// </summary>
		internal NSColor ThreadNoticeColor
        {
			set
			{
                ThreadNoticeLabel.TextColor = value;
            }
			get { return ThreadNoticeLabel.TextColor; }
        }

		/// <summary>
		/// Enables or disables both stop controls together. The catch logs anything the invoke call
		/// throws.
		/// </summary>
		internal void setStopButtonsEnabled(bool enabled)
		{
			try
			{
				InvokeOnMainThread(() =>
				{
					CancelQueueButton.Enabled = enabled;
					StopRenderButton.Enabled = enabled;
				});
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, $"Invoking setStopButtonsEnabled({enabled})");
			}

		}

		/// <summary>
		/// The inner catch swallows failures setting the two buttons, and the outer one logs
		/// failures of the invoke itself.
		/// </summary>
		internal void setThreadButtonsEnabled(bool enabled)
		{
			try
			{
				InvokeOnMainThread(() =>
				{
					try
					{
						AddThreadButton.Enabled = enabled;
						RemoveThreadButton.Enabled = enabled;
					}
					catch { }
				});
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, $"Invoking setThreadButtonsEnabled({enabled})");
			}
		}

		/// <summary>
		/// Sets the current-threads text synchronously on the main thread.
		/// </summary>
		internal void setCurrentThreadsText(String text)
		{
			InvokeOnMainThread(() =>
			{
				CurrentThreadsText.StringValue = text;
			});
		}

		/// <summary>
		/// Writes to the target threads field, synchronously on the main thread.
		/// </summary>
		internal void setCurrentRenderTargetText(string text)
		{
			InvokeOnMainThread(() =>
			{
				TargetThreadsText.StringValue = text;
			});
		}

		internal void flashTargetThreadText(NSColor color)
		{
		}

		/// <summary>
		/// Null hides the crash notice. Any other value, the empty string included, shows the label
		/// with that text.
		/// </summary>
		internal void setThreadCrashLabelText(string text)
		{
			InvokeOnMainThread(() =>
			{
				if (text == null)
				{
					ThreadCrashNoticeLabel.Hidden = true;
					return;
				}
				ThreadCrashNoticeLabel.Hidden = false;
				ThreadCrashNoticeLabel.StringValue = text;
			});
		}

		/// <summary>
		/// Sets the output label synchronously on the main thread.
		/// </summary>
		internal void setOutputLabel(String text)
		{
			InvokeOnMainThread(() =>
			{
				OutputLabel.StringValue = text;
			});
		}

		/// <summary>
		/// Synchronous counterpart of the StatusLabelText setter, which queues its update instead.
		/// </summary>
		internal void setStatusLabel(String text)
		{
			InvokeOnMainThread(() =>
			{
				StatusLabel.StringValue = text;
			});
		}
		#endregion


		#region Many other handy functions


		/// <summary>
		/// Closes the window. When there is no window, the null reference or argument exceptions
		/// are swallowed.
		/// </summary>
		internal void close()
		{
			try
			{
				window.Close();
			}
			catch (ArgumentNullException)
            {

            }
			catch(NullReferenceException)
            {

            }
        }
		/// <summary>
		/// Wraps the existing window in a new NSWindowController and shows it. Only
		/// ArgumentNullException is caught here.
		/// </summary>
		internal void reopen()
		{
			try
			{
				NSWindowController win = new NSWindowController(window);
				win.ShowWindow(this);
			}
			catch (ArgumentNullException)
            { }
        }


		/// <summary>
		/// Selects the tab at the given zero-based index of the main tab view.
		/// </summary>
		internal void selectTab(int panel)
        {
			MainTabbedPanel.SelectAt(panel);
        }

		/// <summary>
		/// Passes the current Hidden state, so a visible panel gets true and is hidden, and a
		/// hidden panel gets false and is shown.
		/// </summary>
		internal void ToggleBottomPanel()
		{
			ShowHideBottomPanel(!BottomPanel.Hidden);
		}
		/// <summary>
		/// The argument is written straight to BottomPanel.Hidden, so true hides the panel. The
		/// same value goes into Settings.showBottomPanel, and ViewDidLoad passes it back, restoring
		/// the same state. The toggle button is Off when the argument is true and On when it is
		/// false.
		/// </summary>
		internal void ShowHideBottomPanel(bool show)
        {
			BottomPanel.Hidden = show;
			RenderBoss.Settings.showBottomPanel = show;
			if (show)
			{
				ShowHideBottomPanelButton.State = NSCellStateValue.Off;
			}
			else
			{
				ShowHideBottomPanelButton.State = NSCellStateValue.On;
			}

		}


		/// <summary>
		/// Updates the stats fields only while the bottom panel is visible. Calls made while it is
		/// hidden are dropped, so the fields show the data of the next call after the panel
		/// reopens. Null members leave their field unchanged, and any exception is swallowed.
		/// </summary>
		internal void fillStatsPanel(UIStatsInfo info)
		{
			try
			{
				InvokeOnMainThread(() =>
				{
					if (BottomPanel.Hidden)
					{
						return;
					}

					if (info.secsPerFrameRaw != null)
					{
						stats_secsPerFrameRaw.StringValue = info.secsPerFrameRaw;
					}
					if (info.secsPerFrameThisMachine != null)
					{
						stats_secsPerFrameThisMachine.StringValue = info.secsPerFrameThisMachine;
					}
					if (info.secsPerFrameAllMachines != null)
					{
						stats_secsPerFrameAllMachines.StringValue = info.secsPerFrameAllMachines;
					}
					if (info.estimatedFinish != null)
					{
						stats_EstimatedFinish.StringValue = info.estimatedFinish;
					}
					if (info.frameCount != null)
					{
						stats_Frames.StringValue = info.frameCount;
					}
					if (info.timeElapsed != null)
					{
						stats_Elapsed.StringValue = info.timeElapsed;
					}
					if (info.remaining != null)
					{
						stats_Remaining.StringValue = info.remaining;
					}
				});
			}
			catch (Exception)
			{ }
		}


		/// <summary>
		/// Sets text and background colour of the CPU, free RAM and GPU RAM fields synchronously on
		/// the main thread.
		/// </summary>
		internal void fillSystemData(string cpuText, string freeRam, string freeGpuRam,
			NSColor cpuColor, NSColor freeRamColor, NSColor gpuColor)
		{
			InvokeOnMainThread(() =>
			{
				{
					PerfMonitor_CPU.StringValue = cpuText;
					PerfMonitor_FreeRAM.StringValue = freeRam;
					PerfMonitor_GPURAM.StringValue = freeGpuRam;

					PerfMonitor_CPU.BackgroundColor = cpuColor;
					PerfMonitor_FreeRAM.BackgroundColor = freeRamColor;
					PerfMonitor_GPURAM.BackgroundColor = gpuColor;
				}
			});
		}


		/// <summary>
		/// Detaches every view of both charts and clears the history points, the per-thread bars
		/// and the speed data. It also resets the y range to 0. The scale label lists are not
		/// cleared, so the history draw reuses those views and re-adds them when their Superview is
		/// null.
		/// </summary>
		public void resetPerformanceCharts()
        {
			InvokeOnMainThread(() => {
				maxChartPoint = 0;
				minChartPoint = 0;
				foreach (LinePoint point in performanceHistoryChartPoints)
				{
					point.mainLine?.RemoveFromSuperview();
					point.connectingLine?.RemoveFromSuperview();

					point.xLabel?.RemoveFromSuperview();
					point.yLabel?.RemoveFromSuperview();
				}

				List<ChartBar> allBars = new List<ChartBar>();
				allBars.AddRange(perfHistoryScaleLabelsX);
				allBars.AddRange(perfHistoryScaleLabelsY);
				allBars.AddRange(performancePerThreadChartBars);

				foreach (ChartBar bar in allBars)
				{
					bar.bar?.RemoveFromSuperview();
					bar.xLabel?.RemoveFromSuperview();
					bar.yLabel?.RemoveFromSuperview();
				}

				performancePerThreadChartBars.Clear();
				performanceHistoryChartPoints.Clear();
				speedPerThreadCount.Clear();
            });
		}

		/// <summary>
		/// Inserts or overwrites the speed for a thread count. It does not redraw and does not
		/// switch threads, so call drawThreadPerformanceChart afterwards.
		/// </summary>
		public void setSpeedForThreadCount(int threadCount, double speed)
        {
			if (speedPerThreadCount.ContainsKey(threadCount))
			{
				speedPerThreadCount[threadCount] = speed;
				return;
			}
			speedPerThreadCount.Add(threadCount, speed);
        }

		/// <summary>
		/// Appends one history sample and widens the integer y range; it does not redraw. Example:
		/// speeds 12.7, 8.2 and 30.0 give min 12 then 8, and max 13, still 13, then 31.
		/// </summary>
		public void addPerformanceHistoryPoint(StatsPanelInfo info)
		{
			LinePoint newLine = new LinePoint
			{
				frame = info.frameNumber,
				speed = info.averageSecsPerThread,
				threadCount = info.threadCount,
				isThreadChange = true
			};

			// Only the first point keeps the default true. Every later point compares its thread
			// count with the previous one.
			if (performanceHistoryChartPoints.Count > 0)
			{
				newLine.isThreadChange = performanceHistoryChartPoints[performanceHistoryChartPoints.Count - 1].threadCount != info.threadCount;
			}

			// Zero acts as "unset", so the first point always sets the minimum. The speed is
			// truncated toward zero.
			if (minChartPoint == 0 || newLine.speed < minChartPoint)
			{
				minChartPoint = (int)newLine.speed;
			}
			// One is added after truncation so the top of the scale lies above this point. A later
			// speed equal to that top does not raise it.
			if (newLine.speed > maxChartPoint)
			{
				maxChartPoint = ((int)newLine.speed) + 1;
			}

			performanceHistoryChartPoints.Add(newLine);
		}

		/// <summary>
		/// Makes a borderless, read-only text field whose background colour serves as a solid
		/// rectangle. It defaults to the system blue colour.
		/// </summary>
		public NSTextField GetItemForGraph(CGRect rect, NSColor color = null )
        {
			if (color == null)
            {
				color = NSColor.SystemBlueColor;
            }
			NSTextField item = new NSTextField(rect);
			item.Bordered = false;
			item.Editable = false;
			item.BackgroundColor = color;
			return item;
        }
		/// <summary>
		/// Makes a read-only label with no background or bezel. CGRect.Null selects the
		/// parameterless NSTextField constructor instead of a framed one.
		/// </summary>
		public NSTextField GetTransparentLabel(CGRect rect, string text = "", NSTextAlignment alignment = NSTextAlignment.Center)
        {
            NSTextField item;
            if (rect == CGRect.Null)
            {
				item = new NSTextField();
			}
			else
            {
				item = new NSTextField(rect);
			}
			
			item.Editable = false;
			item.DrawsBackground = false;
			item.Bezeled = false;
			item.Alignment = alignment;
			item.StringValue = text;
			return item;
        }

		/// <summary>
		/// Draws the history line chart, then the per-thread bar chart. Each queues its own
		/// main-thread work.
		/// </summary>
		public void drawAllCharts()
        {
			drawMachinePerformanceLineChart();
			drawThreadPerformanceChart();
        }

		/// <summary>
		/// Draws one slot per thread count from the smallest to the largest key, and slots without
		/// data show n/a. Example: a width of 300 and keys 2, 3 and 5 give 4 slots of 75 each, bars
		/// 60 wide with a 7.5 margin. The slot for 4 threads starts at x 157.5. With no data, min
		/// and max stay 0, giving one slot labelled 0.
		/// </summary>
		public void drawThreadPerformanceChart()
		{
			InvokeOnMainThread(() => {
				const int FontChartXYSize = 12;

				// get our max and min values so we can calculate our scale
				double maxVal = 0;
				int minThreads = 0;
				int maxThreads = 0;

				foreach (var point in speedPerThreadCount)
				{
					// Bar heights are scaled against this maximum speed, so the fastest bar fills
					// the full chart height.
					if (point.Value > maxVal)
					{
						maxVal = point.Value;
					}
					// A minimum of 0 is treated as unset here as well, so the first key always
					// replaces it.
					if (minThreads == 0 || point.Key < minThreads)
					{
						minThreads = point.Key;
					}
					if (point.Key > maxThreads)
					{
						maxThreads = point.Key;
					}
				}

				// start at the top.
				int yy = FontChartXYSize + 3;
				float width = (float)(PerformanceChartView.Frame.Size.Width);
				// Reserves a strip of yy at the bottom for the thread-count labels and another
				// above the tallest bar for its value label.
				float height = (float)PerformanceChartView.Frame.Size.Height - 2 * yy;
				int chartWidthInBlocks = maxThreads - minThreads + 1;

				float fullBarWidth = width / chartWidthInBlocks;
				// Each bar takes four fifths of its slot and is centred by half the remainder on
				// each side.
				float barWidth = fullBarWidth * 4.0f / 5.0f;
				float barLeftMargin = (fullBarWidth - barWidth) / 2.0f;

				NSFont fontForChart = null;
				int chartNumFontSize = 12;

				// The font shrinks as slots get narrower: 12 below 5 slots, 11 for 5 to 9, 9 for
				// 10 to 15 and 7 from 16 up.
				if (chartWidthInBlocks >= 5)
                {
					chartNumFontSize = 11;
				}
				if (chartWidthInBlocks >= 10)
				{
					chartNumFontSize = 9;
				}
				if (chartWidthInBlocks >= 16)
				{
					chartNumFontSize = 7;
				}

				fontForChart = OutputLabel.Font.GetFont(chartNumFontSize);

				for (int i = 0; i < chartWidthInBlocks; i++)
                {
					float x = barLeftMargin + fullBarWidth * i;
					int threadCount = i + minThreads;

					double speed = 0;
					double yHeight = 0;

					bool hasData = speedPerThreadCount.ContainsKey(threadCount);
					if (hasData)
					{
						speed = speedPerThreadCount[threadCount];
						// Guards the division when every recorded speed is 0. Those bars keep zero
						// height but still show their value.
						if (maxVal != 0)
						{
							yHeight = speed * height / maxVal;
						}
					}

					Console.WriteLine($"Rect: {x} {yy} {barWidth} {yHeight}");
					CGRect rect = new CGRect(x, yy, barWidth, yHeight);
					// Creates views only for slots beyond those already built. Existing bars are
					// moved and relabelled in place.
					if (performancePerThreadChartBars.Count <= i)
					{
						// not enough items, create a new bar
						NSTextField bar = GetItemForGraph(rect);
						NSTextField xLabel = GetTransparentLabel(new CGRect(x, 0, barWidth, yy), threadCount.ToString());
						NSTextField yLabel = GetTransparentLabel(new CGRect(x, yy + yHeight, barWidth, yy), NO_DATA);
						xLabel.Font = fontForChart;
						yLabel.Font = fontForChart;
						if (hasData)
                        {
							// Speeds are shown with two decimals, for example 41.7 becomes 41.70.
							yLabel.StringValue = speed.ToString("0.00");
						}
						
						ChartBar newBar = new ChartBar
						{
							bar = bar,
							xLabel = xLabel,
							yLabel = yLabel
						};
						performancePerThreadChartBars.Add(newBar);

						PerformanceChartView.AddSubview(bar);
						PerformanceChartView.AddSubview(xLabel);
						PerformanceChartView.AddSubview(yLabel);
					}
					else
					{
						// different view - just replace the values so we don't create all those extra frames.
						performancePerThreadChartBars[i].bar.SetFrameSize(rect.Size);
						performancePerThreadChartBars[i].bar.SetFrameOrigin(new CGPoint(rect.X, rect.Y));

						performancePerThreadChartBars[i].xLabel.SetFrameSize(new CGSize(rect.Width, yy));
						performancePerThreadChartBars[i].xLabel.SetFrameOrigin(new CGPoint(rect.X, 0));
						performancePerThreadChartBars[i].xLabel.StringValue = threadCount.ToString();
						performancePerThreadChartBars[i].xLabel.Font = fontForChart;

						performancePerThreadChartBars[i].yLabel.SetFrameSize(new CGSize(rect.Width, yy));
						performancePerThreadChartBars[i].yLabel.SetFrameOrigin(new CGPoint(rect.X, yy + yHeight));
						performancePerThreadChartBars[i].yLabel.Font = fontForChart;
						if (hasData)
                        {
							performancePerThreadChartBars[i].yLabel.StringValue = speed.ToString("0.00");
						}
						else
                        {
							// A reused slot that no longer has data must be reset to n/a
							// explicitly, or it would keep the old value.
							performancePerThreadChartBars[i].yLabel.StringValue = NO_DATA;
						}
					}
				}
				// remove remaining ones
				for (int i = chartWidthInBlocks; i < performancePerThreadChartBars.Count; i++)
                {
					// Slots beyond the current range are detached from the chart view before they
					// are dropped from the list.
					performancePerThreadChartBars[i].bar.RemoveFromSuperview();
					performancePerThreadChartBars[i].xLabel.RemoveFromSuperview();
					performancePerThreadChartBars[i].yLabel.RemoveFromSuperview();
				}
				// Trims the list to exactly chartWidthInBlocks bars, matching the views still on
				// screen.
				performancePerThreadChartBars.RemoveRange(chartWidthInBlocks, performancePerThreadChartBars.Count - chartWidthInBlocks);
			});
        }

		/// <summary>
		/// Draws the history chart: frame-number grid lines, speed grid lines, then one short
		/// horizontal segment per point, joined by vertical connectors. It returns at once when
		/// there are no points. Existing views are moved and reused, and new ones are created only
		/// for items beyond those already built.
		/// </summary>
		public void drawMachinePerformanceLineChart()
		{
			InvokeOnMainThread(() =>
			{
				if (performanceHistoryChartPoints == null)
				{
					return;
				}
				if (performanceHistoryChartPoints.Count == 0)
				{
					return;
				}

				int yLegendWidth = 26;
				int yLegendHeight = 10;
				int normalBarWidth = 0;
				int normalBarHeight = 0;
				int scaleValue = 0;
				// The left legend widens with the digit count of the maximum: 26 up to 99, then 4
				// more per digit, up to 46 above 999999. For example, a maximum of 1500 gives 34.
				if (maxChartPoint > 999999)
                {
					yLegendWidth = 46;
				}
				else if (maxChartPoint > 99999)
                {
					yLegendWidth = 42;
				}
				else if (maxChartPoint > 9999)
				{
					yLegendWidth = 38;
				}
				else if (maxChartPoint > 999)
                {
					yLegendWidth = 34;
                }
				else if (maxChartPoint > 99)
                {
					yLegendWidth = 30;
                }

				float widthAvailable = yLegendWidth + 4; // for some padding to the right of the graph
				// Leaves 24 pixels below the plot for the frame labels and the axis caption.
				float heightAvailable = 2 * yLegendHeight + 4; // padding above and below the chart

				float width = (float)(PerformanceHistoryChartView.Frame.Size.Width) - widthAvailable;
				float height = (float)PerformanceHistoryChartView.Frame.Size.Height - heightAvailable;

				int count = performanceHistoryChartPoints.Count;
				CGPoint connectFrom = START_POINT;

				int threadLabelSide = 1;
				int threadLabelGap = 5;
				int threadLabelWidth = 20;
				int threadLabelHeight = 15;

				NSFont scaleFont = OutputLabel.Font.GetFont(9);

				if (perfHistoryLegendX == null)
                {
					// create it
					perfHistoryLegendX = GetTransparentLabel(new CGRect(widthAvailable, 0, width, (float)yLegendHeight+1), "Frame Number");

					perfHistoryLegendX.Font = scaleFont.GetFont(9.5f);
					PerformanceHistoryChartView.AddSubview(perfHistoryLegendX);
				}
				if (perfHistoryLegendX.Superview == null)
                {
					PerformanceHistoryChartView.AddSubview(perfHistoryLegendX);
				}

				// The frame axis spans the first and last points' frames, while points are placed
				// by list index. Uneven frame gaps are therefore not reflected in the horizontal
				// spacing.
				int minFrame = performanceHistoryChartPoints[0].frame;
				int maxFrame = performanceHistoryChartPoints[performanceHistoryChartPoints.Count - 1].frame;
				// Keeps the span at least 1, for a single point or frames that do not increase.
				if (maxFrame <= minFrame) maxFrame = minFrame + 1;

				float xOffsetDelta = width / performanceHistoryChartScaleStepCountX;
				// The label step divides the span by the number of gaps, so the last label reads
				// maxFrame. Example: frames 1..81 with 8 steps gives 80/8 = 10, so labels read 1,
				// 11 … 81.
				float offsetValueDelta = (maxFrame - minFrame) / (float)performanceHistoryChartScaleStepCountX;

				CGRect normalBar = new CGRect(0, 0, width, 1);

				for (int i = 0; i <= performanceHistoryChartScaleStepCountX; i++)
				{
					normalBarHeight = (int)heightAvailable;
					// For gap i, a line sits at i times width/8 plus the left margin, truncated to
					// whole pixels.
					float xOffset = (int)((i * xOffsetDelta) + widthAvailable);
					// Frame labels are centred on their line by starting half a legend width to
					// the left.
					normalBarWidth = (int)xOffset-yLegendWidth/2;

					int yLabelXAdjusted = yLegendHeight + 1;
					NSTextAlignment alignment = NSTextAlignment.Center;
					scaleValue = minFrame + (int)(i * offsetValueDelta);

					// The last line moves in by one pixel. Its label is right-aligned and shifted
					// a further half legend width left, so it stays inside the view.
					if (i == performanceHistoryChartScaleStepCountX)
					{
						xOffset -= 1;
						normalBarWidth -= yLegendWidth/2;
						alignment = NSTextAlignment.Right;
					}

					
					// Only the origin and text of a reused scale item are updated; its size stays
					// as created.
					if (i < perfHistoryScaleLabelsX.Count)
					{
						ChartBar bar = perfHistoryScaleLabelsX[i];
						bar.bar.SetFrameOrigin(new CGPoint(xOffset, normalBarHeight));
						bar.yLabel.StringValue = scaleValue.ToString();
						bar.yLabel.Alignment = alignment;
						bar.yLabel.SetFrameOrigin(new CGPoint((float)normalBarWidth, (float)yLabelXAdjusted));


						// Views detached by resetPerformanceCharts are still in the list and are
						// re-added here.
						if (bar.bar.Superview == null)
						{
							PerformanceHistoryChartView.AddSubview(bar.bar);
						}
						if (bar.yLabel.Superview == null)
						{
							PerformanceHistoryChartView.AddSubview(bar.yLabel);
						}
					}
					else
					{
						normalBar.Location = new CGPoint(xOffset, normalBarHeight);
						// Vertical grid line one pixel wide, running the full plot height upward
						// from the bottom padding.
						normalBar.Size = new CGSize(1, height);

						NSTextField BarItem, label;
						BarItem = GetItemForGraph(normalBar, chartScaleColor);

						CGRect labelFrame = new CGRect((float)normalBarWidth, (float)yLabelXAdjusted, (float)yLegendWidth, (float)yLegendHeight);
						label = GetTransparentLabel(labelFrame, scaleValue.ToString(), alignment);
						label.Font = scaleFont;

						ChartBar bar = new ChartBar
						{
							bar = BarItem,
							yLabel = label
						};
						
						perfHistoryScaleLabelsX.Add(bar);
						PerformanceHistoryChartView.AddSubview(label);
						PerformanceHistoryChartView.AddSubview(BarItem);
					}
				}


				// Add a line for each scale step
				normalBarWidth = (int)widthAvailable;

			    int yScaleMax = maxChartPoint; // max / speed on y scale

				float yOffsetDelta = height / performanceHistoryChartScaleStepCountY;
				// Integer division drops the remainder. For example, min 8 and max 31 give a step
				// of 5 and labels 8, 13, 18, 23 and 28.
				int yValueDelta = (maxChartPoint - minChartPoint) / performanceHistoryChartScaleStepCountY;

				normalBar = new CGRect(0, 0, width, 1);

				for (int i = 0; i <= performanceHistoryChartScaleStepCountY; i++)
				{
					// Horizontal lines start at the bottom padding and are spaced a quarter of the
					// plot height apart.
					int yPos = (int)(heightAvailable + i * yOffsetDelta);
					int yLeftLabelYPos = yPos - yLegendHeight / 2;
					scaleValue = minChartPoint + i * yValueDelta; // scale (ms)

					if (i == performanceHistoryChartScaleStepCountY)
					{
						yPos -= 1;
						yLeftLabelYPos -= yLegendHeight / 3;
					}

					string labelText = scaleValue.ToString();

					if (i < perfHistoryScaleLabelsY.Count)
					{
						ChartBar bar = perfHistoryScaleLabelsY[i];
						bar.bar.SetFrameOrigin(new CGPoint((float)normalBarWidth, (float)yPos));
						bar.yLabel.StringValue = labelText;
						bar.yLabel.SetFrameSize(new CGSize((float)yLegendWidth, (float)yLegendHeight));


						if (bar.bar.Superview == null)
						{
							PerformanceHistoryChartView.AddSubview(bar.bar);
						}
						if (bar.yLabel.Superview == null)
						{
							PerformanceHistoryChartView.AddSubview(bar.yLabel);
						}
					}
					else
					{
						normalBar.Location = new CGPoint((float)normalBarWidth, (float)yPos);
						NSTextField BarItem;
						BarItem = GetItemForGraph(normalBar, chartScaleColor);
						CGRect labelFrame = new CGRect(0, (float)yLeftLabelYPos, (float)yLegendWidth, (float)yLegendHeight);
						// Speed labels sit at x 0, right-aligned within the legend width.
						NSTextField label = GetTransparentLabel(labelFrame, labelText, NSTextAlignment.Right);
						label.Font = scaleFont;

						ChartBar bar = new ChartBar
						{
							bar = BarItem,
							yLabel = label
						};

						perfHistoryScaleLabelsY.Add(bar);
						PerformanceHistoryChartView.AddSubview(label);
						PerformanceHistoryChartView.AddSubview(BarItem);
					}

				}

				float sampleWidth = width;

				// Every point gets an equal share of the width. For example, 400 pixels and 100
				// points give segments 4 pixels wide.
				float pointWidth = sampleWidth / count;
				float pointSpacing = sampleWidth / performanceHistoryChartPoints.Count;
				int countThreshold = 1;
				// With more than two points per pixel, only every Nth point is drawn, with N the
				// point count divided by the width. For example, 1000 points over 400 pixels gives
				// N 2.
				if (performanceHistoryChartPoints.Count > sampleWidth * 2)
                {
					countThreshold = (int)(performanceHistoryChartPoints.Count / sampleWidth); // scale steps are too small just lump em together.
				}
				for (int i = 0; i < performanceHistoryChartPoints.Count; i+=countThreshold)
                {
					LinePoint lp = performanceHistoryChartPoints[i];
					normalBarWidth = (int)(i * pointSpacing + widthAvailable);
					// The y position runs from minChartPoint, where the y labels start, to
					// yScaleMax, which is maxChartPoint: the largest speed truncated to an int plus
					// one, so the highest point stays just below the top. Example: speeds 10 to
					// 41.7, height 200 give yScaleMax 42, and that point sits about 198.1 px above
					// the bottom padding.
					normalBarHeight = (int)((lp.speed - minChartPoint) * height / (yScaleMax - minChartPoint) + heightAvailable);

					CGRect lpFrame = new CGRect(normalBarWidth, normalBarHeight, pointWidth, 1);

					bool isMainLineNew = true;
					bool isConnectLineNew = true;
					// Views are created on a point's first draw and reused afterwards by resizing
					// and moving them.
					if (lp.mainLine == null)
					{
						lp.mainLine = GetItemForGraph(lpFrame);
					}
					else
                    {
						isMainLineNew = false;
						lp.mainLine.SetFrameOrigin(lpFrame.Location);
						lp.mainLine.SetFrameSize(lpFrame.Size);
                    }


					// The first drawn point has no connector. Later ones get a vertical one-pixel
					// line from the previous segment's right end to this segment's height.
					if (connectFrom != START_POINT)
					{
						CGPoint origin = connectFrom;
						nfloat diff = normalBarHeight - connectFrom.Y;
						// The connector always starts at the lower end. For example, a previous
						// height of 50 and a current one of 30 give origin (x, 30) and height 20.
						if (diff < 0)
						{
							diff = -diff;
							origin = new CGPoint(normalBarWidth, normalBarHeight);
						}
						CGSize size = new CGSize(1, diff);

						lpFrame = new CGRect(origin, size);

						if (lp.connectingLine == null)
                        {
							lp.connectingLine = GetItemForGraph(lpFrame);
						}
						else
                        {
							isConnectLineNew = false;
							lp.connectingLine.SetFrameOrigin(lpFrame.Location);
							lp.connectingLine.SetFrameSize(lpFrame.Size);

						}
						
					}


					// A thread change is drawn as a 5-pixel-tall orange segment with the thread
					// count labelled next to it.
					if (lp.isThreadChange)
					{
						lp.mainLine.SetFrameSize(new CGSize(pointWidth, 5));
						lp.mainLine.BackgroundColor = NSColor.Orange;


						// Labels alternate above and below successive changes. They are forced
						// above near the bottom edge and below within 30 pixels of the plot top.
						if (normalBarHeight < threadLabelHeight)
						{
							threadLabelSide = 1;
						}
						if (normalBarHeight > height - threadLabelHeight * 2)
						{
							threadLabelSide = -1;
						}

						int threadLabelOffset = threadLabelSide * threadLabelGap;
						// A label placed below must also be shifted down by its own height (threadLabelHeight)
						// so that its top edge, not its bottom, sits threadLabelGap pixels under the line.
						if (threadLabelSide < 0) threadLabelOffset -= threadLabelHeight;

						// The label is at least 20 pixels wide even when the point segment is
						// narrower.
						lpFrame = new CGRect((float)normalBarWidth, (float)(normalBarHeight + threadLabelOffset), Math.Max(pointWidth, (float)threadLabelWidth), (float)threadLabelHeight);

						if (lp.xLabel == null)
                        {
							lp.xLabel = GetTransparentLabel(lpFrame, lp.threadCount.ToString(), NSTextAlignment.Left);
							lp.xLabel.Font = scaleFont;
							PerformanceHistoryChartView.AddSubview(lp.xLabel);
						}
						else
                        {
							lp.xLabel.SetFrameSize(lpFrame.Size);
							lp.xLabel.SetFrameOrigin(lpFrame.Location);
							lp.xLabel.StringValue = lp.threadCount.ToString();
                        }
						
						threadLabelSide *= -1;
					}
					// The next connector starts at this segment's right end.
					connectFrom = new CGPoint(normalBarWidth + pointWidth, normalBarHeight);

					// Replaces element i with the updated struct copy, so the views just created
					// are kept for the next redraw.
					performanceHistoryChartPoints.Insert(i, lp);
					performanceHistoryChartPoints.RemoveAt(i + 1);

					// Only newly created views are added; reused ones are still attached to the
					// chart view.
					if (isMainLineNew)
                    {
						PerformanceHistoryChartView.AddSubview(lp.mainLine);
					}
					if (lp.connectingLine != null && isConnectLineNew)
                    {
						PerformanceHistoryChartView.AddSubview(lp.connectingLine);
					}
				}
			});
            
		}

		#endregion

		#region Testing

		/// <summary>
		/// Returns the current text of the two test fields, in order.
		/// </summary>
		private string[] getTestTexts()
		{
			string[] res = new string[]
			{
				Test1Text.StringValue,
				Test2Text.StringValue
			};
			return res;
		}

		/// <summary>
		/// Adds the dev options tab only when it is not already present; the return exits the
		/// lambda when it is found. Removing it is a plain remove. Failures in either direction are
		/// logged.
		/// </summary>
		internal void showHideDevOptions(bool show)
        {
			InvokeOnMainThread(() =>
			{
				try
				{
					if (show)
					{
						foreach (var item in MainTabbedPanel.Items)
						{
							if (item == DevOptionsTab)
							{
								//already added
								return;
							}
						}
						MainTabbedPanel.Add(DevOptionsTab);
					}
					else
					{
						MainTabbedPanel.Remove(DevOptionsTab);
					}
				}
				catch (Exception ex)
				{
					Logger.LogError(ex, (show ? "Adding" : "Removing") + " Dev Options");
				}
			});
        }

		internal void setTestText1(string text)
        {
			InvokeOnMainThread(() =>
			{
			});
		}
		/// <summary>
		/// Null becomes empty text before it is written to the second test field.
		/// </summary>
		internal void setTestText2(string text)
        {
			InvokeOnMainThread(() =>
			{
				if (text == null)
				{
					text = string.Empty;
				}
				Test2Text.StringValue = text;
			});
        }
        #endregion

		#region IDS
		/// <summary>
		/// Passes straight through to the base class's represented object.
		/// </summary>
		public override NSObject RepresentedObject {
			get {
				return base.RepresentedObject;
			}
			set {
				base.RepresentedObject = value;
			}
		}
        #endregion
        
        #region remote and websocket stuff
        /// <summary>
        /// Matches the Process.OutputDataReceived handler shape and echoes each line with an "SH: "
        /// prefix. Data is null when the stream ends, which prints the bare prefix.
        /// </summary>
        void Proc_OutputDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
		{
			Console.WriteLine("SH: " + e.Data);
		}

		#endregion


		#region event handlers

		/// <summary>
		/// Records the thread display text, read before and after requestAddThread, in the user
		/// input log.
		/// </summary>
		[Action("AddThreadClick:")]
		private void AddThreadClick(NSObject sender)
		{
			string before = CurrentThreadsText.StringValue;
			RenderBoss.UI.requestAddThread();
			RenderBoss.UserInput.add("Clicked Add Thread - Thread Display " + before + " -> " + CurrentThreadsText.StringValue);
		}
		
		/// <summary>
		/// Reads the checkbox after the click and passes the new state to ToggleAutoStart.
		/// </summary>
		[Action("AutoStartChanged:")]
		private void AutoStartChanged(NSObject sender)
		{
			bool userSetting = this.AutoStartCheckbox.State == NSCellStateValue.On;
			RenderBoss.UserInput.add(string.Format("Changed Auto-Start. Turned On: {0}", userSetting));
			RenderBoss.ToggleAutoStart(userSetting);
		}
		
		/// <summary>
		/// Acts only while this machine is rendering; otherwise it returns after logging the click.
		/// Compared with StopRenderClick, only the second stopRender argument (true here) and the
		/// status text differ. The third argument is the inverse of the force-stop check.
		/// </summary>
		[Action("CancelQueueClick:")]
		private void CancelQueueClick(NSObject sender)
		{
			bool stopAllMachines = this.StopAllMachinesCheck.State == NSCellStateValue.On;
			bool forceStop = this.ForceStopCheck.State == NSCellStateValue.On;
			RenderBoss.UserInput.add(string.Format("Clicked Stop Queue - Force Stop:{0}  Stop all machines:{1}", forceStop, stopAllMachines));
			if (RenderBoss.Jobs.thisMachineIsRendering())
			{
				setStatusLabel("Stopping Queue...");
			}
			else
			{
				return;
			}
			RenderBoss.Jobs.stopRender(true, true, !forceStop, stopAllMachines);
		}

		[Action("ChangeWorkFolderClick:")]
		private void ChangeWorkFolderClick(NSObject sender)
		{
			// Null means no folder was chosen, and the work folder stays unchanged.
			string newFolder = RenderBossUI.GetUserSelectedFolder();
			if (newFolder == null)
            {
				return;
            }
			RenderBoss.ChangeWorkFolder(newFolder);
		}
		
		[Action("ClearAllClick:")]
		private void ClearAllClick(NSObject sender)
		{
			RenderBoss.UserInput.add("Clicked Clear All");
			RenderBoss.ClearAllJobs();
		}
		
		[Action("ClearSuccessfulClick:")]
		private void ClearSuccessfulClick(NSObject sender)
		{
			RenderBoss.UserInput.add("Clicked Clear Successful");
			RenderBoss.ClearSuccessfulJobs();
		}
		
		[Action("DeleteAllTempFramesClick:")]
		private void DeleteAllTempFramesClick(NSObject sender)
		{
			RenderBoss.UserInput.add("Clicked Clear Temp Images from all jobs");
			RenderBoss.ClearTempImagesFromAllJobs();
		}
		
		[Action("FirstTimerQuickStartGuide:")]
		private void FirstTimerQuickStartGuide(NSObject sender)
		{
			WebTools.OpenLink(RenderBoss.link_QuickStart, null);
		}
		
		[Action("JobContext_RevealProjectFile_Click:")]
		private void JobContext_RevealProjectFile_Click(NSObject sender)
		{
		}
		
		/// <summary>
		/// True here asks for a forced stop; StopAndWait below passes false.
		/// </summary>
		[Action("JobContextClick_ForceStopOnAllMachines:")]
		private void JobContextClick_ForceStopOnAllMachines(NSObject sender)
		{
			RenderBoss.SendStopActionToSelectedRenders(true);
		}
		
		[Action("JobContextClick_RemoveFromAllMachines:")]
		private void JobContextClick_RemoveFromAllMachines(NSObject sender)
		{
			RenderBoss.RemoveSelectedJobs(true);
		}
		
		[Action("JobContextClick_RenderOnAllMachines:")]
		private void JobContextClick_RenderOnAllMachines(NSObject sender)
		{
			RenderBoss.SetSelectedJobsToRenderInAllMachines();
		}
		
		[Action("JobContextClick_RenderOnThisMachine:")]
		private void JobContextClick_RenderOnThisMachine(NSObject sender)
		{
			RenderBoss.SetSelectedJobsToRenderInThisMachine();
		}
		
		[Action("JobContextClick_SkipOnAllMachines:")]
		private void JobContextClick_SkipOnAllMachines(NSObject sender)
		{
			RenderBoss.SetSelectedJobsToSkipInAllMachines();
		}
		
		[Action("JobContextClick_SkipOnThisMachine:")]
		private void JobContextClick_SkipOnThisMachine(NSObject sender)
		{
			RenderBoss.SetSelectedJobsToSkipInThisMachine();
		}
		
		[Action("JobContextClick_StopAndWaitOnAllMachines:")]
		private void JobContextClick_StopAndWaitOnAllMachines(NSObject sender)
		{
			RenderBoss.SendStopActionToSelectedRenders(false);
		}
		
		/// <summary>
		/// Rebuilds the path map each time the job menu opens. A handler is attached once per new
		/// item, then the map is replaced. If building fails, the error is logged and the previous
		/// map stays in use.
		/// </summary>
		[Action("JobListAction:")]
		private void JobListAction(NSObject sender)
		{
			try
			{
				var dict = RenderBossUI.GetOpenRenderMenus(this.JobContext_OpenRenderedFileMenu, this.JobContext_OpenOutputFolderMenu, this.JobContext_RevealProjectFile);

				foreach (var kvp in dict)
				{
                    addOpenFromDictionaryListener(kvp.Key);
                }

				this.OutputFileDictionary = dict;
			}
			catch (Exception ex)
            {
				Logger.LogError(ex, $"Main Menu - Job Menu activated");
            }
			
		}

		[Action("OpenFileClick:")]
		private void OpenFileClick(NSObject sender)
		{
		}
		
		[Action("OpenRender_Click:")]
		private void OpenRender_Click(NSObject sender)
		{
			RenderBoss.thisMachine.write(null); // gets everything and write locally first
		}
		
		[Action("PlayButtonClick:")]
		private void PlayButtonClick(NSObject sender)
		{
			RenderBoss.UserInput.add("Clicked Play Button");
			RenderBoss.ToggleAutoStart(true);
		}
		
		[Action("ProcessVideoClick_Always:")]
		private void ProcessVideoClick_Always(NSObject sender)
		{
			// Sends the SetVideos_Always command to the selected machines.
			RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.SetVideos_Always);
		}
		
		[Action("ProcessVideoClick_Never:")]
		private void ProcessVideoClick_Never(NSObject sender)
		{
			RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.SetVideos_Never);
		}
		
		[Action("ProcessVideoClick_WhenNeeded:")]
		private void ProcessVideoClick_WhenNeeded(NSObject sender)
		{
			RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.SetVideos_WhenNeeded);
		}
		
		[Action("RefreshJobQueueTableClick:")]
		private void RefreshJobQueueTableClick(NSObject sender)
		{
			RenderBoss.UserInput.add("Clicked Refresh Job Queue Table");
			// Sets the job queue refresh request through the RenderBossUI wrapper.
			RenderBoss.UI.setJobQueueToUpdate();
		}
		
		[Action("RefreshMachinesTableClick:")]
		private void RefreshMachinesTableClick(NSObject sender)
		{
			RenderBoss.UserInput.add("Clicked Refresh Machines");
			RenderBoss.UI.setMachineListToUpdate();
		}
		
		[Action("RemoveSelectedMachinesClick:")]
		private void RemoveSelectedMachinesClick(NSObject sender)
		{
			RenderBoss.Machines.RemoveSelected();
		}
		
		[Action("RemoveThreadClick:")]
		private void RemoveThreadClick(NSObject sender)
		{
			// Logs the thread display text read before and after requestRemoveThread.
			string before = CurrentThreadsText.StringValue;
			RenderBoss.UI.requestRemoveThread();
			RenderBoss.UserInput.add("Clicked Remove Thread - Thread Display " + before + " -> " + CurrentThreadsText.StringValue);
		}
		
		[Action("RestoreDefaultSettingsClick:")]
		private void RestoreDefaultSettingsClick(NSObject sender)
		{
			// Resets the settings, then refills the controls from memory without reading the file.
			RenderBoss.Settings.setDefaults();
			matchUIToSettings();
		}
		
		[Action("RestoreFromSavedClick:")]
		private void RestoreFromSavedClick(NSObject sender)
		{
			// loadFromFile stays false, so the controls are refilled from the settings already in
			// memory.
			matchUIToSettings();
		}

		[Action("SaveOptionsClick:")]
		private void SaveOptionsClick(NSObject sender)
		{
			// UI values must be copied into settings before save, or the old values would be
			// written.
			matchSettingsToUI();
			RenderBoss.Settings.save();
		}

		[Action("SendAppExitCommand:")]
		private void SendAppExitCommand(NSObject sender)
		{
			// Sends the ExitApp command to the selected machines.
			RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.ExitApp);
		}

		[Action("SendAppRestartClick:")]
		private void SendAppRestartClick(NSObject sender)
		{
			RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.RestartApp);
		}
		
		[Action("SendCheckForUpdatesClick:")]
		private void SendCheckForUpdatesClick(NSObject sender)
		{
			RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.UpdateApp);
		}
		
		[Action("SendClearLogsClick:")]
		private void SendClearLogsClick(NSObject sender)
		{
			RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.ResetLogs);
		}
		
		[Action("SendCopyLogToWorkFolderClick:")]
		private void SendCopyLogToWorkFolderClick(NSObject sender)
		{
			RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.CopyLogs);
		}
		
		[Action("SendRefreshStatusClick:")]
		private void SendRefreshStatusClick(NSObject sender)
		{
			RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.RefreshStatus);
		}
		
		[Action("SendReloadLicenseClick:")]
		private void SendReloadLicenseClick(NSObject sender)
		{
			RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.RecheckLicense);
		}
		
		[Action("SendResetLicenseClick:")]
		private void SendResetLicenseClick(NSObject sender)
		{
			RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.ResetLicense);
		}
		
		[Action("SendSystemRestartClick:")]
		private void SendSystemRestartClick(NSObject sender)
		{
			RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.RestartSystem);
		}
		
		[Action("SendSystemShutdownClick:")]
		private void SendSystemShutdownClick(NSObject sender)
		{
			RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.ShutdownSystem);
		}
		
		[Action("ShowHideBottomPanelClick:")]
		private void ShowHideBottomPanelClick(NSObject sender)
		{
			RenderBoss.UserInput.add("Clicked Toggle Bottom Panel");
			ToggleBottomPanel();
		}
		
		
		[Action("StartAllMachinesClick:")]
		private void StartAllMachinesClick(NSObject sender)
		{
			RenderBoss.UserInput.add("Clicked Start All Machines");
			// With exactly one machine online, auto-start is turned on locally. Otherwise TurnOn
			// goes to every online machine.
			if (RenderBoss.Machines.CountMachinesOnline() == 1)
			{
				RenderBoss.ToggleAutoStart(true);
				return;
			}
			RenderBoss.Remote.sendActionToAllMachinesOnline(RemoteActionsManager.Command.TurnOn);
		}
		
		[Action("StopQueueForceStopClick:")]
		private void StopQueueForceStopClick(NSObject sender)
		{
			RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.StopQueueNow);
		}
		
		[Action("StopQueueWaitForFrameClick:")]
		private void StopQueueWaitForFrameClick(NSObject sender)
		{
			RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.StopQueue);
		}
		
		[Action("StopRenderClick:")]
		private void StopRenderClick(NSObject sender)
		{
			// Same checks as CancelQueueClick, but stopRender gets false as its second argument.
			bool stopAllMachines = this.StopAllMachinesCheck.State == NSCellStateValue.On;
			bool forceStop = this.ForceStopCheck.State == NSCellStateValue.On;
			RenderBoss.UserInput.add($"Clicked Stop Render - Force Stop:{forceStop}  Stop all machines:{stopAllMachines}");
			if (RenderBoss.Jobs.thisMachineIsRendering())
			{
				setStatusLabel("Stopping...");
			}
			else
			{
				return;
			}

			RenderBoss.Jobs.stopRender(true, false, !forceStop, stopAllMachines);
		}

		[Action("StopRenderForceStopClick:")]
		private void StopRenderForceStopClick(NSObject sender)
		{
			// Force-stop render command for the selected machines; the wait variant follows.
			RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.StopRenderNow);
		}
		
		[Action("StopRenderWaitForFrameClick:")]
		private void StopRenderWaitForFrameClick(NSObject sender)
		{
			RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.StopRender);
		}

		/// <summary>
		/// Fills random per-thread speeds for thread counts 1 to N, where N comes from the test
		/// field (default 5). Each slot has a 6 in 10 chance of data, with speeds from 0 to 99.99.
		/// It then redraws the bar chart.
		/// </summary>
		[Action("Test1_Click:")]
		private void Test1_Click(NSObject sender)
		{
			InvokeOnMainThread(() =>
			{
				int count = 5;
				if (!int.TryParse(Test1Text.StringValue, out count))
				{
					count = 5;
				}
				resetPerformanceCharts();
				for (int i = 0; i < count; i++)
				{
					int rand = new Random().Next(10); // for possibly skipping
					if (rand > 3)
					{
						int threads = i+1;
						float speed = new Random().Next(10000) / 100f;
						Console.WriteLine($"  {threads} - {speed}");
						setSpeedForThreadCount(threads, speed);
					}
                    else
                    {
						Console.WriteLine($"  {(i + 1)} - skipped");
					}
				}
				drawThreadPerformanceChart();
			});
		}

		[Action("Test2_Click:")]
		private void Test2_Click(NSObject sender)
		{
			InvokeOnMainThread(() =>
			{
				int count = 50;
                if (!int.TryParse(Test2Text.StringValue, out count))
                {
					count = 50;
                }

				// An even count restarts the history and the simulated frame and thread state. An
				// odd count appends to the existing history.
				if (count % 2 == 0)
                {
					resetPerformanceCharts();
					// rest them
					currentFrame = 1;
					currentThreadCount = new Random().Next(4);
				}

				for (int i = 0; i < count; i++)
				{
					// Thread count drift: 7 in 10 stay, 2 in 10 drop by one and 1 in 10 rise by
					// one. The result is floored at 1.
					int rand = new Random().Next(10);
					if (rand < 7)
					{
						rand = 0;
					}
					else if (7 <= rand && rand <= 8)
					{
						rand = -1;
					}
					else
					{
						rand = 1;
					}

					currentThreadCount += rand;
					if (currentThreadCount < 1)
                    {
						currentThreadCount = 1;
                    }
					StatsPanelInfo info = new StatsPanelInfo
					{
						frameNumber = currentFrame,
						averageSecsPerThread = i+new Random().Next(30),
						threadCount = currentThreadCount
					};
					Console.WriteLine($"Added frame {info.frameNumber} speed {info.averageSecsPerThread}");
					addPerformanceHistoryPoint(info );

					// Frames advance by 1 to 5 per sample.
					currentFrame += new Random().Next(5)+1;
				}

				// Times one history chart redraw and writes the duration to the console.
				Stopwatch stopwatch = Stopwatch.StartNew(); 

				drawMachinePerformanceLineChart();

				stopwatch.Stop();
				Console.WriteLine($"Drew Performance Line chart in {stopwatch.ElapsedMilliseconds} millis");
			});
		}

		[Action("Test3_Click:")]
		private void Test3_Click(NSObject sender)
		{
			// Clears both charts and their data.
			resetPerformanceCharts();

		}

		[Action("ThreadStyleDropdown_Change:")]
		private void ThreadStyleDropdown_Change(NSObject sender)
		{
			// The selected index is stored at once, without waiting for Save; matchUIToSettings
			// reads it back by index.
			int index = (int)ThreadStyleDropdown.IndexOfSelectedItem;
			RenderBoss.Settings.threadManagementPolicy = index;
		}
		[Action("ToggleAutoStartOffClick:")]
		private void ToggleAutoStartOffClick(NSObject sender)
		{
			// Sends the TurnOff command to the selected machines.
			RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.TurnOff);
		}
		[Action("ToggleAutoStartOnClick:")]
		private void ToggleAutoStartOnClick(NSObject sender)
		{
			// Sends the TurnOn command to the selected machines.
			RenderBoss.Remote.sendActionToSelectedMachines(RemoteActionsManager.Command.TurnOn);
		}
		#endregion

		#region outlets

		/// <summary>
		/// Outlets are set by the storyboard when the view loads. Several are cells rather than
		/// controls, such as NSButtonCell and NSTextFieldCell.
		/// </summary>
		[Outlet]
		NSButtonCell AddThreadButton { get; set; }

		[Outlet]
		NSButton AEConsoleScrollToBottomCheck { get; set; }

		[Outlet]
		NSTextView AEConsoleText { get; set; }

		[Outlet]
		NSButton AutoStartCheckbox { get; set; }

		[Outlet]
		NSView BottomPanel { get; set; }

		[Outlet]
		NSButton CancelQueueButton { get; set; }

		[Outlet]
		NSTextField CurrentThreadsText { get; set; }

		[Outlet]
		NSTabViewItem DevOptionsTab { get; set; }

		[Outlet]
		NSBox FirstTimeNotice { get; set; }

		[Outlet]
		NSButton ForceStopCheck { get; set; }

		[Outlet]
		NSMenuItem JobContext_OpenOutputFolderMenu { get; set; }

		[Outlet]
		NSMenuItem JobContext_OpenRenderedFileMenu { get; set; }

		[Outlet]
		NSMenuItem JobContext_RevealProjectFile { get; set; }

		[Outlet]
		NSMenu JobContextMenu { get; set; }

		[Outlet]
		NSTableView MachinesTable { get; set; }

		[Outlet]
		NSTabView MainTabbedPanel { get; set; }

		[Outlet]
		NSStackView MainUIStack { get; set; }

		[Outlet]
		NSView MainWindowView { get; set; }

		[Outlet]
		NSTextField OutputLabel { get; set; }

		[Outlet]
		NSTextField PerfMonitor_CPU { get; set; }

		[Outlet]
		NSTextField PerfMonitor_FreeRAM { get; set; }

		[Outlet]
		NSTextField PerfMonitor_GPURAM { get; set; }

		[Outlet]
		NSView PerformanceChartView { get; set; }

		[Outlet]
		NSView PerformanceHistoryChartView { get; set; }

		[Outlet]
		NSButtonCell RemoveThreadButton { get; set; }

		[Outlet]
		NSScrollView RenderJobList { get; set; }

		[Outlet]
		NSTableView RenderJobsTable { get; set; }

		[Outlet]
		NSProgressIndicator RenderProgressBar { get; set; }

		[Outlet]
		NSButton ShowHideBottomPanelButton { get; set; }

		[Outlet]
		NSTextField stats_Elapsed { get; set; }

		[Outlet]
		NSTextField stats_EstimatedFinish { get; set; }

		[Outlet]
		NSTextField stats_Frames { get; set; }

		[Outlet]
		NSTextField stats_Remaining { get; set; }

		[Outlet]
		NSTextField stats_secsPerFrameAllMachines { get; set; }

		[Outlet]
		NSTextFieldCell stats_secsPerFrameRaw { get; set; }

		[Outlet]
		NSTextFieldCell stats_secsPerFrameThisMachine { get; set; }

		[Outlet]
		NSTextField StatusLabel { get; set; }

		[Outlet]
		NSButton StopAllMachinesCheck { get; set; }

		[Outlet]
		NSButtonCell StopRenderButton { get; set; }

		[Outlet]
		NSTextField TargetThreadsText { get; set; }

		[Outlet]
		NSTextField Test1Text { get; set; }

		[Outlet]
		NSTextField Test2Text { get; set; }

		[Outlet]
		NSTextField TestText { get; set; }

		[Outlet]
		NSTextField ThreadCrashNoticeLabel { get; set; }

		[Outlet]
		NSTextField ThreadNoticeLabel { get; set; }

		[Outlet]
		NSPopUpButton ThreadStyleDropdown { get; set; }

		[Outlet]
		NSTextField WorkFolderLabel { get; set; }

		/// <summary>
		/// Disposes each connected outlet and sets it to null. After this, the methods above that
		/// touch outlets find null references.
		/// </summary>
		void ReleaseDesignerOutlets()
		{
			if (AddThreadButton != null)
			{
				AddThreadButton.Dispose();
				AddThreadButton = null;
			}
			if (AEConsoleScrollToBottomCheck != null)
			{
				AEConsoleScrollToBottomCheck.Dispose();
				AEConsoleScrollToBottomCheck = null;
			}
			if (AEConsoleText != null)
			{
				AEConsoleText.Dispose();
				AEConsoleText = null;
			}
			if (AutoStartCheckbox != null)
			{
				AutoStartCheckbox.Dispose();
				AutoStartCheckbox = null;
			}
			if (BottomPanel != null)
			{
				BottomPanel.Dispose();
				BottomPanel = null;
			}
			if (CancelQueueButton != null)
			{
				CancelQueueButton.Dispose();
				CancelQueueButton = null;
			}
			if (CurrentThreadsText != null)
			{
				CurrentThreadsText.Dispose();
				CurrentThreadsText = null;
			}
			if (DevOptionsTab != null)
			{
				DevOptionsTab.Dispose();
				DevOptionsTab = null;
			}
			if (FirstTimeNotice != null)
			{
				FirstTimeNotice.Dispose();
				FirstTimeNotice = null;
			}
			if (ForceStopCheck != null)
			{
				ForceStopCheck.Dispose();
				ForceStopCheck = null;
			}
			if (JobContext_OpenOutputFolderMenu != null)
			{
				JobContext_OpenOutputFolderMenu.Dispose();
				JobContext_OpenOutputFolderMenu = null;
			}
			if (JobContext_OpenRenderedFileMenu != null)
			{
				JobContext_OpenRenderedFileMenu.Dispose();
				JobContext_OpenRenderedFileMenu = null;
			}
			if (JobContext_RevealProjectFile != null)
			{
				JobContext_RevealProjectFile.Dispose();
				JobContext_RevealProjectFile = null;
			}
			if (JobContextMenu != null)
			{
				JobContextMenu.Dispose();
				JobContextMenu = null;
			}
			if (MachinesTable != null)
			{
				MachinesTable.Dispose();
				MachinesTable = null;
			}
			if (MainTabbedPanel != null)
			{
				MainTabbedPanel.Dispose();
				MainTabbedPanel = null;
			}
			if (MainUIStack != null)
			{
				MainUIStack.Dispose();
				MainUIStack = null;
			}
			if (MainWindowView != null)
			{
				MainWindowView.Dispose();
				MainWindowView = null;
			}
			if (OutputLabel != null)
			{
				OutputLabel.Dispose();
				OutputLabel = null;
			}
			if (PerfMonitor_CPU != null)
			{
				PerfMonitor_CPU.Dispose();
				PerfMonitor_CPU = null;
			}
			if (PerfMonitor_FreeRAM != null)
			{
				PerfMonitor_FreeRAM.Dispose();
				PerfMonitor_FreeRAM = null;
			}
			if (PerfMonitor_GPURAM != null)
			{
				PerfMonitor_GPURAM.Dispose();
				PerfMonitor_GPURAM = null;
			}
			if (PerformanceChartView != null)
			{
				PerformanceChartView.Dispose();
				PerformanceChartView = null;
			}
			if (PerformanceHistoryChartView != null)
			{
				PerformanceHistoryChartView.Dispose();
				PerformanceHistoryChartView = null;
			}
			if (stats_Elapsed != null)
			{
				stats_Elapsed.Dispose();
				stats_Elapsed = null;
			}
			if (stats_EstimatedFinish != null)
			{
				stats_EstimatedFinish.Dispose();
				stats_EstimatedFinish = null;
			}
			if (stats_Remaining != null)
			{
				stats_Remaining.Dispose();
				stats_Remaining = null;
			}
			if (stats_Frames != null)
			{
				stats_Frames.Dispose();
				stats_Frames = null;
			}
			if (RemoveThreadButton != null)
			{
				RemoveThreadButton.Dispose();
				RemoveThreadButton = null;
			}
			if (RenderJobList != null)
			{
				RenderJobList.Dispose();
				RenderJobList = null;
			}
			if (RenderJobsTable != null)
			{
				RenderJobsTable.Dispose();
				RenderJobsTable = null;
			}
			if (RenderProgressBar != null)
			{
				RenderProgressBar.Dispose();
				RenderProgressBar = null;
			}
			if (stats_secsPerFrameThisMachine != null)
			{
				stats_secsPerFrameThisMachine.Dispose();
				stats_secsPerFrameThisMachine = null;
			}
			if (stats_secsPerFrameAllMachines != null)
			{
				stats_secsPerFrameAllMachines.Dispose();
				stats_secsPerFrameAllMachines = null;
			}
			if (stats_secsPerFrameRaw != null)
			{
				stats_secsPerFrameRaw.Dispose();
				stats_secsPerFrameRaw = null;
			}
			if (ShowHideBottomPanelButton != null)
			{
				ShowHideBottomPanelButton.Dispose();
				ShowHideBottomPanelButton = null;
			}
			if (StatusLabel != null)
			{
				StatusLabel.Dispose();
				StatusLabel = null;
			}
			if (StopAllMachinesCheck != null)
			{
				StopAllMachinesCheck.Dispose();
				StopAllMachinesCheck = null;
			}
			if (StopRenderButton != null)
			{
				StopRenderButton.Dispose();
				StopRenderButton = null;
			}
			if (TargetThreadsText != null)
			{
				TargetThreadsText.Dispose();
				TargetThreadsText = null;
			}
			if (Test1Text != null)
			{
				Test1Text.Dispose();
				Test1Text = null;
			}
			if (Test2Text != null)
			{
				Test2Text.Dispose();
				Test2Text = null;
			}
			if (TestText != null)
			{
				TestText.Dispose();
				TestText = null;
			}
			if (ThreadCrashNoticeLabel != null)
			{
				ThreadCrashNoticeLabel.Dispose();
				ThreadCrashNoticeLabel = null;
			}
			if (ThreadNoticeLabel != null)
			{
				ThreadNoticeLabel.Dispose();
				ThreadNoticeLabel = null;
			}
			if (ThreadStyleDropdown != null)
			{
				ThreadStyleDropdown.Dispose();
				ThreadStyleDropdown = null;
			}
			if (WorkFolderLabel != null)
			{
				WorkFolderLabel.Dispose();
				WorkFolderLabel = null;
			}
		}

		#endregion
	}

}
