/*
 * Shows the license form (name, email, key, allow-copies checkbox and status label) on macOS and
 * passes user input to LicenseManager. updateFields is also handed to LicenseManager as its UI
 * callback and can run off the main thread, so every write to a control goes through
 * InvokeOnMainThread. Submitting reads the fields on the main thread, validates on a worker thread
 * and moves an unlicensed machine to paused when the resulting license is valid. The controller
 * registers itself as RenderBoss.LicenseView when created and when its view loads.
 */
using System;
using System.Threading;
using AppKit;
using Foundation;
using QuaviBex;

namespace RenderBoss
{
    [Register ("LicenseView")]
    public partial class LicenseView : NSViewController
    {
        /// <summary>
        /// A missing saved license gives a null license and null message, which updateFields
        /// ignores, so the fields keep their current content.
        /// </summary>
        public override void ViewDidLoad()
        {
            License lic = RenderBoss.Licensing.getSavedLicense();

            updateFields(lic, lic?.getTextForUI(0, 0));

            RenderBoss.LicenseView = this;
        }

        public LicenseView(IntPtr handle) : base(handle)
        {
            RenderBoss.LicenseView = this;
        }

        void setAllowCopiesCheck(bool on)
        {
            InvokeOnMainThread(() =>
            {
                NSCellStateValue check = NSCellStateValue.Off;
                if (on)
                    check = NSCellStateValue.On;

                AllowCopiesCheck.State = check;
            });
        }

        /// <summary>
        /// License.Empty clears all fields and shows the message, defaulting to "No license
        /// found."; a null license with a null message does nothing. Returns null to fit the
        /// Func&lt;License, string, string&gt; callback signature.
        /// </summary>
        public string updateFields(License license = null, string message = null)
        {
            if (license == License.Empty)
            {
                if (message == null)
                    message = "No license found.";

                displayLicenseInfo("", "", "", message);
                setAllowCopiesCheck(false);
                return null;
            }

            if (license == null && message == null)
            {
                return null;
            }

            try
            {

                InvokeOnMainThread(() =>
                {

                    refreshUIFromLicense(license, message);
                });

            }
            catch (Exception e)
            {
                Logger.LogError(e, "Refreshing UI from License");
            }

            return null;

        }

        /// <summary>
        /// Only non-null arguments overwrite a control, so null leaves a field as it is while an
        /// empty string clears it.
        /// </summary>
        internal void displayLicenseInfo(string name = null, string email = null, string key = null, string label = null, bool focusOnSubmit = false)
        {
            InvokeOnMainThread(() =>
            {
                try
                {
                    string text = string.Empty;

                    if (name != null)
                    {
                        NameText.StringValue = name;
                        text += $"{name} ";
                    }

                    if (email != null)
                    {
                        EmailText.StringValue = email;
                        text += $"{email} ";
                    }

                    if (key != null)
                    {
                        KeyText.StringValue = key;
                        text += $"{key} ";
                    }

                    text = text.Trim();

                    if (text.Length > 0)
                    {
                        text = " | " + text;
                    }

                    if (label != null)
                    {
                        StatusLabel.StringValue = label;
                    }

                }
                catch(Exception e)
                {
                    Logger.Add(e, "Displaying License Info", true, false);
                }
            });
        }

        /// <summary>
        /// Network licenses show an empty key, and without a label the license's own UI text is
        /// shown.
        /// </summary>
        internal void refreshUIFromLicense(License license = null, string label = null, bool matchAllowCopiesCheck = true)
        {
            string name = license?.name;
            string email = license?.email;
            string key = license?.key;

            if(license != null)
            {
                if (license.isNetworkLicense)
                {
                    key = string.Empty;
                }

                if (matchAllowCopiesCheck)
                {
                    setAllowCopiesCheck(license.allowCopies);
                }

                if (label == null)
                {
                    label = license.getTextForUI(0, 0);
                }
            }

            if (license == License.Empty)
            {
                string empty = string.Empty;

                email = empty;
                key = empty;
                name = empty;
            }

            displayLicenseInfo(
                name,
                email,
                key,
                label
                );

        }

        private void submit()
        {
            new Thread(new ThreadStart(() =>
            {
                InvokeOnMainThread(() =>
                {

                    // Passes a null license, so refreshUIFromLicense sends only the label, and the
                    // typed name, email and key stay in place to be read below.
                    updateFields(null, "Validating...");

                    bool allowCopies = false;
                    if (AllowCopiesCheck.State == NSCellStateValue.On)
                    {
                        allowCopies = true;
                    }

                    string name = NameText.StringValue;
                    string email = EmailText.StringValue;
                    string key = KeyText.StringValue;


                    // Validation runs on a separate thread with values captured beforehand, so the
                    // main thread is not blocked while replaceSavedLicense works.
                    new Thread(new ThreadStart(() =>
                    {
                        RenderBoss.Licensing.replaceSavedLicense(name, email, key, allowCopies, updateFields);

                        License lic = RenderBoss.Licensing.getActiveLicense();

                        if(lic!=null && lic.valid && RenderBoss.thisMachine.Status == "unlicensed")
                        {
                            RenderBoss.thisMachine.setStatus("paused", null, "", true);
                        }
                    })).Start();
                });
            })).Start();

        }

        partial void ClearClick(NSObject sender)
        {
            RenderBoss.Licensing.clearLicense(updateFields);
        }

        /// <summary>
        /// Clears without broadcasting, then rechecks; with no saved license left, the recheck can
        /// adopt a copyable license from another machine's shared file.
        /// </summary>
        partial void LoadFromNetworkClick(NSObject sender)
        {
            RenderBoss.Licensing.clearLicense(null, false);
            RenderBoss.Licensing.recheckSavedLicense(updateFields);
        }

        partial void SubmitClick(NSObject sender)
        {
            submit();
        }

        partial void KeyTextEnterPress(NSObject sender)
        {
        }

        /// <summary>
        /// Passes the text of the name field to AppDelegate.fillFromLine when that delegate is set.
        /// </summary>
        partial void NameTextAction(NSObject sender)
        {
            InvokeOnMainThread(() =>
            {
                string name = NameText.StringValue;           
                Console.WriteLine("Action on name! - " + name);

                RenderBoss.AppDelegate?.fillFromLine(name);
            });
        }

    }
}
