/*
 * Shows the shared folder dictionary, which pairs incoming paths with local paths, as a two-column
 * table. It lets the user add, edit, delete, export, import and merge entries. Each change goes
 * through RenderBoss.folderDictionary and is saved to disk, and then updateTable rebuilds the
 * table snapshot in entriesTable. That snapshot is also what turns selected row numbers back into
 * keys, so it has to be rebuilt after every change. Imports run on background threads, which is
 * why the table fill is sent to the main thread.
 */
using System;
using System.IO;

using Foundation;
using AppKit;
using ObjCRuntime;
using CoreGraphics;
using System.Threading;
using System.Collections.Generic;
using System.Linq;

using QuaviBex;
using RenderBoss.Tables;

namespace RenderBoss
{
    [Register("FolderDictionaryView")]
    public class FolderDictionaryView : NSView
    {
        /// <summary>
        /// Read on every use, so a dictionary object replaced elsewhere is picked up by this view.
        /// </summary>
        FolderDictionary dictionary => RenderBoss.folderDictionary;
        TableForUI entriesTable = new TableForUI(new string[] { "Incoming Path", "Local Path" });
        /// <summary>
        /// Per-view flags: each import warning appears at most once, even when the user answered
        /// No.
        /// </summary>
        bool importWarningServed = false;
        bool mergeWarningServed = false;

        public FolderDictionaryView(IntPtr handle) : base(handle)
        {
        }

        public override void AwakeFromNib()
        {
            updateTable();
        }

        /// <summary>
        /// Builds a fresh table in getEntries order and swaps it in, so row i of the table view
        /// matches row i here; pass false to refresh the data without touching the UI.
        /// </summary>
        internal void updateTable(bool updateUI = true)
        {
            TableForUI table = new TableForUI(new string[] { "Incoming Path", "Local Path" });
            foreach (var pair in dictionary.getEntries())
            {
                var row = new Row(new string[] { pair.Key, pair.Value });
                table.addRow(row);
            }

            entriesTable = table;

            if (updateUI)
                updateTableInUI();
        }

        internal string[] getSelectedEntries()
        {
            List<string> selected = new List<string>();

            // Returns the incoming path (column 0) of each selected row, read from the snapshot
            // rather than the dictionary.
            foreach (int i in this.EntriesTableView.SelectedRows)
            {
                selected.Add(entriesTable.getRow(i).cells[0].Text);
            }

            return selected.ToArray();
        }

        internal void updateTableInUI()
        {
            // Import threads can call this because the fill itself is queued on the main thread.
            InvokeOnMainThread(() =>
            {
                entriesTable.FillUITable(this.EntriesTableView, false);
            });
        }

        [Outlet]
        AppKit.NSTableView EntriesTableView { get; set; }

        [Outlet]
        AppKit.NSButton IncludeCommonRootCheck { get; set; }

        [Outlet]
        AppKit.NSTextField IncomingPathText { get; set; }

        [Outlet]
        AppKit.NSTextField LocalPathText { get; set; }

        [Action("AddUpdateEntryClick:")]
        void AddUpdateEntryClick(Foundation.NSObject sender)
        {
            string incoming = this.IncomingPathText.StringValue;
            string local = this.LocalPathText.StringValue;

            // The checkbox value is passed to addEntry unchanged; its effect is decided inside
            // FolderDictionary.
            var includeCommonRoot = IncludeCommonRootCheck.State == NSCellStateValue.On;

            dictionary.addEntry(incoming, local, includeCommonRoot);

            // Saved first, so the table is rebuilt from the state just written.
            dictionary.save();
            updateTable();
        }

        [Action("DeleteAllClick:")]
        void DeleteAllClick(Foundation.NSObject sender)
        {
            // Any answer but Yes cancels.
            if (MessageBox.Show("Are you sure you want to delete ALL the entries?", RenderBoss.Info.Name, MessageBox.Buttons.YesNo, MessageBox.Icons.Question) != MessageBox.Result.Yes)
                return;

            dictionary.clear();
            dictionary.save();

            updateTable();
        }

        [Action("DeleteSelectedClick:")]
        void DeleteSelectedClick(Foundation.NSObject sender)
        {
            var toRemove = getSelectedEntries();

            // Only a multi-row selection asks for confirmation; a single row is removed at once,
            // and an empty selection just saves and refreshes.
            if (toRemove.Length > 1)
                if (MessageBox.Show("Are you sure you want to delete the selected entries?", RenderBoss.Info.Name, MessageBox.Buttons.YesNo, MessageBox.Icons.Question) != MessageBox.Result.Yes)
                    return;
            foreach (var key in toRemove)
            {
                // Each key is removed in its own try, so one failure is logged and the remaining
                // keys are still removed.
                try
                {
                    dictionary.remove(key);
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "Trying to remove from folder dictionary. Key: " + key);
                }
            }

