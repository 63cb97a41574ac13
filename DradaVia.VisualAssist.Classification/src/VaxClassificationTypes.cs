/*
 * Registers named classification types with the editor through MEF, one static
 * ClassificationTypeDefinition field per exported Name, and declares the small enums that describe
 * symbol kinds, styling bits, stages, result codes and view options. The fields are only ever
 * null; MEF finds each through its Export and Name attributes, so the Name string is the identity
 * any other code must match exactly. None of the exports carries a base definition, so no type
 * inherits formatting from another. ClassificationFlags packs a kind number in its low four bits
 * with Bold and Italic above it. SourceKind numbers the same kinds in a different order, so a
 * plain cast between the two enums changes the meaning of a value.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Utilities;

namespace DradaVia.VisualAssist.Classification
{
  /// <summary>
  /// Static fields work as MEF export points. Removing a field or its Export attribute removes that
  /// classification type from the registry, and editing a Name string renames the type, so a lookup
  /// by the old string no longer finds it.
  /// </summary>
  internal static class VaxClassificationTypes
  {
    #region Font etc all the cross section variants

    /// <summary>
    /// This is the base italic name. The cascadia_mono and cascadia_code groups, and their _pl
    /// forms below, each come in plain, extralight, light, semibold and semilight names, which
    /// gives 21 italic names in all, each a separate type.
    /// </summary>
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic")]
    internal static ClassificationTypeDefinition ItalicType = null;
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_mono")]
    internal static ClassificationTypeDefinition ItalicCascadiaMonoType = null;
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_mono_extralight")]
    internal static ClassificationTypeDefinition ItalicCascadiaMonoExtraLightType = null;
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_mono_light")]
    internal static ClassificationTypeDefinition ItalicCascadiaMonoLightType = null;
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_mono_semibold")]
    internal static ClassificationTypeDefinition ItalicCascadiaMonoSemiBoldType = null;
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_mono_semilight")]
    internal static ClassificationTypeDefinition ItalicCascadiaMonoSemiLightType = null;
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_code")]
    internal static ClassificationTypeDefinition ItalicCascadiaCodeType = null;
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_code_extralight")]
    internal static ClassificationTypeDefinition ItalicCascadiaCodeExtraLightType = null;
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_code_light")]
    internal static ClassificationTypeDefinition ItalicCascadiaCodeLightType = null;
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_code_semibold")]
    internal static ClassificationTypeDefinition ItalicCascadiaCodeSemiBoldType = null;
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_code_semilight")]
    internal static ClassificationTypeDefinition ItalicCascadiaCodeSemiLightType = null;

    /// <summary>
    /// The _pl groups repeat the two groups above name for name, with _pl inserted after the family
    /// part, so adding a weight to one group does not add it to the others.
    /// </summary>
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_mono_pl")]
    internal static ClassificationTypeDefinition ItalicCascadiaMonoPlType = null;
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_mono_pl_extralight")]
    internal static ClassificationTypeDefinition ItalicCascadiaMonoPlExtraLightType = null;
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_mono_pl_light")]
    internal static ClassificationTypeDefinition ItalicCascadiaMonoPlLightType = null;
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_mono_pl_semibold")]
    internal static ClassificationTypeDefinition ItalicCascadiaMonoPlSemiBoldType = null;
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_mono_pl_semilight")]
    internal static ClassificationTypeDefinition ItalicCascadiaMonoPlSemiLightType = null;
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_code_pl")]
    internal static ClassificationTypeDefinition ItalicCascadiaCodePlType = null;
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_code_pl_extralight")]
    internal static ClassificationTypeDefinition ItalicCascadiaCodePlExtraLightType = null;
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_code_pl_light")]
    internal static ClassificationTypeDefinition ItalicCascadiaCodePlLightType = null;
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_code_pl_semibold")]
    internal static ClassificationTypeDefinition ItalicCascadiaCodePlSemiBoldType = null;
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_italic_cascadia_code_pl_semilight")]
    internal static ClassificationTypeDefinition ItalicCascadiaCodePlSemiLightType = null;
    /// <summary>
    /// This is the only entry in the region that is not italic, and no name here combines bold with
    /// italic.
    /// </summary>
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_bold")]
    internal static ClassificationTypeDefinition BoldType = null;
    #endregion

    /// <summary>
    /// This export carries only Export and Name, so whatever look it has comes from a format keyed
    /// to this name.
    /// </summary>
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_transparent")]
    internal static ClassificationTypeDefinition TransparentType = null;

    /// <summary>
    /// Six stems follow: class, var, macro, method, enum_member and namespace. The same six
    /// reappear with _tt, _tt_11l and _tt_11d suffixes, so adding a kind takes four exports to keep
    /// the sets parallel.
    /// </summary>
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_class")]
    internal static ClassificationTypeDefinition ClassType = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_var")]
    internal static ClassificationTypeDefinition VarType = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_macro")]
    internal static ClassificationTypeDefinition MacroType = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_method")]
    internal static ClassificationTypeDefinition MethodType = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_enum_member")]
    internal static ClassificationTypeDefinition EnumMemberType = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_namespace")]
    internal static ClassificationTypeDefinition NamespaceType = null;

    /// <summary>
    /// The _tt names reuse the stems above as distinct types, so a format given to vax_type_class
    /// does not reach vax_type_class_tt.
    /// </summary>
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_class_tt")]
    internal static ClassificationTypeDefinition ClassTooltipType = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_var_tt")]
    internal static ClassificationTypeDefinition VarTooltipType = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_macro_tt")]
    internal static ClassificationTypeDefinition MacroTooltipType = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_method_tt")]
    internal static ClassificationTypeDefinition MethodTooltipType = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_enum_member_tt")]
    internal static ClassificationTypeDefinition EnumMemberTooltipType = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_namespace_tt")]
    internal static ClassificationTypeDefinition NamespaceTooltipType = null;

#region Contextual Tooltips 11L
    /// <summary>
    /// The _tt_11l set repeats the _tt set stem for stem.
    /// </summary>
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_class_tt_11l")]
    internal static ClassificationTypeDefinition ClassTooltip11LType = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_var_tt_11l")]
    internal static ClassificationTypeDefinition VarTooltip11LType = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_macro_tt_11l")]
    internal static ClassificationTypeDefinition MacroTooltip11LType = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_method_tt_11l")]
    internal static ClassificationTypeDefinition MethodTooltip11LType = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_enum_member_tt_11l")]
    internal static ClassificationTypeDefinition EnumMemberTooltip11LType = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_namespace_tt_11l")]
    internal static ClassificationTypeDefinition NamespaceTooltip11LType = null;

    /// <summary>
    /// The _tt_11d set holds the same six stems, plus six more names below that have no _tt_11l
    /// counterpart.
    /// </summary>
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_class_tt_11d")]
    internal static ClassificationTypeDefinition ClassTooltip11DType = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_var_tt_11d")]
    internal static ClassificationTypeDefinition VarTooltip11DType = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_macro_tt_11d")]
    internal static ClassificationTypeDefinition MacroTooltip11DType = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_method_tt_11d")]
    internal static ClassificationTypeDefinition MethodTooltip11DType = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_enum_member_tt_11d")]
    internal static ClassificationTypeDefinition EnumMemberTooltip11DType = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_namespace_tt_11d")]
    internal static ClassificationTypeDefinition NamespaceTooltip11DType = null;

    /// <summary>
    /// These six names drop the vax_type_ prefix that every other non-dummy name here carries, so
    /// references must spell them exactly, as in keyword_tt_11d.
    /// </summary>
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("keyword_tt_11d")]
    internal static ClassificationTypeDefinition KeywordTooltip11DType = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("number_tt_11d")]
    internal static ClassificationTypeDefinition NumberTooltip11DType = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("operator_tt_11d")]
    internal static ClassificationTypeDefinition OperatorTooltip11DType = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("string_tt_11d")]
    internal static ClassificationTypeDefinition StringTooltip11DType = null;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("text_tt_11d")]
    internal static ClassificationTypeDefinition TextTooltip11DType = null;

    /// <summary>
    /// From here on the fields have no initializer, but a static reference field defaults to null,
    /// so these behave the same as the explicit = null fields above.
    /// </summary>
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("comment_tt_11d")]
    internal static ClassificationTypeDefinition CommentTooltip11DType;
#endregion

#region Brace Matching
    /// <summary>
    /// Matching braces and brace errors are two separate types, so each can get its own format.
    /// </summary>
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_brace_matching")]
    internal static ClassificationTypeDefinition BraceMatchingType;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_brace_error")]
    internal static ClassificationTypeDefinition BraceErrorType;
#endregion

    /// <summary>
    /// The three find names are distinct types. vax_type_find_ref_modified does not derive from
    /// vax_type_find_ref, so a format for the base name does not carry over to it.
    /// </summary>
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_find_ref")]
    internal static ClassificationTypeDefinition FindReferenceType;
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_find_ref_modified")]
    internal static ClassificationTypeDefinition FindReferenceModifiedType;
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_find_result")]
    internal static ClassificationTypeDefinition FindResultType;

    /// <summary>
    /// The plain, alt and custom build output names are likewise independent of one another.
    /// </summary>
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_build_output")]
    internal static ClassificationTypeDefinition BuildOutputType;
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_build_output_alt")]
    internal static ClassificationTypeDefinition BuildOutputAltType;
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_build_output_custom")]
    internal static ClassificationTypeDefinition BuildOutputCustomType;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_type_hashtag")]
    internal static ClassificationTypeDefinition HashtagType;

#region Dummys
    /// <summary>
    /// Seventeen exports, vax_dummy1 to vax_dummy17, carry nothing beyond their Name and differ
    /// only by the trailing number.
    /// </summary>
    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_dummy1")]
    internal static ClassificationTypeDefinition DummyType1;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_dummy2")]
    internal static ClassificationTypeDefinition DummyType2;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_dummy3")]
    internal static ClassificationTypeDefinition DummyType3;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_dummy4")]
    internal static ClassificationTypeDefinition DummyType4;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_dummy5")]
    internal static ClassificationTypeDefinition DummyType5;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_dummy6")]
    internal static ClassificationTypeDefinition DummyType6;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_dummy7")]
    internal static ClassificationTypeDefinition DummyType7;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_dummy8")]
    internal static ClassificationTypeDefinition DummyType8;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_dummy9")]
    internal static ClassificationTypeDefinition DummyType9;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_dummy10")]
    internal static ClassificationTypeDefinition DummyType10;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_dummy11")]
    internal static ClassificationTypeDefinition DummyType11;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_dummy12")]
    internal static ClassificationTypeDefinition DummyType12;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_dummy13")]
    internal static ClassificationTypeDefinition DummyType13;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_dummy14")]
    internal static ClassificationTypeDefinition DummyType14;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_dummy15")]
    internal static ClassificationTypeDefinition DummyType15;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_dummy16")]
    internal static ClassificationTypeDefinition DummyType16;

    [Export(typeof(ClassificationTypeDefinition))]
    [Name("vax_dummy17")]
    internal static ClassificationTypeDefinition DummyType17;
#endregion
  }

  /// <summary>
  /// Values 3, 5, 6 and 7 are combinations of lower bits, and KindMask covers bits 0 to 3, so
  /// only 16 and 32 test as independent flags; read the low four bits as a number, not as flags.
  /// </summary>
  [Flags]
  internal enum ClassificationFlags : byte
  {
    /// <summary>
    /// None has no kind and no style bits, and HasFlag(None) returns true for every value, so it
    /// cannot be used as a test.
    /// </summary>
    None = 0,
    EditorKeyword = 1,
    Variable = 2,
    /// <summary>
    /// Class is 3, which equals EditorKeyword|Variable, so Class.HasFlag(Variable) is true because
    /// 3 &amp; 2 == 2.
    /// </summary>
    Class = 3,
    Keyword = 4,
    /// <summary>
    /// For example, Method|Bold is 5|16 = 21. Then 21 &amp; KindMask = 5 gives Method back, and 21
    /// &amp; Bold = 16 shows the value is bold.
    /// </summary>
    Method = 5,
    Macro = 6,
    EnumMember = 7,
    /// <summary>
    /// Namespace is the highest named kind and the only one that uses bit 3; the kind numbers 9 to
    /// 15 still fit under KindMask but have no name.
    /// </summary>
    Namespace = 8,
    /// <summary>
    /// Masking with 15 keeps the low field and drops Bold and Italic.
    /// </summary>
    KindMask = 15,
    /// <summary>
    /// Every bit combined, 15|16|32 = 63, still fits in the byte underlying type.
    /// </summary>
    Bold = 16,
    Italic = 32,
  }

  /// <summary>
  /// SourceKind numbers kinds from 0 in its own order: Class is 1 here but 3 in
  /// ClassificationFlags, so casting SourceKind.Class gives ClassificationFlags.EditorKeyword.
  /// default(SourceKind) is Variable.
  /// </summary>
  internal enum SourceKind
  {
    Variable = 0,
    Class = 1,
    Method = 2,
    Macro = 3,
    EnumMember = 4,
    Namespace = 5,
    PreprocessorKeyword = 6,
    Identifier = 7,
    Other = 8,
    /// <summary>
    /// Shares the value 8 with Other, so ToString and switch cases cannot tell them apart.
    /// </summary>
    OtherAlias = 8,
    /// <summary>
    /// Keyword follows the shared 8, so twelve names cover the eleven values 0 to 10.
    /// </summary>
    Keyword = 9,
    Denary = 10,
  }

  /// <summary>
  /// LayoutStage has twelve consecutive values, 0 to 11, and no Flags attribute, so numeric
  /// comparisons follow stage order. default(LayoutStage) is Stage0.
  /// </summary>
  internal enum LayoutStage
  {
    Stage0 = 0,
    Stage1 = 1,
    Stage2 = 2,
    Stage3 = 3,
    Stage4 = 4,
    Stage5 = 5,
    Stage6 = 6,
    Stage7 = 7,
    Stage8 = 8,
    Stage9 = 9,
    Stage10 = 10,
    Stage11 = 11,
  }

  /// <summary>
  /// ResultCode is stored as a ushort. Zero has no name, so default(ResultCode) prints as 0 and
  /// Enum.IsDefined returns false for it.
  /// </summary>
  internal enum ResultCode : ushort
  {
    Code1 = 1,
    Code2 = 2,
    Code3 = 3,
    Code4 = 4,
    Code5 = 5,
    Code6 = 6,
    Code7 = 7,
    /// <summary>
    /// FirstAlias and LastAlias equal Code1 and Code7, so a range test of FirstAlias &lt;= r
    /// &amp;&amp; r &lt;= LastAlias accepts all seven codes. Because the values are shared,
    /// Enum.ToString on 1 or 7 may return either name.
    /// </summary>
    FirstAlias = 1,
    LastAlias = 7,
  }

  /// <summary>
  /// ViewOptions values are powers of two but the enum has no Flags attribute, so ToString on
  /// OptionOne|OptionTwo gives "3" rather than a list of names. Zero has no name.
  /// </summary>
  internal enum ViewOptions
  {
    OptionOne = 1,
    OptionTwo = 2,
    OptionFour = 4,
    OptionEight = 8,
    OptionSixteen = 16,
    OptionThirtyTwo = 32,
    OptionSixtyFour = 64,
    /// <summary>
    /// The values jump from 64 to 256, so no named option uses 128.
    /// </summary>
    OptionTwoFiftySix = 256,
    OptionFiveTwelve = 512,
  }
}
