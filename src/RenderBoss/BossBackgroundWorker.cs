/*
 * Runs a background master loop on its own thread that wakes every 500 ms, derives an
 * elapsed-seconds counter from the cycle count, and calls a fixed sequence of steps on each pass.
 * Each step is wrapped in its own try/catch, so one failing step is logged and the rest still run.
 * Most steps fire only on a new second, on a multiple of some period, or when one of the public
 * updateNeeded flags asks for an immediate refresh. File change detectors for the jobs, machines
 * and actions folders are built before the thread starts, and the steps poll them to avoid
 * rereading unchanged folders.
 */
#pragma warning disable 0162, 0219, 0168, 0164, 0169, 0067, 0649, 0414, 0219, 1998

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

using QuaviBex;

using RenderBoss.Renders;

using static RenderBoss.Renders.RenderJob;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenderBoss
{
	public class BossBackgroundWorker : SelfLogging
	{
		private RenderBoss    boss;
		private Thread  RenderLoopThread;

		/// <summary>
		/// When true, each pass reloads the UI log from the log file whenever the logger reports it
		/// has grown.
		/// </summary>
		public  bool  updateBossLogInUI;
		/// <summary>
		/// Forces a job queue list refresh on the next pass regardless of the 3-second schedule;
		/// cleared once the refresh has been done.
		/// </summary>
		public  bool  updateNeeded_RenderJobQueue;
		/// <summary>
		/// Forces a full machine list refresh on the next pass; cleared after that refresh instead
		/// of reading changed machine files.
		/// </summary>
		public  bool  updateNeeded_MachineQueue;

		private   bool       active                 ;
		private   FileChangeDetector   MachineDirDetector     ;
		private   FileChangeDetector   JobsDirDetector        ;
		private   FileChangeDetector   ActionDirDetector      ;

		private   const int  SecondsPerDay = 86400;
		/// <summary>
		/// Set on each new second while this machine renders, so that one post-render checkup runs
		/// after the render stops.
		/// </summary>
		private   bool postRenderCheckupNeeded = false;

		// constants for easier update rate managing (mostly for readability)
		private const int MACHINE_UPDATE_PERIOD = 3;
		private const int JOB_UPDATE_PERIOD = 3;
		/// <summary>
		/// Running thread count seen at the previous 5-second check; starts at 0, so the first
		/// nonzero count is logged as an increase.
		/// </summary>
		private int previousThreads    { get; set; }

		internal bool IsRunning
		{
			get { return active; }
		}

		int masterLoopPeriod  = 500;                 // the period for this master loop (in milliseconds)
		int masterLoopSeconds =   1;                 // total number of seconds
		int masterLoopCycles  =   1;                 // total number of iterations

		/// <summary>
		/// Countdown decremented once per new second by loop_checkNewRenders; the work folder is
		/// checked when it drops below zero, which is every sixth decrement from 5.
		/// </summary>
		public int renderLoopsLeft = 5;              // 5x the loop period is 2.5s

		public BossBackgroundWorker(RenderBoss parent)
		{
			boss = parent;
		}

		internal void stopMasterLoop()
		{
			// Only clears the flag; the thread notices it after its current sleep, so it stops
			// within about one loop period.
			active = false;
		}

		internal void startMasterLoop()
		{
			// Set before the thread starts, so a stop right after this start is not lost, and a
			// start right after a stop keeps the loop that is still alive running.
			active = true;
			// The flag is already true here, so a live thread keeps running and no second loop
			// thread is created.
			if (RenderLoopThread != null && RenderLoopThread.IsAlive)
			{
				log("Master loop is already running.");
				return;
			}

			updateDirChangeDetectors();

			// We start here. From here on, all masterloop code is encapsuled.
			RenderLoopThread = new Thread(() =>
			{
				while (!RenderBoss.Exiting && active)
				{
					// Pace to end this.
					Thread.Sleep(masterLoopPeriod);

					try
					{
						// Rechecked after the sleep because a stop can arrive while the thread is
						// sleeping.
						if (!active)
						{
							log("Master Loop Stopped");
							break;
						}

						masterLoopCycles++;

						loop();

					}
					catch (Exception ex)
					{
						SelfLogging.LogError(ex, "Master Loop");
					}
				}
			});
			RenderLoopThread.Start();
		}
		
		/// <summary>
		/// Rebuilds all three detectors from the current folder paths, so they follow a changed
		/// work folder location. The machine filter depends on whether legacy machine files are in
		/// use.
		/// </summary>
		internal void updateDirChangeDetectors()
		{
			JobsDirDetector = new FileChangeDetector(RenderBoss.GetRenderJobsDir());
			JobsDirDetector.setFilters("*.jboss", "*.*status");

			MachineDirDetector = new FileChangeDetector(RenderBoss.GetMachinesDir());

			string machineFilter = "*.json";
			if (RenderMachine.READS_WRITES_LEGACY_FILES) machineFilter = "*.rbn";
			MachineDirDetector.setFilter(machineFilter);

			ActionDirDetector = new FileChangeDetector(RenderBoss.GetActionsDir());
			ActionDirDetector.setFilter("action*.rba");
		}

		private void loop()
		{
			// calculating total seconds elapsed
			int totalSecondsElapsed = (masterLoopCycles * masterLoopPeriod) / 1000;
			bool newSecond = totalSecondsElapsed != masterLoopSeconds;
			masterLoopSeconds = totalSecondsElapsed;

			// Keeps cycles*period below int overflow. The modulus is (86400*500)/1000 = 43200; at
			// cycle 172802 (86401 s) the count becomes 2. The next pass then reads 1 s, which
			// differs from 86401, so it counts as a new second.
			if(masterLoopSeconds > 86400) masterLoopCycles = masterLoopCycles % ((SecondsPerDay * masterLoopPeriod) / 1000);

			try
			{
			    loop_checkRemoteActions();
			}
			catch (Exception ex)
			{
			    SelfLogging.LogError(ex, "Loop - loop_checkRemoteActions");
			}

			try
			{
				// auto correct from these mismatch situations
				loop_checkRenderingStatusMismatch();
			}
			catch (Exception ex)
			{
	            SelfLogging.LogError(ex, "Loop - checkRenderingStatusMismatch");
			}

			try{ if(newSecond || updateNeeded_MachineQueue) loop_updateRenderMachines(); }
			catch (Exception ex) {
				SelfLogging.LogError(ex, "Loop - refreshMachineList");
			}

			try { loop_updateUILog(); }
			catch (Exception ex) {
				SelfLogging.LogError(ex, "Loop - updateUILog");
			}

			try { loop_saveDictionary(); }
			catch (Exception ex) {
				SelfLogging.LogError(ex, "Loop - saveDictionary");
			}

			try{ if(newSecond || updateNeeded_RenderJobQueue ) loop_updateJobQueue();  }
			catch (Exception ex) {
				SelfLogging.LogError(ex, "Loop - updateJobQueue");
			}

			try
			{
				// 60*15 = 900, so this runs when the seconds counter reaches a multiple of 900.
				if (newSecond && masterLoopSeconds % (60 * 15) == 0) // every 15 minutes
				{
					RenderBoss.RevalidateLicenseOnlineAndTakeAction();
				}
			}
			catch (Exception ecks)
			{
				SelfLogging.LogError(ecks, "Loop - Revalidating License Online");
			}

			try
			{
				if (newSecond)
				{
					if (RenderBoss.ThisMachineIsRendering())
					{
						loop_updateRenderInProgressInfo();
						postRenderCheckupNeeded = true;
					}
					else
					{
						// Runs only on the second where the countdown reads 3. The countdown moves
						// only while watchWorkFolder is on, because loop_checkNewRenders returns
						// before decrementing otherwise.
						if (postRenderCheckupNeeded && renderLoopsLeft == 3)
						{
							RenderBoss.UI.resetProgressMarkers();

							RenderJob lastJob = RenderBoss.CurrentJob;
							// A job still marked Rendering after rendering stopped gets its
							// end-of-render status and the machine status recalculated.
							if (lastJob != null && lastJob.Status.Equals("Rendering", StringComparison.OrdinalIgnoreCase))
							{
								RenderBoss.Jobs.autoCalculateEndOfRenderStatus(null, true);
								RenderBoss.autoSetMachineStatus(true, false);
							}

							RenderBoss.Jobs.updateJobQueue(false);
							RenderBoss.UI.updateJobQueueListView(true);
							postRenderCheckupNeeded = false;
						}

						loop_checkNewRenders();
					}
				}
			}
			catch (Exception ex)
			{
				SelfLogging.LogError(ex, "Loop - RenderLoop (checking for renders)");
			}

			try
			{
				if (newSecond)
				{
					loop_performanceDataUI();
				}
			}
			catch (Exception ex)
			{
				SelfLogging.LogError(ex, "Loop - Update Performance Data");
			}

			try
			{
				// updates the form component based on the thisMachine.Status
				if (newSecond)
				{
					loop_checkRenderingStatus();
				}
			}
			catch (Exception ex)
			{
				SelfLogging.LogError(ex, "Loop - Checking Render Status");
			}

			try
			{
				int cleanupTime = RenderBoss.Settings.secsBetweenAutoCleanups;

				// A cleanupTime of zero throws a DivideByZeroException here, which the catch below
				// logs, so cleanups are skipped.
				if (newSecond && masterLoopSeconds % cleanupTime == 0)
				{
					loop_cleanups();
				}
			}
			catch (Exception ex)
			{
				SelfLogging.LogError(ex, "Loop - Cleanups");
			}

			try
			{
				if (newSecond && masterLoopSeconds % 60 == 0) // every minute
				{
					loop_reportTelemetry();
				}
			}
			catch (Exception ex)
			{
				SelfLogging.LogError(ex, "Loop - Telemetry");
			}
		}

		private void loop_checkRemoteActions()
		{
			// only runs when something changed in the actions folder (action*.rba)
			if (ActionDirDetector.hasChanged())
			{
				RenderBoss.Remote.checkForNewActionFiles();
			}
			
		}


		/// <summary>
		/// Runs its whole body only on seconds divisible by 5, because the early return exits the
		/// method rather than just the try. Thread count changes are logged, and the job status is
		/// written on every change. Zero threads finishes the render when it is really done, and a
		/// nonzero count updates and flashes the thread count text.
		/// </summary>
		private void loop_updateRenderInProgressInfo()
		{
			try
			{
				if (masterLoopSeconds % 5 != 0)
				{
					return;
				}

				int currentThreadCount = RenderBoss.ThreadManager.getRunningThreadCount();

				int threadChange = 0;
				RenderJob curJob = RenderBoss.CurrentJob;
				if (currentThreadCount != previousThreads)
				{
					if (currentThreadCount < previousThreads)
					{
						threadChange = -1;
					}
					else
					{
						threadChange = 1;
					}

					Logger.Add(String.Format("Threads changed from {0} to {1}", previousThreads, currentThreadCount), Logger.print_threadInfo);
					previousThreads = currentThreadCount;

					if (curJob != null)
					{
						curJob.currentStatus?.write();
					}
				}

				// main render thread has ended
				if (currentThreadCount == 0)
				{
					// With zero threads, the render counts as done if there is no job, if the job
					// was forced to skip, or if its main thread was launched. A job whose main
					// thread has not launched yet is left alone.
					bool rendered = curJob == null;

					if (curJob != null && curJob.forcedToSkip)
					{
						rendered = true;
					}
					else if (curJob != null)
					{
						rendered = curJob.mainThreadLaunched;

						if (!rendered)
						{
							Logger.Add("No threads yet. (main thread in render not launched)", Logger.print_threadInfo);
						}
					}
					else
					{
						Logger.Add("renderUpdateTimer_Tick() but currentRender is null", Logger.print_threadInfo);
					}

					try
					{
						if (rendered)
						{
							// either no current render, or the main thread was launch and this was at 0 because all were done rendering
							RenderBoss.UI.resetProgressMarkers();

							// A forced skip resets the progress markers but does not call
							// finishRender.
							if (curJob == null || !curJob.forcedToSkip)
							{
								RenderBoss.Jobs.finishRender(false, "loop_updateRenderInProgressInfo");
							}
						}

						// Always reset the thread count text in startingThreadsBox when no render is running.
						
						if(RenderBossUI.SingleTargetThreadBox) 	RenderBoss.UI.setTargetThreadsText(RenderBoss.Settings.startingThreads.ToString());
						else 									RenderBoss.UI.setTargetThreadsText("");

					}
					catch (Exception ex)
					{
						Logger.LogError(ex, "Updating UI in background loop (no threads rendering)");
					}
				}
				else // currentThreadCount != 0
				{
					try
					{
						// stuffs changed about threads rendering, UI will get a new number!
						RenderBoss.UI.setCurrentThreadsText(currentThreadCount.ToString());
	
						if (threadChange > 0)
						{
							RenderBoss.UI.flashThreadCountText(Color.YellowGreen);
						}
						
						if (threadChange < 0)
						{
							RenderBoss.UI.flashThreadCountText(Color.Salmon);
						}
					}
					catch (Exception ex)
					{
						Logger.LogError(ex, string.Format("Updating UI in background loop ({0} threads rendering)", currentThreadCount));
					}
				}

			}
			catch (Exception ex)
			{
				SelfLogging.LogError(ex, "loop_updateRenderInProgressInfo()");
			}

			 
			// Outside the try, so an exception here leaves the method before updateRenderInfo and
			// is logged by the caller's catch.
			RenderBoss.Jobs.checkWorkFolderForNextRender(false);

			try
			{
				RenderBoss.Jobs.updateRenderInfo();
			}
			catch (Exception ex)
			{
				SelfLogging.LogError(ex," UpdateRenderInfo() -- ");
			}
		}

		private void loop_checkNewRenders()
		{

			if (!RenderBoss.Settings.watchWorkFolder)
			{
				return;
			}

			renderLoopsLeft--;
			if (renderLoopsLeft < 0)
			{
				log("Watch Folder Active: " + RenderBoss.Settings.watchWorkFolder, "Off");

				Result folderTest = RenderBoss.ValidateWorkFolder();
				// The counter is not reset on failure, so it stays negative and the folder is
				// validated again on the next new second.
				if (!folderTest.result)
				{
					RenderBoss.StopBecauseInvalidWorkFolderLocation();
					
					return;
				}
				renderLoopsLeft = 5;
				RenderBoss.Jobs.checkWorkFolderForNextRender(true);
			}

		}

		private void loop_checkRenderingStatusMismatch()
		{
			// update status if it's both wrong and not currently in the process
			// of being updated (this could need to be optimized, but currently is looks like there could 
			//    only be an issue if we rapidly were going from rendering to idle/active  and back
			if (!RenderBoss.UI.statusLabelMessageIsAwaitingTimeout && RenderBoss.Jobs.thisMachineIsRendering() && RenderBoss.thisMachine.Status != "rendering")
			{
				log("Status Mismatch fixed. Rendering, but status was " + RenderBoss.thisMachine.Status, Logger.print_debug_masterLoop);
				RenderBoss.thisMachine.setStatus("rendering", null);
			}
		}

		private void loop_updateRenderMachines()
		{
			bool firstSecond = masterLoopSeconds == 1;

			// NODE FILES  (every 12 seconds || first second)
			if ((masterLoopSeconds % 12 == 0) || firstSecond)
			{
				try
				{
					// The machine file is rewritten only if LastSeen is at least 60 seconds old,
					// so at most one of these writes happens per minute.
					if ((DateTime.Now - RenderBoss.thisMachine.LastSeen).TotalSeconds >= 60)
					{
						RenderBoss.thisMachine.write(); // mainly to update a write time
					}	
				}
				catch(Exception ex) {
					Logger.Add(ex, "Master Loop Part 6.1 Update Local Info (machine)", true, true);
				}
				
			}

			if (masterLoopSeconds % MACHINE_UPDATE_PERIOD == 0 || updateNeeded_MachineQueue) // every 3 seconds
			{
				List<FileInfo> changedMachines = null;
				try
				{
					changedMachines = MachineDirDetector.getFilesThatChanged();

					if (changedMachines != null)
					{
						if (changedMachines.Count > 0 || updateNeeded_MachineQueue)
						{
							// When the force flag is set, the per-file updates are skipped and a
							// full list refresh is done instead.
							if (!updateNeeded_MachineQueue)
							{
								log(String.Format("Updating machine(s) that changed ({0})", changedMachines.Count));
							
								foreach (FileInfo nodeFile in changedMachines)
								{
									RenderBoss.Machines.updateMachineFromFile(nodeFile);
								}
							
								RenderBoss.UI.updateMachineList();
							}
							else
							{
								RenderBoss.UI.updateMachineList(true);
								updateNeeded_MachineQueue = false;
							}
						}
					}
				}
				catch (Exception caughtEx)
				{
					// Compares the exact exception type, so subclasses of
					// UnauthorizedAccessException take the logging branch. Either branch then
					// stops work because the folder is treated as invalid.
					if (caughtEx.GetType() == typeof(UnauthorizedAccessException))
					{
						RenderBoss.NotifyAboutAccessError(caughtEx, "loop_updateRenderMachines");
					}
					else
					{
						SelfLogging.LogError(caughtEx, "Problem accessing Nodes folder");
					}

					RenderBoss.StopBecauseInvalidWorkFolderLocation();
				}
			}

		}

		private void loop_updateUILog()
		{
			if (updateBossLogInUI && Logger.CurrentLen > Logger.PreviousLen)
			{
				log(String.Format("Updating Log (Len: {0} > {1})", Logger.CurrentLen, Logger.PreviousLen), Logger.print_debug_masterLoop);

				try
				{
					Logger.ReadFromFile();
					// Only advanced after a successful read, so a failed read is retried on the
					// next pass.
					Logger.PreviousLen = Logger.CurrentLen;
				}
				catch (Exception ex)
				{
					Console.WriteLine("Couldn't read from Log File: " + ex.Message);
				}
			}
		}

		private void loop_saveDictionary()
		{
		}

		private void loop_updateJobQueue()
		{
			if (masterLoopSeconds % JOB_UPDATE_PERIOD == 0 || updateNeeded_RenderJobQueue || masterLoopSeconds == 1) // 3 and 1
			{
				// The detector is always polled first, so its change state is consumed even when
				// the force flag alone would trigger the refresh.
				bool detectorSaysChanged = JobsDirDetector.hasChanged() || updateNeeded_RenderJobQueue;

				if (detectorSaysChanged)
				{
					RenderBoss.UI.updateJobQueueListView(true);
					updateNeeded_RenderJobQueue = false;
				}
			}
		}

		private void loop_performanceDataUI()
		{
		}

		private void loop_checkRenderingStatus()
		{
			// Any status other than rendering (compared ignoring case) refreshes the status label,
			// unless a timed message is still showing.
			if (!RenderBoss.thisMachine.Status.Equals("rendering", StringComparison.OrdinalIgnoreCase))
			{
				if (!RenderBoss.UI.statusLabelMessageIsAwaitingTimeout)
				{
					RenderBoss.UI.setStatusLabel();
				}

				return;
			}
		}

		private void loop_reportTelemetry()
		{
		}

		private void loop_cleanups()
		{
			if (RenderBoss.ThisMachineIsRendering()) return; // don't interrupt a render with a cleanup.

			try
			{
				bool renderingAJob = false;
				bool renderingLocked = false;
				// Only the locked flag blocks cleanup; renderingAJob is read but not used in the
				// decision.
				RenderBoss.Jobs.isRendering(out renderingAJob, out renderingLocked);

				// don't allow cleaning while the job is rendering
				if (!renderingLocked)
				{
					log("Automatic Cleanup (master loop)");
					RenderBoss.CleanupOldActionFiles();
					RenderBoss.Jobs.cleaner.clean(null);
					RenderBoss.Jobs.cleaner.tryDeleteUndeletables();
					RenderBoss.CleanupOldStatusFiles();
				}
			}
			catch (Exception ex)
			{
				Logger.Add(ex, "Loop Cleanup", true, true);
			}

		}

	}
}