            dictionary.save();

            updateTable();
        }

        [Action("EntryTableAction:")]
        void EntryTableAction(Foundation.NSObject sender)
        {
            var selection = getSelectedEntries();
            if (selection.Length == 0)
                return;

            // Only the first selected row is loaded into the edit fields, from which Add/Update
            // can overwrite it.
            string incoming = selection[0]; //max 1 at a time

            try
            {
                // Both fields are set only after the lookup succeeds, so a failing key leaves them
                // unchanged.
                string local = dictionary.findLocalEquivalentInDictionary(incoming);
                this.IncomingPathText.StringValue = incoming;
                this.LocalPathText.StringValue = local;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Trying to get value for key '" + incoming + "'");
                return;
            }

        }

        //Import / Export Logic
        [Action("ExportClick:")]
        void ExportClick(Foundation.NSObject sender)
        {
            // A null result means the save dialog was cancelled.
            var saveLocation = RenderBossUI.SelectSaveFile("Render Boss Dictionary.rbdict", new string[] { "rbdict" });
            if (saveLocation == null)
                return;

            try
            {
                FileInfo file = new FileInfo(saveLocation);

                // Any file already at that location is removed before saving; FileInfo.Delete does
                // nothing when no file exists.
                file.Delete();
                dictionary.save(file);
                MessageBox.Show("Dictionary Exported Successfully.");
            }
            catch (Exception ex)
            {
                MessageBox.Show("There was an error moving the file. Make sure the file is not locked and try again.");
                Logger.LogError(ex, "Exporting Dictionary");
            }
        }

        [Action("ImportAndMergeClick:")]
        void ImportAndMergeClick(Foundation.NSObject sender)
        {
            if (!mergeWarningServed)
            {
                mergeWarningServed = true;
                if (MessageBox.Show("This will add the entries from the file into the dictionary. For conflicting entries, the ones from the file will be selected.\n\nDo you want to coninue?", RenderBoss.Info.Name, MessageBox.Buttons.YesNo, MessageBox.Icons.Question) != MessageBox.Result.Yes)
                    return;
            }

            var selectedPath = RenderBossUI.GetUserSelectedFile("Render Boss Dictionary.rbdict", new string[] { "rbdict" });
            if (selectedPath == null)
                return;

            // Current entries are written out before the merge starts on its own thread.
            dictionary.save();
            new Thread(() => {

                try
                {
                    FileInfo file = new FileInfo(selectedPath);
                    // Whether or not this throws, the dictionary is saved and the table rebuilt
                    // afterwards.
                    RenderBoss.folderDictionary.addEntriesFromFile(file);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("There was an error opening the file. Make sure the file is not locked and try again.");
                    Logger.LogError(ex, "Adding from File to Dictionary");
                }


                dictionary.save();
                updateTable();

            }).Start();
        }

        [Action("ImportClick:")]
        void ImportClick(Foundation.NSObject sender)
        {
            if (!importWarningServed)
            {
                importWarningServed = true;
                if (MessageBox.Show("This will replace ALL the current entries.\n\nIf you want to add the entries from a file, click 'Import and Merge' instead.\n\nDo you want to coninue replacing all the entries?", RenderBoss.Info.Name, MessageBox.Buttons.YesNo, MessageBox.Icons.Question) != MessageBox.Result.Yes)
                    return;
            }

            var selectedPath = RenderBossUI.GetUserSelectedFile("Render Boss Dictionary.rbdict", new string[] { "rbdict" });
            if (selectedPath == null)
                return;

            new Thread(() => {

                try
                {
                    FileInfo file = new FileInfo(selectedPath);
                    // As with the merge, the save and table rebuild below run after the load
                    // whether it succeeded or not.
                    RenderBoss.folderDictionary.load(file);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("There was an error opening the file. Make sure the file is not locked and try again.");
                    Logger.LogError(ex, "Importing Dictionary");
                }


                dictionary.save();
                updateTable();

            }).Start();
        }





        /// <summary>
        /// Disposes each outlet and nulls it; a repeat call finds them null and does nothing.
        /// </summary>
        private void ReleaseDesignerOutlets()
        {

            if (this.EntriesTableView != null)
            {
                this.EntriesTableView.Dispose();
                this.EntriesTableView = null;
            }

            if (IncomingPathText != null)
            {
                IncomingPathText.Dispose();
                IncomingPathText = null;
            }

            if (LocalPathText != null)
            {
                LocalPathText.Dispose();
                LocalPathText = null;
            }

            if (IncludeCommonRootCheck != null)
            {
                IncludeCommonRootCheck.Dispose();
                IncludeCommonRootCheck = null;
            }
        }
    }
}
