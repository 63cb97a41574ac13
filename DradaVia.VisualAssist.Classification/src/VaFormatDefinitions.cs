/*
 * Defines the default editor text formats for spans tagged with the vax_type_* classification
 * names, and for several plain token kinds in _tt_11d form. Each sealed class is exported through
 * MEF as an EditorFormatDefinition, so the editor finds it when it builds its format map. The
 * ClassificationType attribute binds the class to one classification name, and Name gives its key
 * in that map. The constructor sets the starting colours and boldness. UserVisible decides whether
 * the entry appears in Fonts and Colors for users to change, and Order places it among the
 * editor's named priorities so that overlapping formats resolve in a fixed order. Only the last
 * class reads a runtime setting, and it tolerates that read failing.
 */
using System.ComponentModel.Composition;


using System.Windows.Media;

using Microsoft.VisualStudio.Language.StandardClassification;

using Microsoft.VisualStudio.Text.Classification;

using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.Classification
{
    /// <summary>
    /// Tooltip variant of method colouring. UserVisible(false) keeps it out of Fonts and Colors, so
    /// users cannot change it there. Being ordered before Default Priority puts it below every
    /// format in this file that is ordered after a named priority.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [Name("VA Method (tooltip)")]
    [ClassificationType(ClassificationTypeNames = "vax_type_method_tt")]
    [UserVisible(false)]
    [Order(Before = "Default Priority")]
    internal sealed class VaMethodTooltipFormat : ClassificationFormatDefinition
    {
        /// <summary>
        /// MEF calls this internal parameterless constructor when it creates the export. Properties
        /// set here are the defaults the format map starts from.
        /// </summary>
        internal VaMethodTooltipFormat()
        {
            // DisplayName repeats the Name string by hand. Name is the lookup key and DisplayName
            // is only the label, so changing one leaves the other as it was.
            this.DisplayName = "VA Method (tooltip)";
            // The plain tooltip and 11l method formats share this dark red. Only the 11d method
            // format uses a different colour.
            ForegroundColor = System.Windows.Media.Color.FromRgb(136, 0, 0);
        }
    }

    /// <summary>
    /// The _tt_11l and _tt_11d names are separate classifications. Whatever tags the text must pick
    /// one explicitly, because nothing in these classes switches between them.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [Name("VA Method (tooltip 11l)")]
    [ClassificationType(ClassificationTypeNames = "vax_type_method_tt_11l")]
    [UserVisible(false)]
    [Order(Before = "Default Priority")]
    internal sealed class VaMethodTooltip11lFormat : ClassificationFormatDefinition
    {
        internal VaMethodTooltip11lFormat()
        {
            this.DisplayName = "VA Method (tooltip 11l)";
            // Identical to the plain tooltip colour above, so spans tagged with either name look
            // the same unless one format is changed.
            ForegroundColor = System.Windows.Media.Color.FromRgb(136, 0, 0);
        }
    }

    /// <summary>
    /// The 11d variant of the method tooltip, with the same hidden, low-ordered setup as the other
    /// two.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [Name("VA Method (tooltip 11d)")]
    [ClassificationType(ClassificationTypeNames = "vax_type_method_tt_11d")]
    [UserVisible(false)]
    [Order(Before = "Default Priority")]
    internal sealed class VaMethodTooltip11dFormat : ClassificationFormatDefinition
    {
        internal VaMethodTooltip11dFormat()
        {
            this.DisplayName = "VA Method (tooltip 11d)";
            // Orange, unlike the dark red of the other two method tooltip formats.
            ForegroundColor = System.Windows.Media.Color.FromRgb(255, 128, 0);
        }
    }

    /// <summary>
    /// Unlike the tooltip formats, this one is user visible. It is ordered after Formal Language
    /// Priority and before MarkerPlaceholder, so it wins over formats in that language slot where
    /// spans overlap, while marker-layer formats still win over it.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [Name("VA Class")]
    [ClassificationType(ClassificationTypeNames = "vax_type_class")]
    [UserVisible(true)]
    [Order(After = "Formal Language Priority", Before = "MarkerPlaceholder")]
    internal sealed class VaClassFormat : ClassificationFormatDefinition
    {
        internal VaClassFormat()
        {
            // Because UserVisible is true, this is the label users see in Fonts and Colors. A
            // colour they choose there replaces the blue set below.
            this.DisplayName = "VA Class";
            ForegroundColor = System.Windows.Media.Color.FromRgb(0, 0, 255);
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [Name("VA Class (tooltip)")]
    [ClassificationType(ClassificationTypeNames = "vax_type_class_tt")]
    [UserVisible(false)]
    [Order(Before = "Default Priority")]
    internal sealed class VaClassTooltipFormat : ClassificationFormatDefinition
    {
        internal VaClassTooltipFormat()
        {
            this.DisplayName = "VA Class (tooltip)";
            // Same blue as the plain class format, so the tooltip and editor colouring of a class
            // match by default.
            ForegroundColor = System.Windows.Media.Color.FromRgb(0, 0, 255);
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [Name("VA Class (tooltip 11l)")]
    [ClassificationType(ClassificationTypeNames = "vax_type_class_tt_11l")]
    [UserVisible(false)]
    [Order(Before = "Default Priority")]
    internal sealed class VaClassTooltip11lFormat : ClassificationFormatDefinition
    {
        internal VaClassTooltip11lFormat()
        {
            this.DisplayName = "VA Class (tooltip 11l)";
            // The 11l class tooltip shares this colour with the 11l namespace tooltip.
            ForegroundColor = System.Windows.Media.Color.FromRgb(33, 111, 133);
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [Name("VA Class (tooltip 11d)")]
    [ClassificationType(ClassificationTypeNames = "vax_type_class_tt_11d")]
    [UserVisible(false)]
    [Order(Before = "Default Priority")]
    internal sealed class VaClassTooltip11dFormat : ClassificationFormatDefinition
    {
        internal VaClassTooltip11dFormat()
        {
            this.DisplayName = "VA Class (tooltip 11d)";
            // Gold for 11d. This differs from the blue used by the class and class-tooltip
            // formats.
            ForegroundColor = System.Windows.Media.Color.FromRgb(255, 215, 0);
        }
    }

    /// <summary>
    /// Macro format. It follows the same user-visible, Formal Language Priority ordering as the
    /// class format.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [Name("VA Macro")]
    [ClassificationType(ClassificationTypeNames = "vax_type_macro")]
    [UserVisible(true)]
    [Order(After = "Formal Language Priority", Before = "MarkerPlaceholder")]
    internal sealed class VaMacroFormat : ClassificationFormatDefinition
    {
        internal VaMacroFormat()
        {
            this.DisplayName = "VA Macro";
            ForegroundColor = System.Windows.Media.Color.FromRgb(160, 0, 160);
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [Name("VA Macro (tooltip)")]
    [ClassificationType(ClassificationTypeNames = "vax_type_macro_tt")]
    [UserVisible(false)]
    [Order(Before = "Default Priority")]
    internal sealed class VaMacroTooltipFormat : ClassificationFormatDefinition
    {
        internal VaMacroTooltipFormat()
        {
            this.DisplayName = "VA Macro (tooltip)";
            // Same purple as the plain macro format.
            ForegroundColor = System.Windows.Media.Color.FromRgb(160, 0, 160);
        }
    }
    
    [Export(typeof(EditorFormatDefinition))]
    [Name("VA Macro (tooltip 11l)")]
    [ClassificationType(ClassificationTypeNames = "vax_type_macro_tt_11l")]
    [UserVisible(false)]
    [Order(Before = "Default Priority")]
    internal sealed class VaMacroTooltip11lFormat : ClassificationFormatDefinition
    {
        internal VaMacroTooltip11lFormat()
        {
            this.DisplayName = "VA Macro (tooltip 11l)";
            // A darker purple than the plain macro colour, used only for the 11l tooltip.
            ForegroundColor = System.Windows.Media.Color.FromRgb(111, 0, 138);
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [Name("VA Macro (tooltip 11d)")]
    [ClassificationType(ClassificationTypeNames = "vax_type_macro_tt_11d")]
    [UserVisible(false)]
    [Order(Before = "Default Priority")]
    internal sealed class VaMacroTooltip11dFormat : ClassificationFormatDefinition
    {
        internal VaMacroTooltip11dFormat()
        {
            this.DisplayName = "VA Macro (tooltip 11d)";
            // A lighter purple for the 11d tooltip.
            ForegroundColor = System.Windows.Media.Color.FromRgb(189, 99, 197);
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [Name("VA Enum Member")]
    [ClassificationType(ClassificationTypeNames = "vax_type_enum_member")]
    [UserVisible(true)]
    [Order(After = "Formal Language Priority", Before = "MarkerPlaceholder")]
    internal sealed class VaEnumMemberFormat : ClassificationFormatDefinition
    {
        internal VaEnumMemberFormat()
        {
            this.DisplayName = "VA Enum Member";
            // The plain, tooltip and 11l enum member formats all use this colour. Only the 11d
            // variant below differs.
            ForegroundColor = System.Windows.Media.Color.FromRgb(47, 79, 79);
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [Name("VA Enum Member (tooltip)")]
    [ClassificationType(ClassificationTypeNames = "vax_type_enum_member_tt")]
    [UserVisible(false)]
    [Order(Before = "Default Priority")]
    internal sealed class VaEnumMemberTooltipFormat : ClassificationFormatDefinition
    {
        internal VaEnumMemberTooltipFormat()
        {
            this.DisplayName = "VA Enum Member (tooltip)";
            ForegroundColor = System.Windows.Media.Color.FromRgb(47, 79, 79);
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [Name("VA Enum Member (tooltip 11l)")]
    [ClassificationType(ClassificationTypeNames = "vax_type_enum_member_tt_11l")]
    [UserVisible(false)]
    [Order(Before = "Default Priority")]
    internal sealed class VaEnumMemberTooltip11lFormat : ClassificationFormatDefinition
    {
        internal VaEnumMemberTooltip11lFormat()
        {
            this.DisplayName = "VA Enum Member (tooltip 11l)";
            // Unchanged from the plain enum member colour, unlike the class, macro and namespace
            // 11l variants, which each get their own shade.
            ForegroundColor = System.Windows.Media.Color.FromRgb(47, 79, 79);
        }
    }    

    [Export(typeof(EditorFormatDefinition))]
    [Name("VA Enum Member (tooltip 11d)")]
    [ClassificationType(ClassificationTypeNames = "vax_type_enum_member_tt_11d")]
    [UserVisible(false)]
    [Order(Before = "Default Priority")]
    internal sealed class VaEnumMemberTooltip11dFormat : ClassificationFormatDefinition
    {
        internal VaEnumMemberTooltip11dFormat()
        {
            this.DisplayName = "VA Enum Member (tooltip 11d)";
            // Enum member 11d colour.
            ForegroundColor = System.Windows.Media.Color.FromRgb(185, 119, 30);
        }
    }

    /// <summary>
    /// Namespace format. It is user visible and ordered like the class and macro formats.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [Name("VA Namespace")]
    [ClassificationType(ClassificationTypeNames = "vax_type_namespace")]
    [UserVisible(true)]
    [Order(After = "Formal Language Priority", Before = "MarkerPlaceholder")]
    internal sealed class VaNamespaceFormat : ClassificationFormatDefinition
    {
        internal VaNamespaceFormat()
        {
            this.DisplayName = "VA Namespace";
            // Same blue as VA Class, so classes and namespaces look alike until a user changes one
            // of them in Fonts and Colors.
            ForegroundColor = System.Windows.Media.Color.FromRgb(0, 0, 255);
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [Name("VA Namespace (tooltip)")]
    [ClassificationType(ClassificationTypeNames = "vax_type_namespace_tt")]
    [UserVisible(false)]
    [Order(Before = "Default Priority")]
    internal sealed class VaNamespaceTooltipFormat : ClassificationFormatDefinition
    {
        internal VaNamespaceTooltipFormat()
        {
            this.DisplayName = "VA Namespace (tooltip)";
            ForegroundColor = System.Windows.Media.Color.FromRgb(0, 0, 255);
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [Name("VA Namespace (tooltip 11l)")]
    [ClassificationType(ClassificationTypeNames = "vax_type_namespace_tt_11l")]
    [UserVisible(false)]
    [Order(Before = "Default Priority")]
    internal sealed class VaNamespaceTooltip11lFormat : ClassificationFormatDefinition
    {
        internal VaNamespaceTooltip11lFormat()
        {
            this.DisplayName = "VA Namespace (tooltip 11l)";
            // Same colour as the 11l class tooltip.
            ForegroundColor = System.Windows.Media.Color.FromRgb(33, 111, 133);
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [Name("VA Namespace (tooltip 11d)")]
    [ClassificationType(ClassificationTypeNames = "vax_type_namespace_tt_11d")]
    [UserVisible(false)]
    [Order(Before = "Default Priority")]
    internal sealed class VaNamespaceTooltip11dFormat : ClassificationFormatDefinition
    {
        internal VaNamespaceTooltip11dFormat()
        {
            this.DisplayName = "VA Namespace (tooltip 11d)";
            ForegroundColor = System.Windows.Media.Color.FromRgb(184, 215, 163);
        }
    }

    /// <summary>
    /// The keyword, number, operator, string, text and comment formats that follow exist only in
    /// 11d form. They give ordinary token kinds a colour under the _tt_11d naming used by the
    /// vax_type_* tooltip formats above.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [Name("keyword (tooltip 11d)")]
    [ClassificationType(ClassificationTypeNames = "keyword_tt_11d")]
    [UserVisible(false)]
    [Order(Before = "Default Priority")]
    internal sealed class KeywordTooltip11dFormat : ClassificationFormatDefinition
    {
        internal KeywordTooltip11dFormat()
        {
            this.DisplayName = "keyword (tooltip 11d)";
            ForegroundColor = System.Windows.Media.Color.FromRgb(86, 156, 214);
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [Name("number (tooltip 11d)")]
    [ClassificationType(ClassificationTypeNames = "number_tt_11d")]
    [UserVisible(false)]
    [Order(Before = "Default Priority")]
    internal sealed class NumberTooltip11dFormat : ClassificationFormatDefinition
    {
        internal NumberTooltip11dFormat()
        {
            this.DisplayName = "number (tooltip 11d)";
            // Number 11d colour. Like every format from here to the comment format, it is hidden
            // and ordered before Default Priority.
            ForegroundColor = System.Windows.Media.Color.FromRgb(181, 206, 168);
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [Name("operator (tooltip 11d)")]
    [ClassificationType(ClassificationTypeNames = "operator_tt_11d")]
    [UserVisible(false)]
    [Order(Before = "Default Priority")]
    internal sealed class OperatorTooltip11dFormat : ClassificationFormatDefinition
    {
        internal OperatorTooltip11dFormat()
        {
            this.DisplayName = "operator (tooltip 11d)";
            ForegroundColor = System.Windows.Media.Color.FromRgb(180, 180, 180);
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [Name("string (tooltip 11d)")]
    [ClassificationType(ClassificationTypeNames = "string_tt_11d")]
    [UserVisible(false)]
    [Order(Before = "Default Priority")]
    internal sealed class StringTooltip11dFormat : ClassificationFormatDefinition
    {
        internal StringTooltip11dFormat()
        {
            this.DisplayName = "string (tooltip 11d)";
            ForegroundColor = System.Windows.Media.Color.FromRgb(214, 157, 133);
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [Name("text (tooltip 11d)")]
    [ClassificationType(ClassificationTypeNames = "text_tt_11d")]
    [UserVisible(false)]
    [Order(Before = "Default Priority")]
    internal sealed class TextTooltip11dFormat : ClassificationFormatDefinition
    {
        internal TextTooltip11dFormat()
        {
            this.DisplayName = "text (tooltip 11d)";
            // Text 11d colour. This light grey differs from the operator grey above.
            ForegroundColor = System.Windows.Media.Color.FromRgb(220, 220, 220);
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [Name("comment (tooltip 11d)")]
    [ClassificationType(ClassificationTypeNames = "comment_tt_11d")]
    [UserVisible(false)]
    [Order(Before = "Default Priority")]
    internal sealed class CommentTooltip11dFormat : ClassificationFormatDefinition
    {
        internal CommentTooltip11dFormat()
        {
            this.DisplayName = "comment (tooltip 11d)";
            // Comment 11d colour, the last of the plain-token 11d formats.
            ForegroundColor = System.Windows.Media.Color.FromRgb(96, 139, 78);
        }
    }

    /// <summary>
    /// Ordered after High Priority, the latest named priority any format here is placed after.
    /// Where a brace also carries a lower-ordered classification, this format takes precedence.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [Name("VA Brace Matching")]
    [ClassificationType(ClassificationTypeNames = "vax_type_brace_matching")]
    [UserVisible(true)]
    [Order(After = "High Priority")]
    internal sealed class VaBraceMatchingFormat : ClassificationFormatDefinition
    {
        internal VaBraceMatchingFormat()
        {
            this.DisplayName = "VA Brace Matching";
            // Bold plus a foreground colour. No background is set, so whatever background the span
            // already has stays visible.
            this.IsBold = true;
            ForegroundColor = System.Windows.Media.Colors.Black;
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [Name("VA Brace Error")]
    [ClassificationType(ClassificationTypeNames = "vax_type_brace_error")]
    [UserVisible(true)]
    [Order(After = "High Priority")]
    internal sealed class VaBraceErrorFormat : ClassificationFormatDefinition
    {
        internal VaBraceErrorFormat()
        {
            this.DisplayName = "VA Brace Error";
            this.IsBold = true;
            // Brace errors use the same bold style as brace matching, told apart only by the red
            // foreground.
            ForegroundColor = System.Windows.Media.Colors.Red;
        }
    }

    /// <summary>
    /// Find-reference highlight. It is user visible and ordered between Formal Language Priority
    /// and MarkerPlaceholder.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [Name("VA Find Reference")]
    [ClassificationType(ClassificationTypeNames = "vax_type_find_ref")]
    [UserVisible(true)]
    [Order(After = "Formal Language Priority", Before = "MarkerPlaceholder")]
    internal sealed class VaFindReferenceFormat : ClassificationFormatDefinition
    {
        internal VaFindReferenceFormat()
        {
            this.DisplayName = "VA Find Reference";
            // Only BackgroundColor is set, so the foreground is left to other classifications on
            // the span. A highlighted reference keeps its text colour.
            this.BackgroundColor = System.Windows.Media.Color.FromRgb(224, 255, 255);
        }
    }

    [Export(typeof(EditorFormatDefinition))]
    [Name("VA Find Reference (Modified)")]
    [ClassificationType(ClassificationTypeNames = "vax_type_find_ref_modified")]
    [UserVisible(true)]
    [Order(After = "Formal Language Priority", Before = "MarkerPlaceholder")]
    internal sealed class VaFindReferenceModifiedFormat : ClassificationFormatDefinition
    {
        internal VaFindReferenceModifiedFormat()
        {
            this.DisplayName = "VA Find Reference (Modified)";
            // The modified-reference variant differs from plain find-reference only by this
            // background colour.
            this.BackgroundColor = System.Windows.Media.Color.FromRgb(255, 228, 225);
        }
    }

    /// <summary>
    /// Ordered after Default Priority rather than Formal Language Priority, which places it earlier
    /// in the order than the find-reference formats.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [Name("VA Find Result")]
    [ClassificationType(ClassificationTypeNames = "vax_type_find_result")]
    [UserVisible(true)]
    [Order(After = "Default Priority", Before = "MarkerPlaceholder")]
    internal sealed class VaFindResultFormat : ClassificationFormatDefinition
    {
        internal VaFindResultFormat()
        {
            this.DisplayName = "VA Find Result";
            // Same background as the VA Build Output format below.
            this.BackgroundColor = System.Windows.Media.Color.FromRgb(255, 255, 183);
        }
    }

    /// <summary>
    /// The only format here that is both user visible and ordered after High Priority while setting
    /// a colour other than black or red.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [Name("VA Hashtag")]
    [ClassificationType(ClassificationTypeNames = "vax_type_hashtag")]
    [UserVisible(true)]
    [Order(After = "High Priority")]
    internal sealed class VaHashtagFormat : ClassificationFormatDefinition
    {
        internal VaHashtagFormat()
        {
            this.DisplayName = "VA Hashtag";
            ForegroundColor = System.Windows.Media.Colors.Green;
            // Bold together with the green foreground.
            IsBold = true;
        }
    }

    /// <summary>
    /// The only format in this file ordered after MarkerPlaceholder, so it comes later in the order
    /// than every format placed before that marker.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [Name("VA Build Output")]
    [ClassificationType(ClassificationTypeNames = "vax_type_build_output")]
    [UserVisible(false)]
    [Order(After = "MarkerPlaceholder")]
    internal sealed class VaBuildOutputFormat : ClassificationFormatDefinition
    {
        internal VaBuildOutputFormat()
        {
            this.DisplayName = "VA Build Output";
            this.BackgroundColor = System.Windows.Media.Color.FromRgb(255, 255, 183);
            // Sets an explicit black foreground alongside the background, unlike the find formats,
            // which set background only.
            this.ForegroundColor = System.Windows.Media.Color.FromRgb(0, 0, 0);
        }
    }

    /// <summary>
    /// Alternate build-output format. It is hidden, low-ordered and sets background only.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [Name("VA Build Output (alt)")]
    [ClassificationType(ClassificationTypeNames = "vax_type_build_output_alt")]
    [UserVisible(false)]
    [Order(Before = "Default Priority")]
    internal sealed class VaBuildOutputAltFormat : ClassificationFormatDefinition
    {
        internal VaBuildOutputAltFormat()
        {
            this.DisplayName = "VA Build Output (alt)";
            // A dark background with no foreground set, so text colour comes from whatever else
            // covers the span.
            this.BackgroundColor = System.Windows.Media.Color.FromRgb(80, 80, 32);
        }
    }

    /// <summary>
    /// Build-output format whose background comes from a runtime setting instead of a fixed colour.
    /// </summary>
    [Export(typeof(EditorFormatDefinition))]
    [Name("VA Build Output (custom)")]
    [ClassificationType(ClassificationTypeNames = "vax_type_build_output_custom")]
    [UserVisible(false)]
    [Order(Before = "Default Priority")]
    internal sealed class VaBuildOutputCustomFormat : ClassificationFormatDefinition
    {
        /// <summary>
        /// The setting is read only in this constructor, so the format keeps whatever colour it
        /// picked up when MEF created it.
        /// </summary>
        internal VaBuildOutputCustomFormat()
        {
            this.DisplayName = "VA Build Output (custom)";
            // Reading settings during MEF construction can throw. Catching every exception lets
            // this export still be created, just with no background set.
            try
            {
                // ColorBuildOutputBg is an int, not a Color, so it is unpacked below.
                var color = DradaVia.VisualAssist.Interop.VaManagedService.Get().Settings.ColorBuildOutputBg;
                // A value of -1 skips the assignment, leaving this format without a background.
                if (color != -1)
                {
                    // Red comes from bits 0–7, green from bits 8–15 and blue from bits 16–23, and
                    // higher bits are dropped by the masks. For example, 0x00FF8040 gives red 0x40
                    // (64), green 0x80 (128) and blue 0xFF (255).
                    this.BackgroundColor = System.Windows.Media.Color.FromRgb((byte)(color & 0xFF), (byte)((color >> 8) & 0xFF), (byte)((color >> 16) & 0xFF));
                }
            }
            catch
            {
                // Do nothing
            }
        }
    }
}
