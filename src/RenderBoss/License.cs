/*
 * Holds one licensee's identity, key and entitlements, and turns the key into machine, network and
 * expiry limits. validate reports progress through the optional refreshUI callback, starts
 * findOffset on a background thread, fills publicIP and then runs validateKey. validateKey works
 * backwards: it recomputes GetCode for every candidate issue, date, machine count and network
 * count until one equals the entered key, then keeps those values. All date checks go through
 * Now(), so the timeOffset set by updateTimeOffset also shifts expiry. findOffset does not block,
 * so the key search uses whatever timeOffset holds at that moment.
 */
using QuaviBex;
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

namespace RenderBoss
{
    using static DateTimeTools;
    using static RenderBoss;

    public class License : SelfLogging
    {
        public string email { get; set; }
        public string name { get; set; }
        public string key { get; set; }
        public string owner { get; set; }
        public int machinesAllowed { get; set; }
        public int networksAllowed { get; set; }
        public bool isNetworkLicense { get; set; }
        public bool deactivated { get; set; }
        public bool allowCopies { get; set; }
        public DateTime lastSaved { get; set; }
        public DateTime expiration { get; set; }
        public string publicIP { get; set; } = string.Empty;
        /// <summary>
        /// Starts at construction time, so a fresh license counts as just checked when getTextForUI
        /// decides whether to warn about being offline.
        /// </summary>
        public DateTime lastCheckedOnline { get; set; } = DateTime.Now;
        public TimeSpan timeOffset { get; set; }
        internal string status;
        internal string fbErrorLog;
        /// <summary>
        /// Both sentinels fall on or next to DateTime.MinValue, so no real date can equal them;
        /// isExpired and getTextForUI treat both as never expiring.
        /// </summary>
        public static readonly DateTime UNLIMITED_DATE = DateTime.MinValue;
        public static readonly DateTime SUBSCRIPTION_DATE = DateTime.MinValue.AddDays(1);
        internal int networkNumber;
        internal List<RenderMachine> machines;
        internal RenderBoss main;
        internal bool valid;
        internal bool testedOffline;
        internal bool forceValid;
        internal bool findingNetwork;
        internal bool ownsLocalNet;

        internal string host = string.Empty;
        internal bool usingFirebase = true;
        internal bool internetConnection { get; set; } = true;
        private bool keepChecking { get; set; } = true;

        public static readonly License Empty = new License("", "", "", false);
        /// <summary>
        /// Product of the two limits, e.g. 8 machines per network times 2 networks gives 16.
        /// </summary>
        internal int totalMachinesAllowed { get { return machinesAllowed * networksAllowed; } }
        private readonly int maxAttemptsToFindAvailableNetwork = 30;

        private Logger log;

        // Parameterized Constructor
        public License(string name, string email, string key, bool allowCopies)
        {
            // cleanKey runs right after assignment, so key must not be null here.
            this.name = name;
            this.email = email;
            this.key = key;
            this.allowCopies = allowCopies;
            cleanKey();
        }

        public License(License original)
        {
            // With a null original every member keeps its default value.
            if (original != null)
                Tools.CopyPropertiesT(original, this);
        }

        //empty Constructor
        public License()
        {
        }

        public void printInfo()
        {
            // Any exception while logging is swallowed, so printInfo can never interrupt validate.
            try
            {
                log("  License Parse Results:", Logger.print_LicenseParsing);
                log("     name: " + name, Logger.print_LicenseParsing);
                log("     email: " + email, Logger.print_LicenseParsing);
                // Only the first four characters of a longer key are logged; the rest is masked.
                if (key.Length > 4)
                    log("     key: " + key.Substring(0, 4) + "************************", Logger.print_LicenseParsing);
                else
                    log("     key: " + key, Logger.print_LicenseParsing);

                log("     valid = " + valid.ToString(), Logger.print_LicenseParsing);
                log("     tested: " + testedOffline.ToString(), Logger.print_LicenseParsing);
                log("     Networks: " + networksAllowed.ToString(), Logger.print_LicenseParsing);
                log("     Machines: " + machinesAllowed.ToString(), Logger.print_LicenseParsing);
                log("     Expiration: " + expiration.Date.ToShortDateString(), Logger.print_LicenseParsing);
            }
            catch (Exception) { }
        }

