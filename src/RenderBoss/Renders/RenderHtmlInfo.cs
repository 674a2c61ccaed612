/*
 * Builds one render job's HTML report as a single concatenated string. GetHtmlForInfoWindow starts
 * with a dark-themed header titled with the job's name. It then appends sections for machine
 * statuses, errors and warnings, general info, per-comp details, assets needed, activity and the
 * console log, and finally closes the html tag. Only the first three sections are wrapped in
 * try/catch, so a failure in one of them is logged and that section is skipped; an exception from
 * the last four leaves the method. Text taken from the job goes through HtmlText for encoding
 * before insertion. The static GetHtml and GetLoadingHtml wrap caller-supplied markup in the same
 * header, without a title.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;

namespace RenderBoss.Renders
{
  class RenderHtmlInfo
  {
    /// <summary>
    /// Boss render entry being generated.
    /// </summary>
    private RenderJob job;


    /// <summary>
    /// Constructs a report for the given render entry.
    /// </summary>
    public RenderHtmlInfo(RenderJob render)
    {
      // The job is kept as given; GetHtmlForInfoWindow returns null when it is null.
      job = render;
    }

    internal static string GetLoadingHtml()
    {      
      // Produces a titleless dark page holding only a heading.
      return GetHtml("<h2>Loading...</h2>");
    }

    internal static string GetHtml(string body)
    {
      // The body is inserted unencoded, so callers pass ready-made markup rather than raw text.
      return GetHeader() + body + "</html>";
    }

    /// <summary>
    /// Returns a string with HTML markup of the current render entry.
    /// </summary>
    /// <returns>The HTML string.</returns>
    internal string GetHtmlForInfoWindow()
    {
      // Null checks
      if (job == null)
      {
        // With no job there is no report at all, rather than an empty page.
        return null;
      }

      // Generate HTML with nested try/catch blocks. A render may not have some values that this method
      // uses, and we must safely exit when it does, but other render entries might be successfully added.
      string htmlString = GetHeader(job.getPrettyName());

      // List machines and their status
      try
      {
        htmlString += getMachinesTable();
      }
      catch (NullReferenceException)
      {
        // A NullReferenceException from the machines table discards the whole report, whereas any
        // other exception only drops that section.
        return null;
      }
      catch (Exception e)
      {
        Logger.LogError(e, "Getting Machines Table", true);
      }

      // List errors and warnings
      try
      {
        // This section builds its own output, so a failure leaves the header and machines table
        // already gathered intact.
        htmlString += getErrorsAndWarningsTable();
      }
      catch (Exception e)
      {
        Logger.LogError(e, "Getting Errors and Warnings", true);
      }

      // General render info
      try
      {
        htmlString += getRenderGeneralInfo();
      }
      catch (Exception e)
      {
        Logger.LogError(e, "Getting Render Info", true);
      }

      // Individual RQI settings -- a quick check
      // of every comp, effect and file required for each one.
      htmlString += getRenderQueueInfo();

      // All assets needed in any render queue item
      htmlString += getAssetsNeededInfo();

      // Shows what has happened in machines for this render
      htmlString += getActivityInfo();

      //Console output
      htmlString += getConsoleText();

      // Last element to close HTML string
      htmlString += "</html>";

      // The string holds everything appended above, in the order the sections were added.
      return htmlString;
    }

    private string getConsoleText()
    {
      // The console section is left out when the log is null, empty or whitespace only.
      if (string.IsNullOrWhiteSpace(job?.aeConsoleLog))
      {
        return string.Empty;
      }

      // The log is encoded first and newlines are turned into <br> afterwards, so the inserted
      // tags are not escaped. For example, "a<b\nc" becomes "a&lt;b<br>c". Carriage returns are
      // left in place.
      return "<h4>After Effects Console</h4><p>"
        + HtmlText(job?.aeConsoleLog)?.Replace("\n", "<br>")
        + "</p>";
    }

    private static string HtmlText(string text)
    {
      // WebUtility.HtmlEncode escapes characters such as <, > and & so that job text cannot add
      // markup to the page.
      return WebUtility.HtmlEncode(text);
    }

    /// <summary>
    /// These are the default page and text colors that GetHeader falls back to.
    /// </summary>
    private static string backColor_darkMode = "#222222";
    private static string fontColor_darkMode = "#dddddd";
    private static string backColor_lightMode = "#eeeeee";
    private static string fontColor_lightMode = "#444444";

    /// <summary>
    /// Get header and styling for report webpage.
    /// </summary>
    /// <param name="title"></param>
    /// <returns></returns>
    private static string GetHeader(string title = null, string backgroundColor = null, string fontColor = null)
    {
      // Null, empty or whitespace color arguments fall back to the dark-mode values.
      if (string.IsNullOrWhiteSpace(backgroundColor)) { backgroundColor = backColor_darkMode; }
      if (string.IsNullOrWhiteSpace(fontColor)) { fontColor = fontColor_darkMode; }

      // The style block gives headings, paragraphs, links, lists and table cells one font stack.
      // Cells are centred at 16px with 15px side padding and 5px top and bottom padding, and even
      // rows are painted in the page background.
      string htmlString = "<html style=\"background-color:"+ backgroundColor + ";\"><style>h1, h2, h3, h4, h5, p, a, ul {" +
        "color:"+ fontColor + "; " +
        "font-family: 'Trebuchet MS', 'Lucida Sans Unicode', 'Lucida Grande', 'Lucida Sans', Arial, sans-serif;" +
        "}" +
        "a {color:eeeeee}" +
        "th, td {color:"+ fontColor + "; font-family: 'Trebuchet MS', 'Lucida Sans Unicode', 'Lucida Grande', " +
        "'Lucida Sans', Arial, sans-serif; font-size: 16px; text-align: center; padding: 15px; padding-top: 5px; padding-bottom: 5px; }" +
        "tr:nth-child(even) { background-color: "+ backgroundColor + " }</style>";
      // The title is added as an encoded h3 only when it is not null; an empty string still yields
      // an empty h3.
      if (title != null)
      {
        htmlString += "<h3>" + HtmlText(title) + "</h3>";
      }

      return htmlString;
    }

    private string ColorToHtmlHex(Color color)
    {
      // Each channel becomes two uppercase hex digits and alpha is dropped. For example, R=255,
      // G=10, B=200 gives "#FF0AC8".
      return "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
    }


    /// <summary>
    /// Builds a two-column table of machine name and status text, with the status cell tinted by
    /// that status's color.
    /// </summary>
    private string getMachinesTable()
    {
      if (job == null) { return string.Empty; }

      // The list comes from getAllMachinesUsingFile(true); a null or empty list yields no section,
      // so the heading never appears alone.
      List<RenderJobStatus> allStatuses = job.getAllMachinesUsingFile(true);

      // Sanity checks
      if (allStatuses == null)
      {
        return string.Empty;
      }
      if (allStatuses.Count == 0)
      {
        return string.Empty;
      }

      // Machines and their Status
      string htmlString = "<h4>Status in all machines:</h4>" +
          "<table>";

      foreach (RenderJobStatus js in allStatuses)
      {
        string moreStyle = "";
        // The color lookup sits in its own try, so when it throws (for example, for a status
        // without a color or a null entry) that row is still written, just without a background
        // style.
        try
        {
          Color clr = RenderJob.ColorPerStatus[js.status];

          string htmlColor = this.ColorToHtmlHex(clr);
          moreStyle = "style=\"background:" + htmlColor + "\"";
        }
        catch (Exception )
        {

        }

        htmlString += "<tr>" +
            "<td>" + HtmlText(js?.machineName) + "</td>" +
            "<td " + moreStyle + ">" + HtmlText(js?.getStatusForUI()) + "</td>" +
            "</tr>";
      }

      htmlString += "</table>";

      return htmlString;
    }


    /// <summary>
    /// Builds a one-cell table with a bold title over a bulleted list of encoded rows, or an empty
    /// string for a null or empty array. In the title, "&amp;s" becomes "s" when there is more than
    /// one row and is removed otherwise: "File&amp;s missing" reads "File missing" for one row and
    /// "Files missing" for three. The title itself is not encoded, so only literal titles belong
    /// here.
    /// </summary>
    private string getHtmlTable(string title, string styleString, string[] rows)
    {
      if (rows == null)
      { return string.Empty; }
      if (rows.Length == 0)
      { return string.Empty; }
      string htmlString = "";


      bool pluralize = (rows.Length > 1);
      htmlString += "<br><table>";
      htmlString += "<tr><td " + styleString + ">" + 
          "<strong>" + title.Replace("&s", (pluralize ? "s" : "")) + ":</strong>"
          + "<ul>";
      foreach (string s in rows)
      {
        htmlString += "<li>" + HtmlText(s) + "</li>";
      }
      htmlString += "</ul></td></tr></table>";

      return htmlString;
    }

    private string getErrorsAndWarningsTable()
    {
      // The whole section is skipped when there is no output analysis result. The job's error and
      // warning line lists are counted below without null checks.
      if (job?.outputAnalysis?.results == null)
      { return string.Empty; }
      string htmlString = "";



      OutputFileCountResult weirdFiles = job.outputAnalysis.results;
      
      // When all four counts add up to zero, nothing is written.
      if (job.linesWithErrors.Count + job.linesWithWarnings.Count
            + weirdFiles.framesWithWarnings.Count + weirdFiles.framesWithErrors.Count == 0)
      {
        // No errors and no warnings
        return string.Empty;
      }

      string errorStyle = "style=\"background:" + this.ColorToHtmlHex(RenderJob.COLOR_Error) + "; text-align:center;\"";


      // The missing and corrupt frame lists are built only when framesWithErrors is non-empty.
      // Null frames and blank paths are skipped, and a list that ends up empty produces no table.
      if (weirdFiles.framesWithErrors.Count > 0)
      {
        List<string> missingFrames = new List<string>();
        List<string> unfinishedFrames = new List<string>();
        foreach (AEFrame f in weirdFiles.framesMissing) 
        {
          string fPath = f?.filepath;
          if (!string.IsNullOrEmpty(fPath))
            missingFrames.Add(fPath);
        }
        foreach (AEFrame f in weirdFiles.framesUnfinished)
        {
          string fPath = f?.filepath;
          if (!string.IsNullOrEmpty(fPath))
            unfinishedFrames.Add(fPath);
        }
        htmlString += getHtmlTable("File&s missing", errorStyle, missingFrames.ToArray());
        htmlString += getHtmlTable("Corrupt frame&s", errorStyle, unfinishedFrames.ToArray());
      }


      if (job.linesWithErrors.Count > 0)
      {
        // The heading reads "Error" for one line and, for example, "Errors (3)" for three.
        htmlString += "<h4>Error" + (job.linesWithErrors.Count > 1 ? 
          $"s ({job.linesWithErrors.Count})" : "")
          +":</h4><table>";
        foreach (string s in job.linesWithErrors)
        {
          // Only the text after the last "error:" marker is shown. For example, "x error: y error:
          // disk full" displays " disk full". The match is case-sensitive; a line without the
          // marker stays whole, and a line that is exactly "error:" splits into nothing and is
          // also shown whole.
          string[] fragments = s.Split(new string[] { "error:" }, StringSplitOptions.RemoveEmptyEntries);
          string errorTextToDisplay = s;
          if (fragments.Length != 0)
          {
            errorTextToDisplay = fragments[fragments.Length - 1];
          }

          htmlString += "<tr>" +
              "<td " + errorStyle + ">" + HtmlText(errorTextToDisplay) + "</td>" +
              "</tr>";
        }
        htmlString += "</table>";
      }

      // Warning cells are left-aligned, unlike the centred error cells.
      string warningStyle = "style=\"background:" + this.ColorToHtmlHex(RenderJob.COLOR_Warning) + "; text-align:left;\"";
      // The wrong-date and abnormal-size lists follow the same filtering as the error frames,
      // gated on framesWithWarnings.
      if (weirdFiles.framesWithWarnings.Count > 0)
      {
        List<string> wrongDateFrames = new List<string>();
        foreach (AEFrame f in weirdFiles.framesWithWrongDate)
        {
          string fPath = f?.filepath;
          if (!string.IsNullOrEmpty(fPath))
            wrongDateFrames.Add(fPath);
        }
        List<string> abnormalFrames = new List<string>();
        foreach (AEFrame f in weirdFiles.framesOfAbnormalSize)
        {
          string fPath = f?.filepath;
          if (!string.IsNullOrEmpty(fPath))
            abnormalFrames.Add(fPath);
        }

        htmlString += getHtmlTable("File&s present, but not created by this render", warningStyle, wrongDateFrames.ToArray());
        htmlString += getHtmlTable("File&s of abnormal size", warningStyle, abnormalFrames.ToArray());
      }


      if (job.linesWithWarnings.Count > 0)
      {
        // Warning lines are listed as-is, with no marker trimming.
        htmlString += getHtmlTable("Warning&s", warningStyle, job.linesWithWarnings.ToArray());
      }

      return htmlString;
    }    
    
    /// <summary>
    /// These job-wide lists appear only when there are more than two render queue items: three
    /// items show them, two show nothing.
    /// </summary>
    private string getAssetsNeededInfo()
    {
      // All missing files section -- missing from individual RQI
      // sections below
      string htmlString = "";
      if (job?.bossInfoLocal?.renderQueueItems != null
        && job.bossInfoLocal.renderQueueItems.Count > 2)
      {
        if (job.bossInfoLocal?.effectsUsed != null  
          && job.bossInfoLocal?.effectsUsed?.Length != 0)
        {
          htmlString += "<h4>All Effects Needed:</h4>" +
              "<ul>";
          foreach (AEEffect ae in job.bossInfoLocal.effectsUsed)
          { htmlString += "<li>" + HtmlText(ae.name) + "</li>"; }
          htmlString += "</ul>";
        }

        // Files are marked missing by exact string match against getMissingFiles(false), before
        // any path conversion. A null missing list marks nothing.
        string[] filesNeeded = job.getAllFilesNeeded();
        if (filesNeeded.Length > 0)
        {
          string[] missingFilesArray = job?.getMissingFiles(false);
          List<string> missingFiles = missingFilesArray == null ? null
            : missingFilesArray.ToList();
          htmlString += "<h4>All Files Needed:</h4>" +
              "<ul>";
          foreach (string f in filesNeeded)
          {
            string missingFilesStyle = string.Empty;
            string notFoundSpan = string.Empty;
            if (missingFiles != null && missingFiles.Contains(f))
            {
              missingFilesStyle = "  <li style=\"color:Red;\">" +
                      "<span style=\"color:red\">";
              notFoundSpan = " (not found)</span>" +
                      "</li>";
            }
            // Each path is converted from a URI to a local path, capitalized and then encoded for
            // display.
            htmlString += "<li " + missingFilesStyle + ">" + HtmlText(QuaviBex.TextTools.Capitalize(QuaviBex.IO.UriToLocalPath(f, false), false)) +
              notFoundSpan;
          }
          htmlString += "</ul>";
        }
      }

      return htmlString;
    }

    /// <summary>
    /// The heading is written even when the job has no render queue items.
    /// </summary>
    private string getRenderQueueInfo()
    {
      string htmlString = string.Empty;


      htmlString += "<h4>Comps to Render (details):</h4>" +
        "<ul> ";
      if (job?.bossInfoLocal?.renderQueueItems != null)
      {
        foreach (AERenderQueueItem rqi in job.bossInfoLocal.renderQueueItems)
        {
          // Items flagged isMultimachineSeq are left out of the details.
          if (!rqi.isMultimachineSeq)
          {
            htmlString += "<li><h4>" + HtmlText(QuaviBex.IO.UriToLocalPath(rqi.name, false)) + "</h4>" +
                "<ul>";
            htmlString += string.Format("<li>Size: {0}x{1}", rqi.frameWidth, rqi.frameHeight);
            htmlString += string.Format("<li>Total Frames: {0}", rqi.durationFrames);
            // The frame range is appended only when startFrame is above zero: startFrame 10 and
            // endFrame 99 gives " (10 - 99)", while a range starting at 0 shows no range.
            if (rqi.startFrame > 0)
            {
              htmlString += string.Format(" ({0} - {1})", rqi.startFrame,
              rqi.endFrame);
            }
            // The assignment line appears only when the machine name is non-blank after trimming.
            if (!string.IsNullOrWhiteSpace(rqi?.finalRenderMachine?.Trim()))
            {
              htmlString += "<li>Final Video Assigned to: " + HtmlText(rqi.finalRenderMachine);
            }
            // When temp frames are not needed, the note names "effects" if the comp has video
            // layers and "video layers" otherwise.
            if (!rqi.NeedsTempFrames)
            {
              string redundantPhrase = "video layers";
              if (rqi.hasVideoLayers)
              {
                redundantPhrase = "effects";
              }
              htmlString += "<li>NOTE: No multi-thread/machine used because comp has no " + redundantPhrase + ".";
            }

            // A single output is shown inline; any other count, zero included, uses a sublist.
            // outputs itself must not be null.
            if (rqi.outputs.Length == 1)
            {

              htmlString += "<li>Output File: " + HtmlText(QuaviBex.TextTools.Capitalize(QuaviBex.IO.UriToLocalPath(rqi.outputs[0].filepath, false), false));
            }
            else
            {
              htmlString += "<li>Output Files:";
              htmlString += "<ul>";
              foreach (AERenderOutput output in rqi.outputs)
              {
                string outputPath = QuaviBex.IO.UriToLocalPath(output.filepath, false);
                htmlString += "<li>" + HtmlText(QuaviBex.TextTools.Capitalize(outputPath, false));
              }
              htmlString += "</ul>";
            }

            // Effects

            // By using the "effects" property, the app can report effects used in previously made render 
            // for a particular frame output (i.e. MOV, EXR); but rely matchingFramesRqi when not present.

            AEEffect[] effects = rqi.effects;
            // When the item's own effects are null or empty, the matching frames item's effects
            // are used if that item has any.
            if (effects == null)
            {
              if (rqi.matchingFramesRqi?.effects != null)
              {
                effects = rqi.matchingFramesRqi?.effects;
              }
            }
            else if (effects?.Length == 0)
            {
              if (rqi.matchingFramesRqi?.effects != null)
              {
                effects = rqi.matchingFramesRqi?.effects;
              }
            }

            if (effects != null && effects.Length != 0)
            {
              htmlString += "<li>Effects:<ul>";
              foreach (AEEffect ae in effects)
              {
                htmlString += "<li>" + HtmlText(ae.name);
              }
              htmlString += "</ul>";
            }

            // Assets and fonts

            string[] allFilesNeeded = rqi?.matchingFramesRqi?.filesNeeded;
            // If multimachinifying, what effects are needed for a temp frame may be different from those used 
            // in the final frame sequence (i.e. MOV): instead of relying on matchingFramesRqi, we'll use who's on this RQI:
            if (job.bossInfoLocal.multimachinifyOnRender)
            { allFilesNeeded = rqi?.filesNeeded; }
            // File lists come from the matching frames item unless multimachinifyOnRender is set,
            // in which case this item's own list is used. The missing-file list below follows the
            // same choice.
            if (allFilesNeeded != null && allFilesNeeded.Length != 0)
            {
              htmlString += "<li><strong>Files Needed:</strong><ul>";
              foreach (string s in allFilesNeeded)
              {
                string missingFilesStyle = string.Empty;
                string notFoundSpan = string.Empty;
                List<string> missingFiles = rqi.missingFiles;
                if (!job.bossInfoLocal.multimachinifyOnRender)
                {
                  missingFiles = rqi.matchingFramesRqi?.missingFiles;
                }
                if (missingFiles != null && missingFiles.Contains(s))
                {
                  missingFilesStyle = "  <li style=\"color:Red;\">" +
                          "<span style=\"color:red\">";
                  notFoundSpan = " (not found)" +
                          "</span></li>";
                }

                htmlString += "<li " + missingFilesStyle + ">" + HtmlText(QuaviBex.TextTools.Capitalize(QuaviBex.IO.UriToLocalPath(s, false), false)) +
                  notFoundSpan;
              }
              htmlString += "</ul>";
            }

            // Fonts likewise prefer the matching frames item and fall back to the item's own list.
            string[] fonts = rqi.matchingFramesRqi?.fonts == null ? rqi.fonts : rqi.matchingFramesRqi?.fonts;
            if (fonts != null && fonts.Length != 0)
            {
              htmlString += "<li><strong>Fonts:</strong><ul>";
              foreach (string f in fonts)
              { htmlString += "<li>" + HtmlText(f); }
              htmlString += "</ul>";
            }

            // This closes the per-item sublist opened with the item's name.
            htmlString += "</ul>"; // RQI sublist
          }
        }
      }

      return htmlString;
    }

    /// <summary>
    /// The aepFilepath read is null-guarded, but the lines after it dereference bossInfoLocal
    /// directly. A missing value therefore throws, which the caller's try/catch logs, dropping this
    /// section.
    /// </summary>
    private string getRenderGeneralInfo()
    {
      string htmlString = "<h4>General Information:</h4>";




      htmlString +=
        "<ul>" +
        "<li>AE File: " + HtmlText(QuaviBex.IO.UriToLocalPath(job?.bossInfoLocal?.aepFilepath, false));


      htmlString += "<li>Source:" +
          "<ul>";

      htmlString += "<li>Machine: " + HtmlText(job.bossInfoLocal.sourceMachine);
      // The OS check is case-insensitive against "win"; any other value is shown as MacOS.
      htmlString += "<li>Operating System: " + (job.bossInfoLocal.sourceOs.ToLower().Equals("win") ? "Windows" : "MacOS");

      int aeYear = AdobeTools.FindAeYearByVersion(job.bossInfoLocal.aeVersion);
      // Years before 2020 get a "CC " prefix: 2019 gives "After Effects CC 2019 (version)", while
      // 2022 gives "After Effects 2022 (version)".
      htmlString += string.Format("<li>Version Used: After Effects {0}{1} ({2})",
          (aeYear < 2020 ? "CC " : ""), //Design change
          aeYear, HtmlText(job.bossInfoLocal.aeVersion));
      htmlString += "</ul>";

      int numOfComps = 0;
      // Only items without a matchingVideoRqi are counted. If the loop throws, the count reached
      // so far is kept and the list below is written only when that count is above zero.
      try
      {
        foreach (AERenderQueueItem rqi in job.bossInfoLocal.renderQueueItems)
        {
          if (rqi.matchingVideoRqi == null)
          {
            numOfComps++;
          }
        }
      }
      catch (Exception)
      {

      }

      if (numOfComps > 0)
      {
        // This shows "Comp to Render" for one item and, for example, "Comps to Render (4)" for
        // four.
        htmlString += "<li>" + (numOfComps == 1 ? "Comp to Render" : string.Format("Comps to Render ({0})", numOfComps)) + ":" +
            "<ul>";
        foreach (AERenderQueueItem comp in job.bossInfoLocal.renderQueueItems)
        {
          if (comp.matchingVideoRqi == null)
          {
            htmlString += "<li>" + HtmlText(comp.name);
          }
        }
      }
      htmlString += "</ul>" +
          "<li>Render Settings:" +
          "<ul>";
      htmlString += "<li>Supports Multiple Threads / Machines: " +
          ((job.countTotalSkippableFrames() > 0) || job.bossInfoLocal.multimachinifyOnRender ? "Yes" : "No");
      if (!string.IsNullOrWhiteSpace(job.bossInfoLocal.targetMachine))
      {
        htmlString += "<li>Original Target Machine: " + HtmlText(job.bossInfoLocal.targetMachine);
      }
      htmlString += "<li>Stops on missing footage: " +
          ((job.bossInfoLocal.stopOnMissingFootage) ? "Yes" : "No");
      htmlString += "<li>Stops on missing effects: " +
          ((job.bossInfoLocal.stopOnMissingEffects) ? "Yes" : "No");
      htmlString += "<li>Stops on missing fonts: " +
          ((job.bossInfoLocal.stopOnMissingFonts) ? "Yes" : "No");
      // The total is cast to int before formatting.
      htmlString += string.Format("<li>Frames to render: {0}", (int)job.bossInfoLocal.totalFrames);
      htmlString += "</ul>" +
      "</ul>";

      return htmlString;
    }

    /// <summary>
    /// Neither job nor currentStatus is checked here, and the caller does not catch exceptions from
    /// this method.
    /// </summary>
    private string getActivityInfo()
    {
      string htmlString = "";

      htmlString += "<h4>Activity in this machine:</h4>";
      htmlString += "<ul>";

      foreach (string s in job.currentStatus.activity)
      { htmlString += "<li>" + HtmlText(s); }

      htmlString += "</ul>";

      return htmlString;
    }
  }
}
