using System;
using AppKit;
using Foundation;

using System.Collections.Generic;

namespace RenderBoss
{

    public class MessageBox : SelfLogging
    {
        private string title;
        private string message;
        private NSAlert alert = new NSAlert();

        public enum TrayIcon
        {
            None = 0,
            Info = 1,
            Warning = 2,
            Error = 3
        };

        public enum Result
        {

             /*
		     Summary:
			     Corresponds to a DialogResult value of 'OK'.
		     */
            OK = 1,
            /*
		     Summary:
			     Corresponds to a DialogResult value of 'Cancel'.
		     */
            Cancel = 2,
            /*
		     Summary:
			     Corresponds to a DialogResult value of 'Abort'.
		     */
            Abort = 3,
            /*
		     Summary:
			     Corresponds to a DialogResult value of 'Retry'.
		     */
            Retry = 4,
            /*
		     Summary:
			     Corresponds to a DialogResult value of 'Ignore'.
		     */
            Ignore = 5,
            /*
		     Summary:
			     Corresponds to a DialogResult value of 'Yes'.
		     */
            Yes = 6,
            /*
		     Summary:
			     Corresponds to a DialogResult value of 'No'.
		     */
            No = 7,

            Error = 8
        }
        public enum Icons
        {
            /*
		     Summary:
			     The message box contains an exclamation-point icon.
		     */
            Exclamation = 48,
            //
            // Summary:
            //     The message box contains a symbol consisting of white X in a circle with a red
            //     background.
            Error = 16,
            //
            // Summary:
            //     The message box contains a symbol consisting of a question mark in a circle.
            //     The question-mark message icon is no longer recommended because it does not
            //     clearly represent a specific type of message and because the phrasing of a message
            //     as a question could apply to any message type. In addition, users can confuse
            //     the message symbol question mark with Help information. Therefore, do not use
            //     this question mark message symbol in your message boxes. The system continues
            //     to support its inclusion only for backward compatibility.
            Question = 32,
            //
            // Summary:
            //     The message box contains a symbol consisting of an exclamation point in a triangle
            //     with a yellow background.
            Warning = 48,
            //
            // Summary:
            //     The message box contains a symbol consisting of a lowercase letter i in a circle.
            Information = 64
        }
        public enum Buttons
        {
            /*
             *  Summary:
			        Shows the message box with an OK button only.
            */
            OK = 1,
            /*
             *  Summary:
			        Shows the message box with OK and Cancel buttons.
		    */
            OKCancel,
            /*
             * Summary:
			        Shows the message box with Yes, No and Cancel buttons.
            */
            YesNoCancel,
            /*
             *  Summary:
			        Shows the message box with Yes and No buttons.
            */
            YesNo,
            /*
             * Summary:
			        Shows the message box with Retry and Cancel buttons.
            */
            RetryCancel,
            /*
             * Summary:
			        Shows the message box with Abort, Retry and Ignore buttons.
            */
            AbortRetryIgnore
        }

        public enum Cleanup
        {
         
            /// <summary>
            /// User will be asked based on the scripts configuration.
            /// </summary>
			Auto,
            /// <summary>
            /// Always delete projects even if professional license is detected.
            /// </summary>
            AlwaysDelete,
             /// <summary>
             /// Keep projects if the render was not succesful.
             /// </summary>
             KeepOnErrors,
             /// <summary>
             /// Always keep projects and make a zip file out of them.
             /// </summary>
             ArchiveProjects,
             /// <summary>
             /// Keep Temp Images, delete the rest.
             /// </summary>
             TempImagesOnly,
            /// <summary>
            /// Never delete projects and don't ask. The User deletes them manually in the past.
            /// </summary>
             NeverDelete
      }

        /// <summary>
        /// Keyed by the Icons value as an int. Exclamation shares 48 with Warning, so it maps to
        /// the warning style as well.
        /// </summary>
        public static readonly Dictionary<int, NSAlertStyle> AlertStyle = new Dictionary<int, NSAlertStyle>
        {
            {ICON_Information, NSAlertStyle.Informational },
            {ICON_Question, NSAlertStyle.Informational },
            {ICON_Warning, NSAlertStyle.Warning },
            {ICON_Error, NSAlertStyle.Critical }
        };
        public const int ICON_Error = 16;
        public const int ICON_Question = 32;
        public const int ICON_Warning = 48;
        public const int ICON_Information = 64;
        private Icons icon = Icons.Information;
        private Buttons buttons = Buttons.OK;

