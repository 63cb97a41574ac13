/*
 * Turns symbol colors from the service returned by VaManagedService.Get() into Visual Studio
 * classification spans for editor text and for tooltip, parameter-info and find-results buffers.
 * VaClassifierBase.ClassifyText splits a line into runs of identifier characters and runs of other
 * characters, and ClassifyToken asks the service for each identifier run's packed color attribute.
 * VAMEF_ColorAttribute unpacks that attribute into a color id plus bold and italic flags, and
 * ResolveClassificationType maps it to a registered classification type name based on context and
 * IDE theme. VaTextClassifier turns the results into ClassificationSpans, adding separate bold and
 * italic spans as needed, and refreshes its cached theme at most every five seconds.
 * VaClassifierProvider chooses a concrete classifier from the buffer's content type and keeps one
 * instance per buffer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;

using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Language.Intellisense;

using DradaVia.VisualAssist.Interop;

namespace DradaVia.VisualAssist.Classification {
    /// <summary>
    /// MEF picks up each of these exported format definitions, which make its classification type
    /// render bold. UserVisible(false) keeps them out of the Fonts and Colors list, and Order(After
    /// = Priority.Default) ranks them after default-priority formats.
    /// </summary>
    [Export(typeof(EditorFormatDefinition)), ClassificationType(ClassificationTypeNames = "vax_dummy1"), Name("vax_format_dummy1"), UserVisible(false), Order(After = Priority.Default)]
    internal sealed class VaDummyBoldFormat1 : ClassificationFormatDefinition {
        internal VaDummyBoldFormat1() {
            this.IsBold = true;
        }
    }

    [Export(typeof(EditorFormatDefinition)), ClassificationType(ClassificationTypeNames = "vax_dummy2"), Name("vax_format_dummy2"), UserVisible(false), Order(After = Priority.Default)]
    internal sealed class VaDummyBoldFormat2 : ClassificationFormatDefinition {
        internal VaDummyBoldFormat2() {
            this.IsBold = true;
        }
    }

    [Export(typeof(EditorFormatDefinition)), ClassificationType(ClassificationTypeNames = "vax_dummy3"), Name("vax_format_dummy3"), UserVisible(false), Order(After = Priority.Default)]
    internal sealed class VaDummyBoldFormat3 : ClassificationFormatDefinition {
        internal VaDummyBoldFormat3() {
            this.IsBold = true;
        }
    }

    [Export(typeof(EditorFormatDefinition)), ClassificationType(ClassificationTypeNames = "vax_dummy4"), Name("vax_format_dummy4"), UserVisible(false), Order(After = Priority.Default)]
    internal sealed class VaDummyBoldFormat4 : ClassificationFormatDefinition {
        internal VaDummyBoldFormat4() {
            this.IsBold = true;
        }
    }

    [Export(typeof(EditorFormatDefinition)), ClassificationType(ClassificationTypeNames = "vax_dummy5"), Name("vax_format_dummy5"), UserVisible(false), Order(After = Priority.Default)]
    internal sealed class VaDummyBoldFormat5 : ClassificationFormatDefinition {
        internal VaDummyBoldFormat5() {
            this.IsBold = true;
        }
    }

    [Export(typeof(EditorFormatDefinition)), ClassificationType(ClassificationTypeNames = "vax_dummy6"), Name("vax_format_dummy6"), UserVisible(false), Order(After = Priority.Default)]
    internal sealed class VaDummyBoldFormat6 : ClassificationFormatDefinition {
        internal VaDummyBoldFormat6() {
            this.IsBold = true;
        }
    }

    [Export(typeof(EditorFormatDefinition)), ClassificationType(ClassificationTypeNames = "vax_dummy7"), Name("vax_format_dummy7"), UserVisible(false), Order(After = Priority.Default)]
    internal sealed class VaDummyBoldFormat7 : ClassificationFormatDefinition {
        internal VaDummyBoldFormat7() {
            this.IsBold = true;
        }
    }

    [Export(typeof(EditorFormatDefinition)), ClassificationType(ClassificationTypeNames = "vax_dummy8"), Name("vax_format_dummy8"), UserVisible(false), Order(After = Priority.Default)]
    internal sealed class VaDummyBoldFormat8 : ClassificationFormatDefinition {
        internal VaDummyBoldFormat8() {
            this.IsBold = true;
        }
    }

    [Export(typeof(EditorFormatDefinition)), ClassificationType(ClassificationTypeNames = "vax_dummy9"), Name("vax_format_dummy9"), UserVisible(false), Order(After = Priority.Default)]
    internal sealed class VaDummyBoldFormat9 : ClassificationFormatDefinition {
        internal VaDummyBoldFormat9() {
            this.IsBold = true;
        }
    }

    [Export(typeof(EditorFormatDefinition)), ClassificationType(ClassificationTypeNames = "vax_dummy10"), Name("vax_format_dummy10"), UserVisible(false), Order(After = Priority.Default)]
    internal sealed class VaDummyBoldFormat10 : ClassificationFormatDefinition {
        internal VaDummyBoldFormat10() {
            this.IsBold = true;
        }
    }

    [Export(typeof(EditorFormatDefinition)), ClassificationType(ClassificationTypeNames = "vax_dummy11"), Name("vax_format_dummy11"), UserVisible(false), Order(After = Priority.Default)]
    internal sealed class VaDummyBoldFormat11 : ClassificationFormatDefinition {
        internal VaDummyBoldFormat11() {
            this.IsBold = true;
        }
    }

    [Export(typeof(EditorFormatDefinition)), ClassificationType(ClassificationTypeNames = "vax_dummy12"), Name("vax_format_dummy12"), UserVisible(false), Order(After = Priority.Default)]
    internal sealed class VaDummyBoldFormat12 : ClassificationFormatDefinition {
        internal VaDummyBoldFormat12() {
            this.IsBold = true;
        }
    }

    [Export(typeof(EditorFormatDefinition)), ClassificationType(ClassificationTypeNames = "vax_dummy13"), Name("vax_format_dummy13"), UserVisible(false), Order(After = Priority.Default)]
    internal sealed class VaDummyBoldFormat13 : ClassificationFormatDefinition {
        internal VaDummyBoldFormat13() {
            this.IsBold = true;
        }
    }

    [Export(typeof(EditorFormatDefinition)), ClassificationType(ClassificationTypeNames = "vax_dummy14"), Name("vax_format_dummy14"), UserVisible(false), Order(After = Priority.Default)]
    internal sealed class VaDummyBoldFormat14 : ClassificationFormatDefinition {
        internal VaDummyBoldFormat14() {
            this.IsBold = true;
        }
    }

    [Export(typeof(EditorFormatDefinition)), ClassificationType(ClassificationTypeNames = "vax_dummy15"), Name("vax_format_dummy15"), UserVisible(false), Order(After = Priority.Default)]
    internal sealed class VaDummyBoldFormat15 : ClassificationFormatDefinition {
        internal VaDummyBoldFormat15() {
            this.IsBold = true;
        }
    }

    [Export(typeof(EditorFormatDefinition)), ClassificationType(ClassificationTypeNames = "vax_dummy16"), Name("vax_format_dummy16"), UserVisible(false), Order(After = Priority.Default)]
    internal sealed class VaDummyBoldFormat16 : ClassificationFormatDefinition {
        internal VaDummyBoldFormat16() {
            this.IsBold = true;
        }
    }

    [Export(typeof(EditorFormatDefinition)), ClassificationType(ClassificationTypeNames = "vax_dummy17"), Name("vax_format_dummy17"), UserVisible(false), Order(After = Priority.Default)]
    internal sealed class VaDummyBoldFormat17 : ClassificationFormatDefinition {
        internal VaDummyBoldFormat17() {
            this.IsBold = true;
        }
    }

    /// <summary>
    /// Wraps the packed int that the service returns for a symbol position. The low five bits hold
    /// the color id, and the two higher flag bits mark italic and bold.
    /// </summary>
    public struct VAMEF_ColorAttribute {
        private enum ColorFlags : int {
            ItalicFlag = 0x00010000,
            BoldFlag   = 0x00020000
        }
        /// <summary>
        /// Packed attribute; 0 means color id 0 with neither flag set.
        /// </summary>
        private int m_attr;

        /// <summary>
        /// Positions at or past the end of the line never reach the service and get attribute 0.
        /// For example, lineText "ab" with index 2 gives 0.
        /// </summary>
        internal VAMEF_ColorAttribute(IVsTextBuffer textBuffer, string lineText, int index, int regionID, int lineID) {
            if(lineText.Length <= index)
                m_attr = 0;
            else m_attr = VaManagedService.Get().GetSymbolColor(textBuffer, lineText, index, regionID, lineID);
        }

        internal VAMEF_ColorAttribute(int attr) {
            m_attr = attr;
        }

        /// <summary>
        /// Returns null for color ids outside the switch and for plain editor categories in Editor
        /// context. Example: C_Keyword in QuickInfo with vs11Dark keeps is_editor true at first,
        /// then the dark-theme rule clears it, so the name becomes "keyword_tt_11d". With vs11Light
        /// the keyword stays "keyword". C_Var in QuickInfo under vs10 gives "vax_type_var_tt".
        /// </summary>
        internal IClassificationType ResolveClassificationType(IClassificationTypeRegistryService registry, ClassificationContext for_context, VsVerTheme vs_theme) {
            string name = "";
            bool is_editor = true;

            // Ids for standard editor categories keep is_editor true. Symbol-kind ids use the
            // extension's own "vax_type_" names.
            switch(ColorID) {
                case VAColors.C_Keyword: name = "keyword"; break;
                case VAColors.C_Number: name = "number"; break;
                case VAColors.C_Operator: name = "operator"; break;
                case VAColors.C_String: name = "string"; break;
                case VAColors.C_Text: name = "text"; break;
                case VAColors.C_Comment: name = "comment"; break;
                case VAColors.C_Var: is_editor = false; name = "vax_type_var"; break;
                case VAColors.C_Type: is_editor = false; name = "vax_type_class"; break;
                case VAColors.C_Function: is_editor = false; name = "vax_type_method"; break;
                case VAColors.C_Macro: is_editor = false; name = "vax_type_macro"; break;
                case VAColors.C_EnumMember: is_editor = false; name = "vax_type_enum_member"; break;
                case VAColors.C_Namespace: is_editor = false; name = "vax_type_namespace"; break;
                default: return null;
            }

            // For contexts not listed in the inner switch, an editor category keeps its plain name
            // and is not suppressed.
            if(is_editor) { // apply RichText only to quickinfo Classifications, not to 'this' (editor / adornment)
                switch(for_context) {
                    case ClassificationContext.Editor: return null;
                    case ClassificationContext.ParamInfo: case ClassificationContext.QuickInfo: case ClassificationContext.FindResults:
                        if(vs_theme == VsVerTheme.vs11Dark)
                            is_editor = false;
                        break;
                }
            }

            if(name.Length < 1)
                return null;

            // The tooltip suffix only applies to names that are not plain editor categories. Those
            // are symbol kinds, or any name in a dark-themed tooltip context.
            if(for_context == ClassificationContext.ParamInfo || for_context == ClassificationContext.QuickInfo || for_context == ClassificationContext.FindResults) {
                if(!is_editor) {
                    switch(vs_theme) {
                        case VsVerTheme.vs11Light: case VsVerTheme.vs11Blue: name += "_tt_11l"; break;
                        case VsVerTheme.vs11Dark: name += "_tt_11d"; break;
                        default: name += "_tt"; break;
                    }
                }
            }

            // The registry lookup happens on every call. A name with no registered type gives
            // whatever GetClassificationType returns for it.
            return registry.GetClassificationType(name);
        }

        /// <summary>
        /// Masks off everything but the low five bits. Example: attribute 0x00020003 gives color id
        /// 3 with Bold true.
        /// </summary>
        public VAColors ColorID {
            get { return (VAColors)(0x1F & m_attr); }
        }

        public bool Bold {
            get { return (m_attr & (int)ColorFlags.BoldFlag) != 0; }
        }

        public bool Italic {
            get { return (m_attr & (int)ColorFlags.ItalicFlag) != 0; }
        }
    }

    /// <summary>
    /// Shared tokenizing logic, generic over the span type CSPAN that callers collect. Subclasses
    /// supply the final span construction through the finalize_classify_token callback.
    /// </summary>
    public abstract class VaClassifierBase<CSPAN> {
        /// <summary>
        /// Called before classifying tooltip-like contexts; the base version does nothing.
        /// </summary>
        protected virtual void UpdateTheme() {}
        
        /// <summary>
        /// Identifier characters are ASCII letters, digits and underscore only. Non-ASCII letters
        /// count as separators and split tokens.
        /// </summary>
        protected static bool IsCSym(char c) {
            if(
                ( c >= 'A' && c <= 'Z' ) || 
                ( c >= 'a' && c <= 'z' ) || 
                ( c >= '0' && c <= '9' ) || 
                ( c == '_' )
            )
                return true;
            return false;
        }

        /// <summary>
        /// Walks [startIdx, stopIdx) in alternating runs. Example: "a+=bc" gives identifier [0,1),
        /// separator run [1,3) and identifier [3,5). Only identifier runs query the service.
        /// Separator runs reach the callback with a null color, and only when include_unclassified
        /// is set. If startIdx is not below stopIdx after clamping, the callback is never called.
        /// </summary>
        protected void ClassifyText(IList<CSPAN> vaClassifications, string lineText, int startIdx, int stopIdx,
            ClassificationContext context, Action<IList<CSPAN>,VAMEF_ColorAttribute?,Span,ClassificationContext> finalize_classify_token,
            bool include_unclassified = false/* usually for drawing output purpose, we don't want to leave any char unclassified */, int max_length = 0) {

            // Theme is refreshed only for the tooltip-like contexts, the ones where
            // ResolveClassificationType picks theme-specific names.
            if(context == ClassificationContext.ParamInfo || context == ClassificationContext.QuickInfo || context == ClassificationContext.FindResults)
                UpdateTheme();

            // Clamping keeps indexing inside the string even when a caller passes bounds outside
            // the line.
            if(startIdx < 0)
                startIdx = 0;
            if(stopIdx > lineText.Length)
                stopIdx = lineText.Length;

            int i = startIdx;
            while(i < stopIdx) {
                if(IsCSym(lineText[i])) {
                    int i2 = i + 1;
                    while(i2 < stopIdx) {
                        if(IsCSym(lineText[i2]))
                            ++i2;
                        else break;
                    }
                    // [i (inc), i2 (excl)) shall have the same 'color'
                    ClassifyToken(vaClassifications, lineText, Span.FromBounds(i,i2), context, finalize_classify_token, max_length);
                    // Jumping to i2 keeps runs from overlapping. Each character belongs to exactly
                    // one run.
                    i = i2;
                } else {
                    int i2 = i + 1;
                    while(i2 < stopIdx) {
                        if(!IsCSym(lineText[i2]))
                            ++i2;
                        else break;
                    }
                    // [i (inc), i2 (excl)) shall have the same unclassified color
                    if(include_unclassified)
                        finalize_classify_token(vaClassifications, null, Span.FromBounds(i,i2), context);
                    i = i2;
                }
            }
        }

        /// <summary>
        /// Outside Editor context, tokens starting past the limit are skipped. The limit is
        /// max_length, or 1048 when max_length is zero or negative. Example: with max_length 0, a
        /// QuickInfo token at index 1048 is classified and one at 1049 is dropped. Editor tokens
        /// are never limited.
        /// </summary>
        protected void ClassifyToken(IList<CSPAN> vaClassifications, string lineText, Span tokenSpan, ClassificationContext context, Action<IList<CSPAN>,VAMEF_ColorAttribute?,Span,ClassificationContext> finalize_classify_token, int max_length) {
            int idx = tokenSpan.Start;
            if(idx > (max_length > 0 ? max_length : 1048) && ClassificationContext.Editor != context)
                return;
            // No text buffer and region 0 are passed to the service, with the context value as the
            // line id.
            var col = new VAMEF_ColorAttribute(null, lineText, idx, 0, (int)context);
            finalize_classify_token(vaClassifications, col, tokenSpan, context);
        }
    }

    /// <summary>
    /// IClassifier base for the concrete classifiers. It resolves shared classification types once,
    /// tracks the current IDE theme, and converts tokens into ClassificationSpans on snapshot
    /// lines.
    /// </summary>
    abstract class VaTextClassifier : VaClassifierBase<ClassificationSpan>, IClassifier {
        /// <summary>
        /// Subclasses produce the spans for one line, typically through ClassifySnapshotSpan.
        /// </summary>
        public abstract IList<ClassificationSpan> GetClassificationSpans(SnapshotSpan lineSpan);

        /// <summary>
        /// m_vs_ticks starts at 0 so the UpdateTheme call at the end of construction always reads
        /// the theme.
        /// </summary>
        internal VaTextClassifier(IClassificationTypeRegistryService classificationRegistry) {
            m_vs_ticks = 0;
            classificationTypeRegistry = classificationRegistry;
            boldType = classificationRegistry.GetClassificationType("vax_type_bold");

            // This is the type added for tokens whose attribute has the italic flag.
            m_classtypeVax11Italic = classificationRegistry.GetClassificationType("vax_type_italic");
            m_classtypeVax11Italic_mono_rg = classificationRegistry.GetClassificationType("vax_type_italic_cascadia_mono");
            m_classtypeVax11Italic_mono_el = classificationRegistry.GetClassificationType("vax_type_italic_cascadia_mono_extralight");
            m_classtypeVax11Italic_mono_lt = classificationRegistry.GetClassificationType("vax_type_italic_cascadia_mono_light");
            m_classtypeVax11Italic_mono_sb = classificationRegistry.GetClassificationType("vax_type_italic_cascadia_mono_semibold");
            m_classtypeVax11Italic_mono_sl = classificationRegistry.GetClassificationType("vax_type_italic_cascadia_mono_semilight");
            m_classtypeVax11Italic_code_rg = classificationRegistry.GetClassificationType("vax_type_italic_cascadia_code");
            m_classtypeVax11Italic_code_el = classificationRegistry.GetClassificationType("vax_type_italic_cascadia_code_extralight");
            m_classtypeVax11Italic_code_lt = classificationRegistry.GetClassificationType("vax_type_italic_cascadia_code_light");
            m_classtypeVax11Italic_code_sb = classificationRegistry.GetClassificationType("vax_type_italic_cascadia_code_semibold");
            m_classtypeVax11Italic_code_sl = classificationRegistry.GetClassificationType("vax_type_italic_cascadia_code_semilight");
            m_classtypeVax11Italic_mono_pl_rg = classificationRegistry.GetClassificationType("vax_type_italic_cascadia_mono_pl");
            m_classtypeVax11Italic_mono_pl_el = classificationRegistry.GetClassificationType("vax_type_italic_cascadia_mono_pl_extralight");
            m_classtypeVax11Italic_mono_pl_lt = classificationRegistry.GetClassificationType("vax_type_italic_cascadia_mono_pl_light");
            m_classtypeVax11Italic_mono_pl_sb = classificationRegistry.GetClassificationType("vax_type_italic_cascadia_mono_pl_semibold");
            m_classtypeVax11Italic_mono_pl_sl = classificationRegistry.GetClassificationType("vax_type_italic_cascadia_mono_pl_semilight");
            m_classtypeVax11Italic_code_pl_rg = classificationRegistry.GetClassificationType("vax_type_italic_cascadia_code_pl");
            m_classtypeVax11Italic_code_pl_el = classificationRegistry.GetClassificationType("vax_type_italic_cascadia_code_pl_extralight");
            m_classtypeVax11Italic_code_pl_lt = classificationRegistry.GetClassificationType("vax_type_italic_cascadia_code_pl_light");
            m_classtypeVax11Italic_code_pl_sb = classificationRegistry.GetClassificationType("vax_type_italic_cascadia_code_pl_semibold");
            m_classtypeVax11Italic_code_pl_sl = classificationRegistry.GetClassificationType("vax_type_italic_cascadia_code_pl_semilight");

            // Exposed to subclasses; nothing in this class adds spans of this type.
            transparentType = classificationRegistry.GetClassificationType("vax_type_transparent");

            UpdateTheme();
        }

        /// <summary>
        /// Throttles theme reads to one per 5000 ms of tick count. Math.Abs makes the gap count the
        /// same whichever way it differs. IDE version 11 or later reads the "IdeTheme" state: 3
        /// maps to dark, 2 to blue, and anything else to light. Earlier versions always use vs10.
        /// </summary>
        protected override void UpdateTheme() {
            if(m_vs_ticks != 0 && Math.Abs(Environment.TickCount - m_vs_ticks) < 5000)
                return;
            m_vs_ticks = Environment.TickCount;

            int ide_ver = VaManagedService.Get().Settings.IdeVersion;
            if(11 <= ide_ver) {
                int theme = (int)VaManagedService.Get().GetDwordState("IdeTheme");
                if(3 == theme)
                    currentTheme = VsVerTheme.vs11Dark;
                else if(2 == theme)
                    currentTheme = VsVerTheme.vs11Blue;
                else currentTheme = VsVerTheme.vs11Light;
            } else currentTheme = VsVerTheme.vs10;
        }

        /// <summary>
        /// Subscribe and unsubscribe go through a compare-and-swap loop instead of a lock. If
        /// another thread replaced the delegate between the read and the exchange, the loop retries
        /// with the newer value, so no handler is lost.
        /// </summary>
        public event EventHandler<ClassificationChangedEventArgs> ClassificationChanged {
            add {
                var temp = m_classificationChangedHandler;
                EventHandler<ClassificationChangedEventArgs> newTemp;
                do {
                    newTemp = temp;
                    temp = System.Threading.Interlocked.CompareExchange(ref m_classificationChangedHandler, newTemp + value, newTemp);
                } while (temp != newTemp);
            }
            remove {
                var temp = m_classificationChangedHandler;
                EventHandler<ClassificationChangedEventArgs> newTemp;
                do {
                    newTemp = temp;
                    temp = System.Threading.Interlocked.CompareExchange(ref m_classificationChangedHandler, newTemp - value, newTemp);
                } while (temp != newTemp);
            }
        }

        /// <summary>
        /// Positions from ClassifyText are relative to the line text and get shifted by
        /// lineSpan.Start. Example: a line starting at 100 with token [3,5) becomes snapshot span
        /// [103,105). One token can receive up to three spans: bold, italic and the resolved color
        /// type.
        /// </summary>
        protected void ClassifySnapshotSpan(IList<ClassificationSpan> vaClassifications, SnapshotSpan lineSpan, int startIdx, int stopIdx, ClassificationContext context, int max_length = 0) {
            var line = lineSpan.GetText();

            ClassifyText(
                vaClassifications, 
                line, 
                startIdx, 
                stopIdx,
                context,
                (IList<ClassificationSpan> classifications, VAMEF_ColorAttribute? color, Span token_span, ClassificationContext token_context) => {
                    // construct rich text classification
                    var token_on_view_span = new Span( lineSpan.Start.Position + token_span.Start, token_span.Length);
                    // Intersecting with the line span drops any part of a token that would fall
                    // outside the requested span.
                    var final_span = lineSpan.Intersection(token_on_view_span);
                    if(final_span == null)
                        return;
                    // Bold and italic go in as their own spans, so the editor layers them over the
                    // color type instead of needing a combined type per style.
                    if(color != null && color.Value.Bold)
                        classifications.Add(new ClassificationSpan(final_span.Value, boldType));
                    if(color != null && color.Value.Italic)
                        classifications.Add(new ClassificationSpan( final_span.Value, m_classtypeVax11Italic));
                    // The null-conditional lets a null color through without a lookup. Null colors
                    // only arrive when include_unclassified is true, which this method never
                    // passes.
                    var resolved_type = color?.ResolveClassificationType(classificationTypeRegistry, token_context, currentTheme);
                    if( resolved_type != null)
                        classifications.Add(new ClassificationSpan(final_span.Value, resolved_type));
                }, 
                include_unclassified: false, 
                max_length);
        }

        /// <summary>
        /// Reports the whole snapshot as changed, so listeners reclassify everything, not just a
        /// range.
        /// </summary>
        protected void RaiseClassificationChanged(ITextSnapshot snapshot) {
            var span = new SnapshotSpan(snapshot, 0, snapshot.Length);
            // The handler is copied to a local first, so a concurrent unsubscribe after the null
            // check cannot leave a null delegate to invoke.
            var handler = m_classificationChangedHandler;
            if(handler != null)
                handler(this, new ClassificationChangedEventArgs(span));
        }

        /// <summary>
        /// Backing delegate for ClassificationChanged. It is replaced as a whole by the
        /// compare-and-swap accessors and never changed in place.
        /// </summary>
        private EventHandler<ClassificationChangedEventArgs> m_classificationChangedHandler;
        protected IClassificationTypeRegistryService classificationTypeRegistry;

        protected IClassificationType boldType;
        private IClassificationType m_classtypeVax11Italic;
        private IClassificationType m_classtypeVax11Italic_mono_rg;
        private IClassificationType m_classtypeVax11Italic_mono_el;
        private IClassificationType m_classtypeVax11Italic_mono_lt;
        private IClassificationType m_classtypeVax11Italic_mono_sb;
        private IClassificationType m_classtypeVax11Italic_mono_sl;
        private IClassificationType m_classtypeVax11Italic_code_rg;
        private IClassificationType m_classtypeVax11Italic_code_el;
        private IClassificationType m_classtypeVax11Italic_code_lt;
        private IClassificationType m_classtypeVax11Italic_code_sb;
        private IClassificationType m_classtypeVax11Italic_code_sl;
        private IClassificationType m_classtypeVax11Italic_mono_pl_rg;
        private IClassificationType m_classtypeVax11Italic_mono_pl_el;
        private IClassificationType m_classtypeVax11Italic_mono_pl_lt;
        private IClassificationType m_classtypeVax11Italic_mono_pl_sb;
        private IClassificationType m_classtypeVax11Italic_mono_pl_sl;
        private IClassificationType m_classtypeVax11Italic_code_pl_rg;
        private IClassificationType m_classtypeVax11Italic_code_pl_el;
        private IClassificationType m_classtypeVax11Italic_code_pl_lt;
        private IClassificationType m_classtypeVax11Italic_code_pl_sb;
        private IClassificationType m_classtypeVax11Italic_code_pl_sl;

        protected IClassificationType transparentType;
        /// <summary>
        /// Set by UpdateTheme, first in the constructor. It selects the suffix in
        /// ResolveClassificationType.
        /// </summary>
        protected VsVerTheme currentTheme;
        /// <summary>
        /// Tick count of the last theme read. 0 forces the next UpdateTheme to read.
        /// </summary>
        int m_vs_ticks;

    }

    /// <summary>
    /// MEF asks this provider for a classifier for every buffer whose content type is "text" or
    /// derives from it. Buffers it does not recognize get null, so no classifier from this
    /// extension is attached.
    /// </summary>
    [Export(typeof(IClassifierProvider)), ContentType("text")]
    internal sealed class VaClassifierProvider : IClassifierProvider {
        #region Private Fields

        /// <summary>
        /// MEF fills this in when the provider is composed. It stays null if the import is not
        /// satisfied.
        /// </summary>
        [Import]
        internal IClassificationTypeRegistryService classificationTypeRegistry = null;

        #endregion Private Fields

        #region Public Constructors

        public VaClassifierProvider() {}

        #endregion Public Constructors

        #region Public Methods

        /// <summary>
        /// GetOrCreateSingletonProperty stores the classifier in the buffer's property bag, keyed
        /// by its type, so repeated calls for one buffer return the same instance. Exact
        /// content-type names are matched first. For other buffers the fallback is a check for
        /// derivation from "sighelp", which selects the TooltipClassifier created with true;
        /// "quickinfo" and "AvrGCC" get the one created with false.
        /// </summary>
        public IClassifier GetClassifier(ITextBuffer buffer) {
            // Without the registry no classification types can be resolved, so no classifier is
            // handed out.
            if(classificationTypeRegistry == null)
                return null;

            if( buffer != null && buffer.ContentType.TypeName != null ) {
                switch( buffer.ContentType.TypeName ) {
                    case "FindResults":
                        return buffer.Properties.GetOrCreateSingletonProperty(()=>new FindResultsClassifier(classificationTypeRegistry)); // find symbol results
                    case "BuildOutput":
                    case "BuildOrderOutput":
                        return buffer.Properties.GetOrCreateSingletonProperty(()=>new BuildOutputClassifier(classificationTypeRegistry)); // compiler output
                    case "quickinfo":
                    case "AvrGCC":
                        return buffer.Properties.GetOrCreateSingletonProperty(()=>new TooltipClassifier(classificationTypeRegistry, false)); // quick info + method tips
                    default:
                        if(buffer.ContentType.IsOfType("sighelp"))
                            return buffer.Properties.GetOrCreateSingletonProperty(()=>new TooltipClassifier(classificationTypeRegistry, true)); // parameter info
                        break;
                }
            }

            // Reached for null buffers, a null content-type name, and any content type not matched
            // above.
            return null;
        }
        #endregion Public Methods
    }
}
