/*
 * Gives the rest of RenderBoss one place to reach the known render machines, which are held in a
 * RenderMachineList created with the owning RenderBoss. getTableForUI turns the sorted list into a
 * six-column table with one row per machine and a status cell coloured by
 * GetCellPropertiesByStatus, and keeps the result in cachedTable. RemoveSelected deletes the files
 * of the machines selected in the UI, drops them from the list and marks the UI list for refresh.
 * CountMachinesOnline counts every machine whose status does not start with "offline".
 */
using QuaviBex;
using RenderBoss.Tables;
using System;
using System.Collections.Generic;
using System.IO;

namespace RenderBoss
{
    public class MachineManager
    {
        internal RenderMachineList machineList { get; set; }
        private RenderBoss boss;
        internal RenderMachine thisMachine;
        internal bool AlreadyNotifiedAboutReadWriteAccessError;

        internal RenderMachine getMachineByName(string name)
        {
            return machineList.getMachineByName(name);
        }

        /// <summary>
        /// Each read copies the current list into a new array.
        /// </summary>
        internal RenderMachine[] machineArray
        {
            get
            {
                return machineList.machines.ToArray();
            }
        }

        internal TableForUI cachedTable { get; private set; }

        public void updateMachineFromFile(string filepath)
        {
            // Both overloads do nothing while machineList is null.
            if (machineList != null)
                machineList.updateMachineFromFile(new FileInfo(filepath));
        }
        public void updateMachineFromFile(System.IO.FileInfo file)
        {
            if (machineList != null)
                machineList.updateMachineFromFile(file);
        }

        public MachineManager(RenderBoss main)
        {
            boss = main;
            machineList = new RenderMachineList(main);
        }

        public static string ThisMachineName
        {
            get { return Tools.ThisMachineName(); }
        }

        internal TableForUI getTableForUI(int sortColumn = 0, bool ascendent = true)
        {
            // Sorting is left to the list; the column index and direction pass straight through.
            List<RenderMachine> fullList = machineList.getSortedMachineList(sortColumn, ascendent);

            TableForUI table = new TableForUI(
                new Column[]
                {
                    new Column("Machine", 15),
                    new Column("Status",20),
                    new Column("Current Render",25),
                    new Column("Renders Video", 10),
                    new Column("Version", 10),
                    new Column("OS", 8)
                });
            foreach (RenderMachine machine in fullList)
            {
                string machineName = machine.Name;
                // Remote machines are marked with a leading '*'.
                if (machine.isRemote)
                    machineName = "*" + machineName;
                Row row = new Row(machine);
                row.applyColorToCells = false;
                row.Add(machineName);

                string status = machine.ShortStatusUI;
                string stats = "";

                 // CPU and RAM figures are appended only when at least one is known and the
                 // machine is neither offline nor rendering.
                 if ((machine.CpuUsage >= 0 || machine.FreeRam > 0) && (machine.getMachineStatus() != "offline" && machine.getMachineStatus() != "rendering"))
                {
                    stats += " | ";
                    string txt = "";
                    if (machine.CpuUsage >= 0)
                        txt += " CPU: " + machine.CpuUsage + "%";
                    if (machine.FreeRam >= 0)
                        txt += " Free RAM: " + (machine.FreeRam*1024*1024).BytesToHumanReadable(0);
                    stats += txt.Trim();
                }

                Cell cell = new Cell(row);
                // Rendering machines show getStatusForUI instead of the short status plus stats.
                if (!status.Equals("rendering"))
                    cell.Text = (status + " " + stats).Capitalize(false);
                else
                    cell.Text = machine.getStatusForUI().Capitalize(false);
                // The Row serves only to carry the two colours, which are copied onto this one
                // cell because the row has applyColorToCells turned off.
                Row firstCellStyle = GetCellPropertiesByStatus(machine.Status);
                cell.BackColor = firstCellStyle.BackColor;
                cell.ForeColor = firstCellStyle.ForeColor;
                row.Add(cell);

                // Removes the "_BossTMP_" marker and URL-decodes the name before showing it.
                string txtCurrentRender = machine.RenderName.Replace("_BossTMP_", "").UrlDecode().Capitalize(false);

                row.Add(txtCurrentRender);

                string txtVideoPolicy = machine.videoRenderPolicyText().Capitalize(false);
                Logger.Add(machine.Name + " Video Policy: " + txtVideoPolicy, Logger.print_debug_renderMachineList);
                row.Add(txtVideoPolicy);

                string appVersion = machine.AppVersion.Capitalize(false);
                row.Add(appVersion);

                string os = machine.OS.Capitalize(false);
                row.Add(os);

                table.addRow(row);
            }
            cachedTable = table;

            return table;
        }

        private static Row GetCellPropertiesByStatus(string status)
        {
            Row myColors = new Row();
            myColors.ForeColor = System.Drawing.Color.White;
            // Only the paused check trims and only paused and rendering match by prefix; every
            // other status must match exactly, or it falls through to black on white.
            if (status.Trim().StartsWith("paused", StringComparison.Ordinal))
                myColors.BackColor = System.Drawing.Color.Salmon;
            else if (status.Equals("ready"))
                myColors.BackColor = System.Drawing.Color.DarkGreen;
            else if (status.StartsWith("rendering", StringComparison.Ordinal))
                myColors.BackColor = Renders.RenderJob.COLOR_Rendering;
            else if (status == "offline")
                myColors.BackColor = System.Drawing.Color.Gray;
            else if (status == "unlicensed")
                myColors.BackColor = System.Drawing.Color.DarkRed;
            else
            {
                myColors.BackColor = System.Drawing.Color.White;
                myColors.ForeColor = System.Drawing.Color.Black;
            }
            return myColors;
        }

		public void RemoveSelected()
		{
			// Each machine's files are deleted before it leaves the list; the UI is told to
			// refresh once, after the loop.
			foreach(RenderMachine machine in RenderBoss.GetSelectedMachines())
			{
                Console.WriteLine("Machine File: "+machine.Filepath);
				machine.deleteFiles();
				machineList.machines.Remove(machine);

			}
            RenderBoss.UI.setMachineListToUpdate();
		}

        internal int CountMachinesOnline()
        {
            int onliners = 0;
            foreach(RenderMachine machine in machineList.machines)
            {
                // The prefix test ignores case, so "Offline" and "offline (timeout)" both count as
                // offline.
                if (!machine.Status.StartsWith("offline", StringComparison.OrdinalIgnoreCase))
                    onliners++;
            }
            return onliners;
        }
    }
}