        internal void findOffset()
        {
            // Runs on its own thread; if the request or the parse fails, timeOffset goes back to
            // zero, so Now() falls back to the local clock.
            new Thread(() =>
            {
                string response = "NOTHING";
                try
                {
                    // Spaces and double quotes are trimmed so DateTime.Parse gets the bare
                    // timestamp.
                    response = WebTools.Get("https://time-service.example/api/Now?code=YOUR_FUNCTION_KEY").Trim(new char[] { ' ', '\"' });
                    DateTime internetTimeUTC = DateTime.Parse(response);
                    updateTimeOffset(internetTimeUTC);
                }
                catch(Exception e) { log.add(e, "Finding Date Offset from response '"+ response+ "'", true); timeOffset = new TimeSpan(); }
            }).Start();
        }

        internal void updateTimeOffset(DateTime internetTimeUTC)
        {
            // Positive when the local clock is behind, e.g. internet 12:00 UTC and local 11:30 UTC
            // give +30 minutes, which Now() then adds back.
            timeOffset = internetTimeUTC - DateTime.UtcNow;
            // Shared with DateTimeTools so other code sees the same correction.
            QuaviBex.DateTimeTools.Offset = timeOffset;
            // Only offsets of one hour or more in either direction get logged.
            if (timeOffset.TotalHours >= 1 || timeOffset.TotalHours <= -1)
            {
                log("Time Offset: "+ timeOffset.ToString(), null);
                log("Computer Time: "+ DateTime.Now.ToString(), null);
                log("Adjusted Now: "+ Now().ToString(), null);
            }
        }

        internal DateTime Now()
        {
            return DateTime.Now + timeOffset;
        }

        public static string GetCode(string name, string email, int machines, int networks, DateTime date, int issue)
        {
            int keyLength = 24;
            // Name is upper-cased and email lower-cased so case in either field doesn't change the
            // code. The date is joined without padding, so 5 March 2024 gives "202435".
            string tmp = name.Trim().ToUpper() + ";" + email.Trim().ToLower() + ";" + machines.ToString() + ";" + networks.ToString() + ";" + date.Year.ToString() + date.Month.ToString() + date.Day.ToString();
            // Issue 0 adds nothing, so it yields the same code as a key made without an issue
            // number.
            if (issue > 0) { tmp += ";" + issue.ToString(); }
            tmp = Tools.GetHash(tmp).ToUpper();
            int tickerLast = 10;
            // Because tickerLast starts at 10, the body runs at least once even if the first hash
            // is already long enough.
            while (tmp.Length < keyLength || tickerLast == 10)
            {
                // Each pass appends a hash of the current text and then strips O, 1, Q, 0, I, 5
                // and S.
                tmp += Tools.GetHash(tmp);
                tmp = tmp.Replace("O", ""); tmp = tmp.Replace("1", ""); tmp = tmp.Replace("Q", ""); tmp = tmp.Replace("0", ""); tmp = tmp.Replace("I", ""); tmp = tmp.Replace("5", ""); tmp = tmp.Replace("S", "");

                tickerLast--;
                // After ten passes the text is padded with '8' to the key length, which ends the
                // loop.
                if (tickerLast <= 0)
                    tmp = tmp.PadRight(keyLength, '8');
            }
            tmp = tmp.Substring(0, keyLength);
            return tmp;
        }

