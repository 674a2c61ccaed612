/*
 * Classifies each line of After Effects renderer output for the current job. It returns -1 for an
 * ignored line, 0 for a plain line and 1 for a counted line, and writes errors, warnings, missing
 * footage, missing fonts and missing effect names into that job's lists and flags. Matching is by
 * substring against the lowercased line, using static tables. errorsToIgnore is checked first for
 * every line, then knownErrors and knownWarnings can promote a line, then warningsToIgnore can
 * drop it unless a known error matched. ErrorOrWarningToIgnore carries each trigger and, through
 * appliesTo, limits it to video or frame renders.
 */
using System;
using System.Collections.Generic;
using QuaviBex;

namespace RenderBoss.Renders
{
    public class AdobeOps : SelfLogging
    {
        /// <summary>
        /// Reads RenderBoss.Jobs.currentJob again on every access instead of holding a reference,
        /// so the parser writes into whichever job is current at that moment.
        /// </summary>
        static RenderJob currentJob { get => RenderBoss.Jobs.currentJob; }

        /// <summary>
        /// Each row pairs a trigger in column 0, matched case-insensitively, with the message
        /// stored in linesWithErrors when it matches; every matching row adds its own message.
        /// </summary>
        static readonly string[,] knownErrors = new string[,] {
            { "unknown exception.", "An unknown error is causing After Effects to crash. Check third-party effects and plugins." } };

        #region errorsToIgnore
        /// <summary>
        /// Checked before any other table, whether or not the line carries an error: or warning:
        /// marker. A match returns -1 and, when the description is non-null, stores that
        /// description as a job warning instead of the raw line. The last two arguments are frames
        /// then video, so the first entry is ignored only on video renders.
        /// </summary>
        static readonly ErrorOrWarningToIgnore[] errorsToIgnore = new ErrorOrWarningToIgnore[]                   {
            new ErrorOrWarningToIgnore("(3 :: 6)", "Possible frame synchronization issue, check your render for missing frames.", false, true), // synchronization issue
            new ErrorOrWarningToIgnore("(39 :: 0)" ,  "Possible synchronization issue, check your render for missing frames.", true, true), // synchronization issue
            new ErrorOrWarningToIgnore("{PrepAndWrite() called on non-diskcacheable" , null , true, true)
        };
        #endregion

        #region warningsToIgnore

        /// <summary>
        /// A match here marks the line as a warning even without a warning: marker; the trigger is
        /// compared unchanged against the lowercased line.
        /// </summary>
        static readonly ErrorOrWarningToIgnore[] knownWarnings = new ErrorOrWarningToIgnore[] { new ErrorOrWarningToIgnore("missing footage:") };
        /// <summary>
        /// Consulted only for lines already marked as errors or warnings, and only when no
        /// knownErrors row matched; a hit returns -1 without recording anything.
        /// </summary>
        static readonly List<ErrorOrWarningToIgnore> warningsToIgnore = new List<ErrorOrWarningToIgnore>()
        {
            new ErrorOrWarningToIgnore("could not create the file '",null, true, true),
            new ErrorOrWarningToIgnore("rendering log will not be written",null, true, true),
            new ErrorOrWarningToIgnore(".txt'. access was denied."    ,null, true, true),
            new ErrorOrWarningToIgnore(".aecache"                     ,null, true,      true),
            new ErrorOrWarningToIgnore("color depth exceeds project color",null),
            new ErrorOrWarningToIgnore("(3  ::  6)", null, false, true) // synchronization issue
        };
        #endregion


        // ********************************************************************************
        // LINE PARSING
        // ********************************************************************************