        public static readonly Dictionary<Buttons, Result[]> resultTable = new Dictionary<Buttons, Result[]>
        {
            {Buttons.OK, new Result[]{ Result.OK} },
            {Buttons.OKCancel, new Result[]{ Result.OK, Result.Cancel } },
            {Buttons.RetryCancel, new Result[]{ Result.Retry,Result.Cancel }},
            {Buttons.YesNo, new Result[]{ Result.Yes, Result.No }},
            {Buttons.YesNoCancel, new Result[]{ Result.Yes, Result.No, Result.Cancel }},
            {Buttons.AbortRetryIgnore, new Result[]{ Result.Retry, Result.Abort, Result.Ignore }}
        };

        public bool alreadyShown { get; private set; } = false;

        public bool dontShowAgain
        {
            get
            {
                if (alert == null) return false;
                if (!alreadyShown) return false;
                // Meaningful only after show() has run; before that it is always false.
                return alert.SuppressionButton.State == NSCellStateValue.On;
            }
        }

        public static Result Show(string message, string title = "", Buttons buttons = MessageBox.Buttons.OK, Icons icon = MessageBox.Icons.Information)
        {
            MessageBox msg = new MessageBox(message, title, buttons, icon);
            return msg.show();
        }

        public MessageBox(string message, string title = "", Buttons buttons = Buttons.OK, Icons icon = Icons.Information)
        {
            this.message = message;
            this.title = title;
            this.buttons = buttons;
            this.icon = icon;
        }

        private void addButtons(){
            Dictionary<string, bool> buttons = new Dictionary<string, bool>();
            buttons.Add("Ok", this.buttons == Buttons.OK || this.buttons == Buttons.OKCancel);
            buttons.Add("Yes", this.buttons == Buttons.YesNoCancel || this.buttons == Buttons.YesNo);
            buttons.Add("No", this.buttons == Buttons.YesNoCancel || this.buttons == Buttons.YesNo);
            buttons.Add("Retry", this.buttons == Buttons.AbortRetryIgnore || this.buttons == Buttons.RetryCancel);
            buttons.Add("Abort", this.buttons == Buttons.AbortRetryIgnore);
            buttons.Add("Ignore", this.buttons == Buttons.AbortRetryIgnore);
            buttons.Add("Cancel", this.buttons == Buttons.OKCancel || this.buttons == Buttons.RetryCancel || this.buttons == Buttons.YesNoCancel);

            // Buttons are added in the order of this dictionary, and that order decides which
            // Result each returned index maps to through resultTable.
            foreach (KeyValuePair<string, bool> button in buttons) if (button.Value == true) alert.AddButton(button.Key);

        }

        
        public Result show(bool allowDontShowAgain = false)
        {
            if (alert == null) return Result.OK;

            alert.MessageText = title;
            alert.InformativeText = message;

            // An icon value with no entry leaves the alert's default style rather than failing the
            // dialog.
            try { alert.AlertStyle = MessageBox.AlertStyle[(int)icon]; }
            catch (Exception) { }
            try { 
                addButtons(); 
            }
            catch (Exception) { }

            alert.ShowsSuppressionButton = allowDontShowAgain;
            
            Result[] expectedResults = MessageBox.resultTable[this.buttons];

            // AppKit reports the first button as 1000, the second as 1001 and so on, so
            // subtracting 1000 gives a zero-based index into expectedResults.
            var res = alert.RunModal() - 1000;
            alreadyShown = true;

            try
            {
                // An index outside the table, such as a return code from no button, ends up as
                // Result.Error instead of an exception.
                return expectedResults[(long)res];
            }
            catch (Exception e)
            {
                SelfLogging.LogError(e, $"Getting results from MsgBox (Modal result: {res}(+1000))");
                return Result.Error;
            }
        }
    }
}