        internal bool validateKey(Func<License, string, string> refreshUI = null)
        {
            cleanKey();
            name = name.Trim();
            email = email.Trim();

            // Name and email were just trimmed, so whitespace-only fields count as empty here.
            if (name.Length == 0 || email.Length == 0 || key.Length == 0)
            {
                // Names the empty fields in order, joined by ", " and " and ", e.g. all three give
                // "'Name', 'Email' and 'Key'", and the message becomes "... fields cannot be
                // empty."
                string errorMessage = "";
                
                int missingFieldsCount = 0;
                if (string.IsNullOrWhiteSpace(name))
                {
                    missingFieldsCount++;
                    errorMessage += "\'Name\'";
                }
                if (string.IsNullOrWhiteSpace(email))
                {
                    if (missingFieldsCount > 0)
                        errorMessage += ", ";
                    errorMessage += "\'Email\'";
                    missingFieldsCount++;
                }
                if (string.IsNullOrWhiteSpace(key))
                {
                    if (missingFieldsCount > 0)
                        errorMessage += " and ";
                    errorMessage += "\'Key\'";
                    missingFieldsCount++;
                }
                errorMessage = errorMessage.Capitalize(false);
                log("Can't validate license. "+ errorMessage + " are empty.", Logger.print_LicenseParsing);
                errorMessage += " field" + (missingFieldsCount > 1? "s" : "") + " cannot be empty.";
                if(refreshUI != null)
                    refreshUI(null, errorMessage);
                return false;
            }

            // A forced license gets 8 machines, 1 network and 7 days from the adjusted date, with
            // no key check.
            if (forceValid)
            {
                machinesAllowed = 8;
                networksAllowed = 1;
                expiration = Now().AddDays(7.0d);
                valid = true;
                return true;
            }

            // Worst case, with no match, this is 11 issues × 64 dates × 17 machine counts × 22
            // network counts = 263,296 GetCode calls.
            for (int issue = 0; issue <= 10; issue++)
            {
                string tmp = "";
                // Iteration 33 stands for the subscription date and 32 for the unlimited date. 31
                // down to -30 are days from the adjusted today, so a dated key is only recognised
                // when its expiry lies in that window.
                for (double dateIteration = 33; dateIteration > -31; dateIteration--)
                {
                    DateTime t = Now().AddDays(dateIteration);
                    if (dateIteration == 33) t = SUBSCRIPTION_DATE;
                    if (dateIteration == 32) t = UNLIMITED_DATE;

                    // -1 is included in both counts; getTextForUI shows -1 as unlimited.
                    for (int m = -1; m <= 15; m++)
                    {
                        for (int n = -1; n <= 20; n++)
                        {
                            tmp = GetCode(name, email, m, n, t, issue);
                            if (key.Equals(tmp))
                            {
                                log("Match Found: " + m.ToString() + " machines " + n.ToString() + " Networks. Expires " + t.Date.ToShortDateString(), Logger.print_LicenseParsing);
                                machinesAllowed = m;
                                networksAllowed = n;
                                expiration = t.Date;
                                valid = true;
                                log(valid.ToString() + "Valid ... (testing expiration next)", "Off");
                                // A matched but expired key still fills in the limits and the
                                // date, but returns false.
                                if (isExpired())
                                    valid = false;
                                if(refreshUI != null)
                                    refreshUI(null, "Key is valid.");
                                return valid;
                            }
                        }
                    }
                }
            }
            log("No License Match found for " + key, null);
            valid = false;
            if(refreshUI != null)
                refreshUI(new License(name, email, key, false), "Key validation failed.");
            return valid;
        }

        public void cleanKey()
        {
            // Keeps letters, digits, spaces and hyphens, then upper-cases and trims, so "ab-c_1!"
            // becomes "AB-C1". Hyphens and inner spaces remain and take part in the comparison in
            // validateKey.
            Regex rgx = new Regex("[^a-zA-Z0-9 -]");
            key = rgx.Replace(key, "");
            key = key.ToUpper();
            key = key.Trim();
        }

        public void validate(Func<License, string, string> refreshUI = null)
		{
			if(refreshUI != null)
				refreshUI(null, "Validating License...");

			// The offset lookup is started first but not awaited.
			findOffset();

            testedOffline = false;
            if (publicIP.Length < 7)
                publicIP = RenderBoss.publicIP;
			
			if(refreshUI != null)
				refreshUI(null, "Validating Key...");
			
			log("Checking License...", Logger.print_debug_license);
            validateKey(refreshUI);
			
			printInfo();

            // testedOffline stays false for the whole validation and becomes true only once
            // validateKey and printInfo have run.
            testedOffline = true;
        }