        #region LinesParsing
        /// <summary>
        /// Returns 1 if the line contains an error or warning
        /// -1 if contains error to ignore
        /// 0 otherwise
        /// </summary>
        /// <param name="newLine"></param>
        /// <returns></returns>
        internal static int Process_AELineWarningsAndErrors(string newLine)
        {
            string lower = newLine.ToLower();
            // Both markers may appear anywhere in the lowercased line, so 'After Effects error:'
            // and 'ERROR:' both count.
            bool error = lower.Contains("error:");
            bool warning = lower.Contains("warning:");
            // warn and knownError are the final routing decisions: knownError sends the cleaned
            // line to linesWithErrors, warn sends it to linesWithWarnings. error and warning are
            // only the raw markers they are derived from.
            bool warn = false;
            bool knownError = false;

            // CHECK TO SEE IF IT'S A KNOWN ERROR TO IGNORE
            foreach (ErrorOrWarningToIgnore errorToIgnore in errorsToIgnore)
            {
                if (lower.Contains(errorToIgnore.triggerText.ToLower()) && errorToIgnore.appliesTo(currentJob))
                {
                    Log("Error Ignored: " + newLine);
                    if (errorToIgnore.description != null)
                    {

                        currentJob.linesWithWarnings.Add(errorToIgnore.description);
                    }

                    return -1;
                }
            }

            if (error || warning) Console.WriteLine(";;;");
            // KNOWN ERRORS
            for (int i = 0; i < knownErrors.GetLength(0); i++)
            {
                string knownErrorText = knownErrors[i, 0];
                if (lower.Contains(knownErrorText.ToLower()))
                {
                    Log("Known Error Found: " + newLine);
                    currentJob.linesWithErrors.Add(knownErrors[i, 1]);
                    error = true;
                    knownError = true;
                }
            }


            for (int i = 0; i < knownWarnings.Length; i++)
            {
                ErrorOrWarningToIgnore knownWarn = knownWarnings[i];
                if (lower.Contains(knownWarn.triggerText))
                {
                    Log("Known Warning Found: " + newLine);
                    warning = true;
                }
            }

            // doesn't have warnings or errors
            if (!error && !warning)
            {
                // Plain progress output ends here: nothing is recorded and 0 is returned.
                return 0;
            }
            if (!knownError)
            {
                // IGNORED WARNINGS
                foreach (ErrorOrWarningToIgnore s in warningsToIgnore)
                {
                    if (lower.Contains(s.triggerText.ToLower()) && s.appliesTo(currentJob))
                    {
                        Log("Ignoning Warning Line: " + newLine);
                        return -1;
                    }
                }
            }

            // MISSING EFFECTS

            if (newLine.Contains("This project contains references to missing effects."))
            {
                // A missing-effects line records only the effect name. Clearing warn and warning
                // keeps the line out of linesWithWarnings, but a line that also has error: still
                // becomes an error below, and the method still returns 1.
                process_MissingEffect(newLine);
                warn = false;
                warning = false;
            }


            else if (newLine.Contains("Missing Footage:"))
            {
                // Matched case-sensitively on the original line. The stripped text becomes the
                // job's missingFootage, and knownError is overwritten by stopOnMissingFootage.
                // With that setting on, 'After Effects warning: Missing Footage: a.png' goes to
                // linesWithErrors; with it off, to linesWithWarnings.
                currentJob.missingFootage = QuaviBex.TextTools.RemoveNonAlphanumericAndSymbols(newLine)
                    .Replace("PROGRESS:", "").Replace("After Effects warning:", "")
                    .Trim();
                warn = true;
                knownError = currentJob.bossInfoLocal.stopOnMissingFootage;
            }

            // MISSING FONTS
            else if (newLine.Contains("has missing fonts"))
            {
                currentJob.missingFonts = true;
                warn = true;
            }

            // Fallback for lines that no special case claimed: an error: marker makes an error;
            // otherwise a warning: or known-warning marker makes a warning.
            if (!warn && !knownError)
            {
                if (error)
                {
                    knownError = true;
                }
                else if (warning)
                {
                    warn = true;
                }
            
            }


            // Unlike the missing-footage text, the warning prefix is shortened to 'After Effects:'
            // rather than removed. This cleaned form is what the job lists hold, and the Contains
            // checks below keep each distinct line only once.
            string parsedLine =
                QuaviBex.TextTools
                        .RemoveNonAlphanumericAndSymbols(newLine)
                        .Replace("PROGRESS:", "")
                        .Replace("After Effects warning:", "After Effects:")
                        .Trim();

            Logger.Add(parsedLine, Logger.print_renderErrors);

            if (knownError)
            {
                if (!currentJob.linesWithErrors.Contains(parsedLine))
                    currentJob.linesWithErrors.Add(parsedLine);
                Log("Error Line: " + newLine);

            }
            else if (warn)
            {
                if (!currentJob.linesWithWarnings.Contains(parsedLine))
                    currentJob.linesWithWarnings.Add(parsedLine);
                Log("Warning Line: " + newLine);
            }


            return 1;
        }

        /// <summary>
        /// Returns true on the first flag from AdobeTools.AEReadErrorFlags found in the line,
        /// matched case-sensitively; returns false when nothing matches or the flag list is empty.
        /// </summary>
        internal static bool LineHasReadWriteErrorFlags(string line)
        {
            foreach (string errorFlag in AdobeTools.AEReadErrorFlags)

                if (line.Contains(errorFlag)) return true;

            return false;
        }

        /// <summary>
        /// Called only for the missing-effects line; it stores the extracted name in
        /// lines_MissingEffectWarnings with no duplicate check here.
        /// </summary>
        private static void process_MissingEffect(string newLine)
        {
            string effectName = "";
            // The effect name is the text after the last 0x01 character, or else after the last
            // '}'. If neither is present, j ends up 0 and an empty name is still added.
            int j = newLine.LastIndexOf((char)0x01) + 1;
            if (j < 1) j = newLine.LastIndexOf('}') + 1;
            if (j > 0)
            {
                effectName = newLine.Substring(j);

            }
            Log(effectName + " - NEWLINE: " + newLine);
            currentJob.lines_MissingEffectWarnings.Add(effectName);
        }
        #endregion

    }


    /// <summary>
    /// Trigger text plus per-mode switches; for errorsToIgnore entries, the optional description,
    /// when set, replaces the raw line in the job's warnings.
    /// </summary>
    public class ErrorOrWarningToIgnore
    {
        public string triggerText;
        public string description = null;

        public bool ignoreIfRenderingVideo;
        public bool ignoreIfRenderingFrames;



        public ErrorOrWarningToIgnore(string text, string description = null, bool onFrames = true, bool onVideo = true)
        {
            this.triggerText = text;
            this.ignoreIfRenderingVideo = onVideo;
            this.ignoreIfRenderingFrames = onFrames;
            this.description = description;
        }

        /// <summary>
        /// Picks the switch for the job's current mode: ignoreIfRenderingVideo when
        /// isRenderingVideos is true, otherwise ignoreIfRenderingFrames. For example, (3 :: 6)
        /// built with onFrames false and onVideo true applies only to video renders.
        /// </summary>
        internal bool appliesTo(RenderJob job)
        {
            return job.isRenderingVideos ? ignoreIfRenderingVideo : ignoreIfRenderingFrames;
        }
    }
}
