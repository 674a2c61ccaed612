/*
 * Collects and sends a support request. When loaded, the view fills name, email and key from the
 * active license and creates a SupportRequestSender with an ID built from Unix time and a hash. On
 * click, send validates the fields, then a worker thread waits until the sender reports its files
 * ready, minimizes the window and sends. On success it posts a remote command carrying the blob
 * name, clears the sender and closes the window. On failure it closes and reopens the window so
 * the user can retry. Status text is always set on the main thread.
 */
using System;
using System.IO;
using System.Threading;
using Foundation;
using AppKit;
using QuaviBex;

namespace RenderBoss
{
    public partial class SupportRequestView : NSView
    {
        SupportRequestSender support;

        public SupportRequestView(IntPtr handle) : base(handle)
        {
        }

        public override void AwakeFromNib()
        {
            // Any exception here is swallowed. support is assigned only if every step before it
            // succeeds.
            try
            {
                // Stays null when there is no active license and is passed to the sender that way.
                string fileSafeDate = null;

                var lic = RenderBoss.Licensing.getActiveLicense();
                if (lic != null)
                {
                    NameText.StringValue = lic.name;
                    EmailText.StringValue = lic.email;
                    KeyText.StringValue = lic.key;

                    // The ID has the form "<unix time>-XXXX", where XXXX is the first four hash
                    // characters in upper case. The hash is taken over the email followed by the
                    // time.
                    fileSafeDate = DateTimeTools.UnixTime() + "-" + Tools.GetHash(lic.email+DateTimeTools.UnixTime()).Substring(0, 4).ToUpper();
                }

                support = new SupportRequestSender(fileSafeDate);
            }
            catch (Exception)
            { }
        }

        void setStatus(string txt)
        {
            InvokeOnMainThread(() => { 
            StatusLabel.StringValue = txt;
            });
        }

        void setSendButtonEnabled(bool v)
        {
        }

        void send()

        {
            // Every field is read here on the calling thread, before the worker thread starts. The
            // thread uses only these copies.
            var nameText = NameText.StringValue;
            var keyText = KeyText.StringValue;
            var emailText = EmailText.StringValue;
            var subjectText = SubjectText.StringValue;
            var attachmentText = AttachmentText.StringValue;
            var messageText = DescriptionText.TextContainer.TextView.String;

            // A request is valid when the email passes IsEmailValid, the trimmed name has at least
            // 4 characters, and the trimmed message has at least 11. Any attachment must also
            // exist and be at most 524,288,000 bytes.
            bool emailIsValid = QuaviBex.WebTools.IsEmailValid(EmailText.StringValue);
            bool attachmentIsValid = File.Exists(attachmentText);
            bool nameIsValid = NameText.StringValue.Trim().Length>3;
            bool messageIsValid = messageText.Trim().Length > 10;

            if (attachmentIsValid)
            {
                var fi = new FileInfo(attachmentText);
                if (fi.Length > 500 * 1024 * 1024) // 500 MB
                {
                    attachmentIsValid = false;
                    setStatus("The attached file needs to be under 500 MBs");
                }
            }

            // A blank attachment field counts as valid and is sent as an empty path, overriding
            // the failed existence check.
            if (attachmentText.Trim().Length == 0)
            {
                attachmentIsValid = true;
                attachmentText = "";
            }

            if (emailIsValid && attachmentIsValid && nameIsValid && messageIsValid)
            {
                setSendButtonEnabled(false);

   

                // An async lambda used as ThreadStart runs as async void. The thread itself
                // finishes at the first await, and the rest continues as a task continuation.
                // Readiness is polled once per second, and a fixed 4-second pause follows before
                // the window is minimized.
                Thread sendThread = new Thread(new ThreadStart(async () => {

                    while (support.filesReady == false)
                    {
                        setStatus("Compressing Logs...");
                        Thread.Sleep(1000);
                    }

                    setStatus("Sending in background...");
                    Thread.Sleep(4000);

                    InvokeOnMainThread(() => {
                    Window.Miniaturize(this);
                    RenderBoss.UI.setStatusLabel("Support Request will be sent in the background.", true, true, 5, 115, "send");
                        });

                    var value = await support.Send(nameText, emailText, subjectText, keyText, messageText, true, attachmentText);

                    if (value)
                    {
                        // The blob name is appended after the "|" separator in the command text.
                        RenderBoss.Remote.sendRemoteCommand("action;upload support files|" + support?.blobName);


                        support.clear();
                        setStatus("Finished");

                        InvokeOnMainThread(() => close());


                        RenderBoss.UI.setStatusLabel("Support Files were sent correctly.", true, true, 5, 129, "send");
                    }
                    else
                    {
                        // Closing and then reopening shows the form again with its fields intact,
                        // so the user can resend.
                        InvokeOnMainThread(() => { close(); reopen(); });
                        setStatus("There was an error. Try again soon, or email support@helpdesk.example");
                        setSendButtonEnabled(true);
                    }

                }));

                sendThread.Start();


            }
            else if (!nameIsValid) setStatus("Please enter your name.");
            else if (!emailIsValid) setStatus("Please enter a valid email address.");
            else if (!messageIsValid) setStatus("Please describe the issue in a few more words.");
        }

        /// <summary>
        /// A missing window surfaces as one of the two caught exceptions and is ignored.
        /// </summary>
        internal void close()
        {


            try
            {
                Window.Close();
            }
            catch (ArgumentNullException )
            { 
            }
            catch (NullReferenceException)
            {
            }
        }

        internal void reopen()
        {
            try
            {
                // Wraps the same window in a new controller to show it again.
                new NSWindowController(Window).ShowWindow(this);
            }
            catch (ArgumentNullException)
            {
            }
        }


        partial void SendRequestClick(NSObject sender)
        {
           send();
        }

    }
}