        public bool isExpired()
        {
            if (expiration.Date == UNLIMITED_DATE || expiration.Date == SUBSCRIPTION_DATE)
            {
                return false;
            }
            else
            {
                DateTime now = Now().Date;
                // Only whole dates are compared, so a license expiring on the 10th is still valid
                // on the 10th and expires on the 11th. An expired result also clears valid.
                bool b = now.CompareTo(expiration) > 0;
                if (b) valid = false;
                return b;
            }
        }

        public void updateLastCheckedOnline()
        {
            lastCheckedOnline = Now();
        }

        internal string getTextForUI(int totalMachines = 0, int totalNetworks = 0)
        {
            string txt = "";
            // The header shows only for a network license whose owner is another machine.
            if (isNetworkLicense && !string.IsNullOrWhiteSpace(owner))
            {
                if (!owner.Equals(Environment.MachineName))
                {
                    txt = "Network License";
                    if (owner.Length > 0)
                        txt += " (Taken from " + owner + ")";
                    txt += "\n";
                }
                else
                    log("License owned by this machine is marked as Network.", null);
            }
            if (expiration == UNLIMITED_DATE)
                txt += "Valid Forever and Ever";
            else if (expiration == SUBSCRIPTION_DATE)
                txt += "Valid with Subscription";
            else
                txt += "Valid until: " + expiration.ToShortDateString();

            if (!internetConnection)
            {
                // The offline notice appears for unlimited licenses, or when expiry is more than
                // 30 days after the last online check.
                if (expiration == UNLIMITED_DATE || lastCheckedOnline.AddDays(30).CompareTo(expiration) == -1)
                {
                    // Days since the last check use the unadjusted clock. Under 2 days gives a
                    // plain notice, under 15 names the date, under 31 gives a deadline 30 days
                    // after the last check, and 31 or more asks for a refresh.
                    int t = (int)(DateTime.Now - lastCheckedOnline).TotalDays;

                    if (t < 2)
                        txt += "\n(No Internet Connection)";
                    else if (t < 15)
                        txt += "\n(No Internet Connection since " + lastCheckedOnline.ToShortDateString() + ")";
                    else if (t < 31)
                        txt += "\n(No Internet. Connect by " + lastCheckedOnline.AddDays(30).ToShortDateString() + ")";
                    else if (t == 31)
                        txt += "\nNo Internet. Connect now and click Refresh";
                    else
                        txt += "\nConnect to the Internet and click Refresh\nLast Connected: " + lastCheckedOnline.ToShortDateString() + ")";
                }
            }
            if (!isNetworkLicense)
            {
                if (networksAllowed == -1)
                    txt += "\nUnlimited Networks";
                else
                {
                    // The total is never below this license's own count, e.g. 2 allowed with a
                    // total of 5 shows "Networks: 2 (+3 from licenses in network)".
                    if (totalNetworks < networksAllowed)
                        totalNetworks = networksAllowed;
                    if (totalNetworks > 1 || networksAllowed > 1)
                    {
                        txt += string.Format("\nNetworks: {0}", networksAllowed);
                        if (totalNetworks > networksAllowed)
                            txt += string.Format(" (+{0} from licenses in network)", totalNetworks - networksAllowed);
                    }
                }
            }
            if (machinesAllowed == -1)
                txt += "\nUnlimited Render Machines";
            else
            {
                if (totalMachines < machinesAllowed)
                    totalMachines = machinesAllowed;

                // For a network license totalNetworks is never raised, so the label then depends
                // only on the totalNetworks argument and isNetworkLicense.
                if (totalNetworks == 1 || isNetworkLicense)
                    txt += string.Format("\nRender Machines: {0}", machinesAllowed);
                else
                    txt += "\nMachines per Network: " + machinesAllowed.ToString();

                if (totalMachines > machinesAllowed)
                    txt += string.Format(" (+{0} from licenses in network)", totalMachines - machinesAllowed);
            }
            // Keeps the last text in status as well as returning it.
            status = txt;
            return txt;
        }
    }
}
