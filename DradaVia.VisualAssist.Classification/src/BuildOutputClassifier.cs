/*
 * Colours one match per build output line for the editor. Each GetClassificationSpans call passes
 * the line text to VaManagedService.ColourBuildOutputLine. When that call reports a
 * custom-coloured match, one span is built over the returned columns. GetCurrentClassification
 * picks the span's type from a user-set background or from the editor's Plain Text background,
 * which is re-read at most every 5 seconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using DradaVia.VisualAssist.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Classification;

namespace DradaVia.VisualAssist.Classification
{
  internal sealed class BuildOutputClassifier : IClassifier
  {
    /// <summary>
    /// Raw Plain Text background from the last complete storage read, kept as read and not replaced
    /// by a failed read.
    /// </summary>
    private uint? cachedPlainTextBackground;
    /// <summary>
    /// Environment.TickCount of the last read attempt; 0 means none yet and forces a read.
    /// </summary>
    private int lastBackgroundCheck;
    private IClassificationType normalClassification;
    private IClassificationType alternativeClassification;
    private IClassificationType customClassification;
    /// <summary>
    /// Set only in the constructor; while true, every call returns an empty list.
    /// </summary>
    private bool disabled;

    internal BuildOutputClassifier(IClassificationTypeRegistryService registry)
    {
      this.normalClassification = registry.GetClassificationType("vax_type_build_output");
      this.alternativeClassification = registry.GetClassificationType("vax_type_build_output_alt");
      this.customClassification = registry.GetClassificationType("vax_type_build_output_custom");
      // If a LogCustom1 type is registered and the service reports IdeVersion 10, the classifier
      // is off for its lifetime; a null service leaves it on.
      if (registry.GetClassificationType("LogCustom1") != null)
      {
        VaManagedService vaService = VaManagedService.Get();
        if (vaService != null && vaService.Settings.IdeVersion == 10)
        {
          this.disabled = true;
        }
      }
    }

    public IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan lineSpan)
    {
      // Must run on the UI thread, because the settings and the global font and colour service are
      // read from here.
      ThreadHelper.ThrowIfNotOnUIThread("GetClassificationSpans");
      IList<ClassificationSpan> classifiedSpans = new List<ClassificationSpan>();
      if (!this.disabled)
      {
        VaManagedService vaService = VaManagedService.Get();
        if (vaService != null)
        {
          VaSettings settings = vaService.Settings;
          if (settings.VaEnabled && settings.ColorBuildOutput)
          {
            // ColourBuildOutputLine fills these: both columns are offsets from the line start,
            // used below as the span's start and end.
            int firstMatchedColumn = 0;
            int matchLengthPlusOne = 0;
            bool customColor = false;
            if (vaService.ColourBuildOutputLine(lineSpan.GetText(), ref firstMatchedColumn, ref matchLengthPlusOne, ref customColor))
            {
              IClassificationType classification = null;
              // Only matches flagged custom-coloured get a span; an unflagged match or no match
              // returns an empty list.
              if (customColor)
              {
                if (classification == null)
                {
                  classification = GetCurrentClassification();
                }
                // Columns 4 and 10 give a span over line characters 4 through 9.
                classifiedSpans.Add(new ClassificationSpan(new SnapshotSpan(lineSpan.Start + firstMatchedColumn, lineSpan.Start + matchLengthPlusOne), classification));
              }
            }
          }
        }
      }
      return classifiedSpans;
    }

    [SuppressMessage("Microsoft.Design", "CA1031: Do not catch general exception types")]
    private IClassificationType GetCurrentClassification()
    {
      ThreadHelper.ThrowIfNotOnUIThread("GetCurrentClassification");
      // A build output background other than -1 wins outright, skipping the storage read and
      // leaving the cache and timer untouched.
      if (VaManagedService.Get().Settings.ColorBuildOutputBg != -1) // custom background
      {
        return this.customClassification;
      }

      uint? chPlainTextBackground = null;
      // Unchecked subtraction keeps the age right when TickCount wraps. Example: last check at
      // 1000 and now at 4000 gives 3000, which is within 5000, so the cached value is used.
      if (lastBackgroundCheck != 0 &&
          unchecked(Environment.TickCount - lastBackgroundCheck) <= 5000)
      {
        chPlainTextBackground = cachedPlainTextBackground;
      }
      else
      {
        try
        {
          // According to https://msdn.microsoft.com/en-us/library/ff476610.aspx the color returned by GetItem() is in BGR order.
          // VS 2015 returns the color without setting bit 26. Prior versions set it, so we have to clear it.
          IVsFontAndColorStorage storage = (IVsFontAndColorStorage)Package.GetGlobalService(typeof(SVsFontAndColorStorage));
          Guid categoryGuid = new Guid("9973EFDF-317D-431c-8BC1-5E88CBFD4F7F"); // FontAndColors_TextEditor
          storage.OpenCategory(ref categoryGuid, (uint)__FCSTORAGEFLAGS.FCSF_READONLY | (uint)__FCSTORAGEFLAGS.FCSF_LOADDEFAULTS | (uint)__FCSTORAGEFLAGS.FCSF_NOAUTOCOLORS);
          ColorableItemInfo[] items = new ColorableItemInfo[1];
          storage.GetItem("Plain Text", items);
          chPlainTextBackground = items[0].crBackground;

          storage.CloseCategory();

          cachedPlainTextBackground = chPlainTextBackground;
        }
        catch (Exception)
        {
          // Ignore errors and assume normal classification
        }

        // Updated after each read, even a failed one, so a failing read is retried only every 5
        // seconds, and a null result meanwhile gives the normal type; a cached read leaves it.
        lastBackgroundCheck = Environment.TickCount;
      }

      if (chPlainTextBackground != null &&
        IsDarkBackground(chPlainTextBackground.Value))
      {
        return this.alternativeClassification;
      }

      return this.normalClassification;
    }

    /// <summary>
    /// Masks the value to its low 24 bits, which drops bit 26 and any other high bits. The colour
    /// is dark when every channel is below 64.
    /// </summary>
    private static bool IsDarkBackground(uint bkgndColor)
    {
      // FromArgb reads the value as 0x00RRGGBB, so BGR input swaps red and blue; all channels
      // share one limit, so the result holds. Example: 0x1E1E1E gives 30 per channel and is dark.
      Color colorBkgnd = Color.FromArgb((int)bkgndColor & 0xFFFFFF);
      return (colorBkgnd.R < 64 && colorBkgnd.G < 64 && colorBkgnd.B < 64);
    }

    #region IClassifier

    public event EventHandler<ClassificationChangedEventArgs> ClassificationChanged;

    #endregion
  }
}
