/*
 * Produces editor color tags for words in a text buffer by combining the editor's own
 * classifications with stored color attributes and symbol lookups from the package. GetAllTags is
 * the entry point: it checks settings and size limits, then, when a classification aggregator
 * exists, passes its spans through GetAtomTagsForBuffer, which drops punctuation atoms and sends
 * each word to the per-token GetClassificationTags. Only when that path yields nothing does it
 * fall back to GetColoredTokenTags, which reads stored token colors for the nearby lines. Settings
 * changes, content-type changes and reclassify requests rebuild state and raise TagsChanged for
 * the whole snapshot. Dispose releases everything once the reference count, decremented on each
 * call, lands on zero.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.TextManager.Interop;

using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Text.Classification;

using DradaVia.VisualAssist.Interop;


namespace DradaVia.VisualAssist.Classification
{
    /// <summary>
    /// Handles the classification tagging for Visual Assist.
    /// </summary>
    /// <remarks>
    /// Classification tagging generates tags from a very small range of text (a word).
    /// </remarks>
    internal class ClassificationTagger : IAccurateTagger<ColorTag>, IDisposable
    {
        /// <summary>
        /// Each tag is built in the constructor from a classification type name, and only ItalicTag
        /// is rebuilt later, by OnSettingsChanged. ReleaseResources sets all of them to null, but
        /// HasTagSource is then false, so GetAllTags stops before it reaches them.
        /// </summary>
        protected ColorTag VarTag;
        protected ColorTag ClassTag;
        protected ColorTag KeywordTag;
        protected ColorTag MethodTag;
        protected ColorTag MacroTag;
        protected ColorTag EnumMemberTag;
        protected ColorTag NamespaceTag;
        protected ColorTag BoldTag;
        protected ColorTag ItalicTag;
        protected ColorTag CommentTag;
        protected ColorTag StringTag;
        protected ColorTag NumberTag;
        protected ColorTag OperatorTag;

        /// <summary>
        /// Supplies tag creation, the aggregator factory, buffer adapters and the package whose
        /// settings and events this tagger subscribes to.
        /// </summary>
        protected ClassifierServices Services;

        /// <summary>
        /// Source of the editor's own classifications. It stays null until EnsureTagAggregator runs
        /// for a buffer whose content type is a C++ file type, and DetachClassifier disposes it and
        /// resets it to null.
        /// </summary>
        protected ITagAggregator<IClassificationTag> TagAggregator;

        protected ITextBuffer TextBuffer;

        /// <summary>
        /// Adapter for the same buffer. It is passed to symbol lookups, color-attribute queries and
        /// the stored-token query, and OnReclassifyRequested compares it by reference.
        /// </summary>
        protected IVsTextBuffer VsTextBuffer;

        /// <summary>
        /// Snapshot length above which GetAllTags returns no tags; zero or below disables the
        /// limit.
        /// </summary>
        protected int MaxSnapshotLength;
        /// <summary>
        /// Set while a GetAllTags enumeration is running, so a call that arrives on this instance
        /// in the meantime yields nothing.
        /// </summary>
        protected bool IsTagging;
        /// <summary>
        /// Fixed at construction. A later content-type change does not recompute it, though it does
        /// recompute ContentSupported.
        /// </summary>
        protected bool IsCppBuffer;
        protected bool HasAlternateTagging;
        /// <summary>
        /// True only for the listed non-C++ content types on IDE version 16 or later. It decides
        /// whether IsIdentifierType maps classifications through ColorMap or matches them by name.
        /// </summary>
        protected bool ContentSupported;

        /// <summary>
        /// Maps editor classification types to SourceKind values. It is rebuilt for each new
        /// content type and closed on release.
        /// </summary>
        protected TokenColorCache ColorMap;

        /// <summary>
        /// Created on first use by GetColoredTokenTags and refilled for every span, so tokens from
        /// an earlier span are gone once the next span is queried.
        /// </summary>
        protected List<ColoredToken> ColoredTokens;

        /// <summary>
        /// True only while Refresh is running; read through IsRefreshing.
        /// </summary>
        private bool refreshing;

        /// <summary>
        /// Starts at zero and is changed by callers through SetReferenceCount; each Dispose call
        /// lowers it by one.
        /// </summary>
        private int referenceCount;

        /// <summary>
        /// Raised for the whole current snapshot on reclassify requests and settings changes, so
        /// the editor asks for tags again.
        /// </summary>
        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        ///////////////////////////////////////////////////////////////////////////////////////////
        public void Refresh()
        {
            // The finally block clears the refreshing flag even when creating the aggregator
            // throws, so IsRefreshing cannot stay true.
            try
            {
                SetRefreshing(true);
                // The constructor does not create the aggregator. Until Refresh or a content-type
                // change runs, HasTagSource depends on HasAlternateTagging alone.
                EnsureTagAggregator();
            }
            finally
            {
                SetRefreshing(false);
            }
        }

        /// <summary>
        /// Name of the classification type behind ItalicTag. It starts at the same name the
        /// constructor uses, so OnSettingsChanged rebuilds the tag only when the font selects a
        /// different name.
        /// </summary>
        protected string ItalicTypeName = "vax_type_italic";

        /// <summary>
        /// Initializes a new instance of the <see cref="ClassificationTagger" /> class.
        /// </summary>
        /// <param name="Buffer">The <see cref="ITextBuffer" /> this classifier is for.</param>
        /// <param name="services">The classifier services.</param>
        /// <param name="maxFilelength">The maximum size of the file that this classifier will be activated (0 is unlimited).</param>
        public ClassificationTagger(ITextBuffer Buffer, ClassifierServices services, int maxFilelength)
        {
            // Construction is allowed only on the UI thread; on any other thread this throws
            // before any state is set.
            ThreadHelper.ThrowIfNotOnUIThread();

            VarTag = services.CreateClassificationTag("vax_type_var");
            ClassTag = services.CreateClassificationTag("vax_type_class");
            KeywordTag = services.CreateClassificationTag("keyword");
            MethodTag = services.CreateClassificationTag("vax_type_method");
            MacroTag = services.CreateClassificationTag("vax_type_macro");
            EnumMemberTag = services.CreateClassificationTag("vax_type_enum_member");
            NamespaceTag = services.CreateClassificationTag("vax_type_namespace");
            BoldTag = services.CreateClassificationTag("vax_type_bold");
            ItalicTag = services.CreateClassificationTag("vax_type_italic");
            CommentTag = services.CreateClassificationTag("comment");
            StringTag = services.CreateClassificationTag("string");
            NumberTag = services.CreateClassificationTag("number");
            OperatorTag = services.CreateClassificationTag("operator");

            TextBuffer = Buffer;
            TextBuffer.ContentTypeChanged += OnContentTypeChanged;

            // The adapter can be null. The two checks below then stay false and do not call into
            // the symbol table or the file check.
            VsTextBuffer = services.EditorAdaptersFactoryService.GetBufferAdapter(Buffer);

            MaxSnapshotLength = maxFilelength;

            IsCppBuffer = VsTextBuffer != null && CppSymbolTable.IsCppBuffer(VsTextBuffer);
            // HasAlternateTagging decides whether the stored-token fallback in GetAllTags can run.
            // Like IsCppBuffer, it is fixed at construction.
            HasAlternateTagging = VsTextBuffer != null && CtfFiles.IsCtfFile(VsTextBuffer);

            Services = services;

            // Services must already be assigned here, because IsSupportedContentType reads the IDE
            // version from the package settings.
            ContentSupported = TextBuffer != null && IsSupportedContentType(TextBuffer.ContentType);

            SetReferenceCount(0);

            Services.Package.Settings.OnSettingsChanged += OnSettingsChanged;

            Services.Package.OnReclassify += OnReclassifyRequested;

            // Built for the buffer's current content type; OnContentTypeChanged replaces it when
            // that type changes.
            ColorMap = new TokenColorCache(Buffer.ContentType, services, 128);
        }

        /// <summary>
        /// When the content type changes, the color cache is rebuilt and support is checked again
        /// for the new type. The aggregator is then torn down and recreated, which matters because
        /// the C++ content-type check in EnsureTagAggregator may now give a different result.
        /// </summary>
        protected virtual void OnContentTypeChanged(object sender, ContentTypeChangedEventArgs e)
        {
            // The old cache is closed before it is replaced, so it is not left open.
            ColorMap?.Close();

            ColorMap = new TokenColorCache(e.AfterContentType, Services, 128);
            ContentSupported = IsSupportedContentType(e.AfterContentType);

            // The aggregator is dropped even when the type stays a C++ type. EnsureTagAggregator
            // recreates it only if the new type is a C++ file type; otherwise TagAggregator
            // remains null.
            DetachClassifier();
            EnsureTagAggregator();
        }

        /// <summary>
        /// Attaches the classifier.
        /// </summary>
        /// <remarks>
        /// Can be called more than once; if it was already attached, nothing is done.
        /// </remarks>
        protected virtual void EnsureTagAggregator()
        {
            // Each condition blocks one case: an existing aggregator is kept, a released tagger
            // (TextBuffer null) gets none, and non-C++ content types get none.
            if (TagAggregator == null && TextBuffer != null && VaUtils.IsCppFileContentType(TextBuffer.ContentType))
            {
                TagAggregator = Services.ClassificationAggregator.CreateTagAggregator<IClassificationTag>(TextBuffer);
            }
        }

        protected virtual PropertyCollection GetProperties()
        {
            // Returns null once ReleaseResources has cleared TextBuffer, which is why
            // ReleaseResources reads the properties before it clears the buffer.
            return TextBuffer?.Properties;
        }

        /// <summary>
        /// Detaches the classifier.
        /// </summary>
        private void DetachClassifier()
        {
            if (TagAggregator != null)
            {
                TagAggregator.Dispose();
                TagAggregator = null;
            }
        }

        /// <summary>
        /// Clear the referenced objects.
        /// </summary>
        protected virtual void ReleaseResources()
        {
            VarTag = null;
            ClassTag = null;
            KeywordTag = null;
            MethodTag = null;
            MacroTag = null;
            EnumMemberTag = null;
            NamespaceTag = null;
            BoldTag = null;
            ItalicTag = null;
            CommentTag = null;
            StringTag = null;
            NumberTag = null;
            OperatorTag = null;

            // Must run before TextBuffer is set to null below, because GetProperties reads
            // TextBuffer. Afterwards the entry under Services.TaggerProperty is gone from the
            // buffer's properties.
            PropertyCollection properties = GetProperties();
            properties?.RemoveProperty(Services.TaggerProperty);

            if (TextBuffer != null)
            {
                // Unsubscribing before the field is cleared stops the buffer from calling
                // OnContentTypeChanged on a released tagger.
                TextBuffer.ContentTypeChanged -= OnContentTypeChanged;
                TextBuffer = null;
            }

            VsTextBuffer = null;

            DetachClassifier();

            // Both package events are unhooked, so settings changes and reclassify requests no
            // longer reach this instance.
            Services.Package.Settings.OnSettingsChanged -= OnSettingsChanged;

            Services.Package.OnReclassify -= OnReclassifyRequested;

            ColoredTokens?.Clear();

            ColorMap?.Close();
        }


        public bool IsRefreshing()
        {
            return this.refreshing;
        }

        private void SetRefreshing(bool value)
        {
            refreshing = value;
        }

        public int GetReferenceCount()
        {
            return referenceCount;
        }

        public void SetReferenceCount(int count)
        {
            referenceCount = count;
        }

        #region IAccurateTagger<ColorTag> Members

        /// <summary>
        /// Gets the tags for the tokens whose colors are stored for the lines around the given snapshot spans.
        /// </summary>
        protected IEnumerable<TagSpan<ColorTag>> GetColoredTokenTags(NormalizedSnapshotSpanCollection spans, ITextSnapshot textBufferSnapshot)
        {
            // Created lazily, because only buffers with alternate tagging reach this method.
            if (ColoredTokens == null)
                ColoredTokens = new List<ColoredToken>();

            foreach (SnapshotSpan currentSpan in spans)
            {
                int firstLine = 0;
                int lastLine = 0;
                int tokenCount = 0;

                try
                {
                    firstLine = textBufferSnapshot.GetLineNumberFromPosition(currentSpan.Start.Position);
                    lastLine = currentSpan.End.Position <= currentSpan.Start.Position
                        ? firstLine
                        : textBufferSnapshot.GetLineNumberFromPosition((currentSpan.End - 1).Position);

                    firstLine = Math.Max(0, firstLine - 1);
                    lastLine = Math.Min(textBufferSnapshot.LineCount - 1, lastLine + 1);

                    // The shared list is refilled for each span, and the returned tokens give
                    // their lines relative to firstLine.
                    ColoredTokens.Clear();
                    tokenCount = Services.Package.GetLineRangeTokenColorsFromDb(VsTextBuffer, firstLine, lastLine - firstLine + 1, ColoredTokens);
                }
                catch
                {
                    // A failing line lookup or stored-token query skips only this span; later
                    // spans are still processed.
                    continue;
                }

                if (tokenCount == 0)
                    continue;

                foreach (ColoredToken token in ColoredTokens)
                {
                    int lineNumber = firstLine + token.Line;
                    if (lineNumber < 0 || lineNumber >= textBufferSnapshot.LineCount)
                        continue;

                    int tokenStart = textBufferSnapshot.GetLineFromLineNumber(lineNumber).Start.Position + token.Start;
                    if (token.Length <= 0 || tokenStart < 0 || tokenStart + token.Length > textBufferSnapshot.Length)
                        continue;

                    SnapshotSpan tokenSpan = new SnapshotSpan(textBufferSnapshot, tokenStart, token.Length);
                    // The stored attribute word gives style bits and a color id. A token can get a
                    // bold tag, an italic tag and at most one color tag, and color ids missing
                    // from the switch get style tags only.
                    VAMEF_ColorAttribute colorattr = new VAMEF_ColorAttribute(token.Attr);

                    if (colorattr.Bold)
                        yield return new TagSpan<ColorTag>(tokenSpan, BoldTag);

                    if (colorattr.Italic)
                        yield return new TagSpan<ColorTag>(tokenSpan, ItalicTag);

                    switch (colorattr.ColorID)
                    {
                        case VAColors.C_Keyword:
                            yield return new TagSpan<ColorTag>(tokenSpan, KeywordTag);
                            break;

                        case VAColors.C_Type:
                            yield return new TagSpan<ColorTag>(tokenSpan, ClassTag);
                            break;

                        case VAColors.C_Macro:
                            yield return new TagSpan<ColorTag>(tokenSpan, MacroTag);
                            break;

                        case VAColors.C_Var:
                            yield return new TagSpan<ColorTag>(tokenSpan, VarTag);
                            break;

                        case VAColors.C_Function:
                            yield return new TagSpan<ColorTag>(tokenSpan, MethodTag);
                            break;

                        case VAColors.C_Comment:
                            yield return new TagSpan<ColorTag>(tokenSpan, CommentTag);
                            break;

                        case VAColors.C_Number:
                            yield return new TagSpan<ColorTag>(tokenSpan, NumberTag);
                            break;

                        case VAColors.C_String:
                            yield return new TagSpan<ColorTag>(tokenSpan, StringTag);
                            break;

                        case VAColors.C_Operator:
                            yield return new TagSpan<ColorTag>(tokenSpan, OperatorTag);
                            break;

                        case VAColors.C_EnumMember:
                            yield return new TagSpan<ColorTag>(tokenSpan, EnumMemberTag);
                            break;

                        case VAColors.C_Namespace:
                            yield return new TagSpan<ColorTag>(tokenSpan, NamespaceTag);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Determines whether this tagger instance has a source of tags.
        /// </summary>
        protected virtual bool HasTagSource()
        {
            // A released tagger has no buffer and gets no tags. Otherwise the aggregator or the
            // stored-token path must be available.
            return (TextBuffer != null) && ((TagAggregator != null) || HasAlternateTagging);
        }

        public IEnumerable<ITagSpan<ColorTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            // Synchronous requests cannot be cancelled, so the full tag set is built.
            return GetAllTags(spans, CancellationToken.None);
        }

        internal bool IsSupportedContentType(IContentType contentType)
        {
            if (contentType == null)
                return false;

            // Before IDE version 16 no content type counts as supported, so every classification
            // goes through the name-based check in IsIdentifierType.
            if (Services.Package.Settings.IdeVersion >= 16)
            {
                string type = contentType.TypeName;
                // The type name is lower-cased before matching, so CSharp and csharp both match.
                switch (type.ToLower())
                {
                    case "csharp":
                    case "basic":
                    case "htmlx":
                    case "razor.c#":
                    case "razor.vb":
                    case "html":
                    case "xaml":
                    case "xml":
                    case "css":
                    case "jscript":
                    case "javascript":
                    case "plaintext":
                    case "vbscript":
                        return true;
                }
            }

            return false;
        }

        protected bool IsIdentifierType(IClassificationType classificationType, out bool isUserType)
        {
            isUserType = false;

            // In C++ buffers every classification is a candidate, and GetClassificationTags makes
            // the decision.
            if (IsCppBuffer)
                return true;

            bool isIdentifier;

            // For unsupported types the decision goes by classification name. A name containing
            // identifier in any case is accepted at once. A name containing name is accepted only
            // when ColorMap maps it below Other. Anything else is rejected.
            if (!ContentSupported)
            {
                string type = classificationType.Classification;
                isIdentifier = type.IndexOf("identifier", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!isIdentifier && type.IndexOf("name", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Names that contain "name" but not "identifier" count as identifiers only
                    // when the classification maps below Other.
                    isIdentifier = ColorMap.GetVaTypeForClassificationType(classificationType) < SourceKind.Other;
                }
            }
            else
            {
                isIdentifier = (ColorMap.GetVaTypeForClassificationType(classificationType) < SourceKind.Other);
            }

            // Only non-identifier classifications whose name begins with User Types at position
            // zero are flagged. The caller accepts a classification when either result is true.
            if (!IsCppBuffer && !isIdentifier && classificationType.Classification.IndexOf("User Types") == 0)
                isUserType = true;

            return isIdentifier;
        }

        /// <summary>
        /// Called when a token has been classified.
        /// </summary>
        /// <param name="lineNumber">The line number.</param>
        /// <param name="index">The column of the token.</param>
        /// <param name="lineHash">The hash value of the line text.</param>
        /// <param name="flags">The flags the token was classified with.</param>
        protected virtual void OnClassified(int lineNumber, int index, int lineHash, ClassificationFlags flags)
        {
        }

        /// <summary>
        /// Gets the flags known for a token.
        /// </summary>
        /// <param name="lineNumber">The line number.</param>
        /// <param name="index">The column of the token.</param>
        /// <param name="lineHash">The hash value of the line text.</param>
        /// <returns></returns>
        protected virtual ClassificationFlags GetLineFlags(int lineNumber, int index, int lineHash)
        {
            // The base keeps no per-token memory, so every token is classified in full. Non-None
            // flags returned here make GetClassificationTags skip all further checks for that
            // token.
            return ClassificationFlags.None;
        }

        /// <summary>
        /// Gets the tags for the given flags.
        /// </summary>
        private IEnumerable<ColorTag> GetClassificationTags(ClassificationFlags flags)
        {
            // The style bits are independent of the kind. A token can carry bold, italic and a
            // single kind tag, taken from the bits under KindMask.
            if (flags.HasFlag(ClassificationFlags.Bold))
            {
                yield return BoldTag;
            }

            if (flags.HasFlag(ClassificationFlags.Italic))
            {
                yield return ItalicTag;
            }

            // Only the bits under KindMask choose the color tag. A masked value that matches no
            // case adds no color tag, so the result is style tags only.
            switch (flags & ClassificationFlags.KindMask)
            {
                case ClassificationFlags.Variable:
                    yield return VarTag;
                    break;

                case ClassificationFlags.Class:
                    yield return ClassTag;
                    break;

                case ClassificationFlags.Keyword:
                    yield return KeywordTag;
                    break;

                case ClassificationFlags.Method:
                    yield return MethodTag;
                    break;

                case ClassificationFlags.Macro:
                    yield return MacroTag;
                    break;

                case ClassificationFlags.EnumMember:
                    yield return EnumMemberTag;
                    break;

                case ClassificationFlags.Namespace:
                    yield return NamespaceTag;
                    break;
            }
        }

        // isUserType is set to true for symbols where it is known the user type is desired
        private int GetClassificationTags(List<TagSpan<ColorTag>> tags, IClassificationType classificationType, SnapshotSpan currentSpan, VaSettings settings, bool isUserType, ref string lineCode, ref ITextSnapshotLine currentLine, ref string currentLineText, ref int currentLineTextHashValue)
        {
            try
            {
                // The caller's list is reused for every token, so it is emptied first. lineCode is
                // reset so that a non-null value later means this call read a new line of a C++
                // buffer.
                tags.Clear();
                lineCode = null;

                ITextSnapshotLine line;

                // Optimzation: check to see if there's an existing line span that contains the given snapshot span
                int snapshotStart = currentSpan.Start.Position;
                // The cached line is reused when it contains the span start. Extent excludes the
                // line break, so a start on the break looks the line up again.
                if (currentLine != null && currentLine.Extent.Contains(currentSpan.Start))
                {
                    line = currentLine;
                }
                else
                {
                    line = currentSpan.Snapshot.GetLineFromPosition(snapshotStart);
                }

                if (line == null)
                    return 0;

                int lineStart = line.Start.Position;
                // Column of the token within its line. Example: the line starts at 120 and the
                // span at 135, so tokenColumn is 15; with MaxLineClassifyLength 10 the token gets
                // no tags.
                var tokenColumn = snapshotStart - lineStart;

                if (tokenColumn > settings.MaxLineClassifyLength)
                    return 0;

                // Text, hash and lineCode are computed once per line read. The hash, together with
                // line number and column, is the key passed to GetLineFlags and OnClassified.
                if (currentLine != line)
                {
                    currentLineText = line.GetTextIncludingLineBreak();
                    currentLineTextHashValue = currentLineText.GetHashCode();
                    currentLine = line;

                    if (IsCppBuffer)
                    {
                        lineCode = ClassifierServices.CloseCommentsAndStrings(currentLineText, true);
                    }
                }

                // Flags already known for this token short-circuit everything below, and
                // OnClassified is not called again on that path.
                ClassificationFlags flags = GetLineFlags(line.LineNumber, tokenColumn, currentLineTextHashValue);
                if (flags != ClassificationFlags.None)
                {
                    foreach (var tag in GetClassificationTags(flags))
                    {
                        tags.Add(new TagSpan<ColorTag>(currentSpan, tag));
                    }
                    return tags.Count;
                }

                // For unsupported types vaType starts at Other. It may be recomputed below when
                // there is no stored color.
                SourceKind vaType = ContentSupported ? ColorMap.GetVaTypeForClassificationType(classificationType) : SourceKind.Other;
                // With a supported content type, only classifications that map below Other are
                // recolored. Anything at or above it keeps the editor's own coloring.
                if (ContentSupported && vaType >= SourceKind.Other)
                {
                    tags.Clear();
                    return 0;
                }

                // Preprocessor keywords get the macro tag only when lineCode, the processed text
                // of a newly read C++ line, starts with if or el. On later tokens of a cached line
                // lineCode is null, so they get no tags.
                if (vaType == SourceKind.PreprocessorKeyword)
                {
                    if (lineCode != null)
                    {
                        if (lineCode.StartsWith("if") || lineCode.StartsWith("el"))
                        {
                            flags |= ClassificationFlags.Macro;
                            OnClassified(line.LineNumber, tokenColumn, currentLineTextHashValue, flags);
                            tags.Add(new TagSpan<ColorTag>(currentSpan, MacroTag));
                            return tags.Count;
                        }
                    }

                    tags.Clear();
                    return 0;
                }

                bool isIdentifier = false;
                // Gets the stored color attribute at this column of the line text. ColorID 0, Text
                // or Undefined means there is no stored color; the classification is then mapped
                // through ColorMap, even for unsupported types.
                VAMEF_ColorAttribute colorattr = new VAMEF_ColorAttribute(VsTextBuffer, currentLineText, tokenColumn, 0, (int)ClassificationContext.Editor);
                if (colorattr.ColorID == 0 || colorattr.ColorID == VAColors.C_Text || colorattr.ColorID == VAColors.C_Undefined)
                {
                    // Call to get the VA classification color if text is uncolored
                    vaType = ColorMap.GetVaTypeForClassificationType(classificationType);
                    isIdentifier = vaType < SourceKind.Other;
                }

                // Style tags are added before the kind is known. They stay in the result unless a
                // later step clears the list.
                if (colorattr.Bold)
                {
                    flags |= ClassificationFlags.Bold;
                    tags.Add(new TagSpan<ColorTag>(currentSpan, BoldTag));
                }

                if (colorattr.Italic)
                {
                    flags |= ClassificationFlags.Italic;
                    tags.Add(new TagSpan<ColorTag>(currentSpan, ItalicTag));
                }

                // For non-C++ user types the result is the style tags alone, possibly none, and
                // the caller skips the token when the count is zero.
                if (!IsCppBuffer && isUserType)
                {
                    OnClassified(line.LineNumber, tokenColumn, currentLineTextHashValue, flags);
                    return tags.Count;
                }

                // Tokens stored with the comment color also lose their style tags and produce
                // nothing.
                if (colorattr.ColorID == VAColors.C_Comment)
                {
                    tags.Clear();
                    return 0;
                }

                // A non-null lineCode means this call read a new line. Symbol-table checks run
                // only on later tokens of a line already read, so the first token of each line
                // falls through to the stored-color and classification mapping below.
                if (IsCppBuffer && lineCode == null && CppSymbolTable.IsLoaded())
                {
                    string symbol = currentSpan.GetText();
                    if (CppSymbolTable.IsTypeToken(symbol))
                    {
                        // Type tokens are split by the case of their first character: a lower-case
                        // start gets the keyword tag, anything else the class tag.
                        if (Char.IsLower(symbol[0]))
                        {
                            flags |= ClassificationFlags.Keyword;
                            tags.Add(new TagSpan<ColorTag>(currentSpan, KeywordTag));
                        }
                        else
                        {
                            flags |= ClassificationFlags.Class;
                            tags.Add(new TagSpan<ColorTag>(currentSpan, ClassTag));
                        }
                        OnClassified(line.LineNumber, tokenColumn, currentLineTextHashValue, flags);
                        return tags.Count;
                    }

                    if (CppSymbolTable.IsMacroToken(symbol))
                    {
                        flags |= ClassificationFlags.Macro;
                        tags.Add(new TagSpan<ColorTag>(currentSpan, MacroTag));
                        OnClassified(line.LineNumber, tokenColumn, currentLineTextHashValue, flags);
                        return tags.Count;
                    }

                    if (colorattr.ColorID == 0 || colorattr.ColorID == VAColors.C_Text || colorattr.ColorID == VAColors.C_Undefined)
                    {
                        // Scope inference looks at the nearest non-whitespace character before the
                        // token: a colon gives the macro tag, an opening bracket the class tag,
                        // and anything else ends the backward check. Example: in A::B the token B
                        // follows a colon and is tagged as a macro.
                        if (CppSymbolTable.IsScopeInferenceEnabled())
                        {
                            for (int checkColumn = (tokenColumn - 1); checkColumn >= 0; --checkColumn)
                            {
                                if (Char.IsWhiteSpace(currentLineText[checkColumn]))
                                    continue;

                                if (currentLineText[checkColumn] == ':')
                                {
                                    flags |= ClassificationFlags.Macro;
                                    tags.Add(new TagSpan<ColorTag>(currentSpan, MacroTag));
                                    OnClassified(line.LineNumber, tokenColumn, currentLineTextHashValue, flags);
                                    return tags.Count;
                                }

                                if (currentLineText[checkColumn] != '[')
                                    break;

                                flags |= ClassificationFlags.Class;
                                tags.Add(new TagSpan<ColorTag>(currentSpan, ClassTag));
                                OnClassified(line.LineNumber, tokenColumn, currentLineTextHashValue, flags);
                                return tags.Count;
                            }

                            // When the backward check returns nothing, the nearest non-whitespace
                            // character after the token decides, and an opening parenthesis gives
                            // the method tag. Example: foo (x) tags foo as a method. The line text
                            // includes its line break, which counts as whitespace.
                            for (int checkColumn = (tokenColumn + currentSpan.Length); checkColumn < currentLineText.Length; ++checkColumn)
                            {
                                if (Char.IsWhiteSpace(currentLineText[checkColumn]))
                                    continue;

                                if (currentLineText[checkColumn] != '(')
                                    break;

                                flags |= ClassificationFlags.Method;
                                tags.Add(new TagSpan<ColorTag>(currentSpan, MethodTag));
                                OnClassified(line.LineNumber, tokenColumn, currentLineTextHashValue, flags);
                                return tags.Count;
                            }
                        }
                    }
                }

                // A mapped classification wins over the stored color. The stored-color switch
                // below is reached only when the mapping gives no result, or gives Other or
                // above.
                if (vaType < SourceKind.Other)
                {
                    // The mapping is used when the type is supported, when the mapping already
                    // marked the token as an identifier, or when there is no stored color at all.
                    if (ContentSupported || isIdentifier || (colorattr.ColorID == 0))
                    {
                        // Kinds below Other that are not listed here fall through to the
                        // stored-color switch.
                        switch (vaType)
                        {
                            case SourceKind.Variable:
                                TrackColor(VAColors.C_Var);
                                flags |= ClassificationFlags.Variable;
                                OnClassified(line.LineNumber, tokenColumn, currentLineTextHashValue, flags);
                                tags.Add(new TagSpan<ColorTag>(currentSpan, VarTag));
                                return tags.Count;

                            case SourceKind.Class:
                                TrackColor(VAColors.C_Type);
                                flags |= ClassificationFlags.Class;
                                OnClassified(line.LineNumber, tokenColumn, currentLineTextHashValue, flags);
                                tags.Add(new TagSpan<ColorTag>(currentSpan, ClassTag));
                                return tags.Count;

                            case SourceKind.Method:
                                TrackColor(VAColors.C_Function);
                                flags |= ClassificationFlags.Method;
                                OnClassified(line.LineNumber, tokenColumn, currentLineTextHashValue, flags);
                                tags.Add(new TagSpan<ColorTag>(currentSpan, MethodTag));
                                return tags.Count;

                            case SourceKind.Macro:
                                TrackColor(VAColors.C_Macro);
                                flags |= ClassificationFlags.Macro;
                                OnClassified(line.LineNumber, tokenColumn, currentLineTextHashValue, flags);
                                tags.Add(new TagSpan<ColorTag>(currentSpan, MacroTag));
                                return tags.Count;

                            case SourceKind.EnumMember:
                                TrackColor(VAColors.C_EnumMember);
                                flags |= ClassificationFlags.EnumMember;
                                OnClassified(line.LineNumber, tokenColumn, currentLineTextHashValue, flags);
                                tags.Add(new TagSpan<ColorTag>(currentSpan, EnumMemberTag));
                                return tags.Count;

                            case SourceKind.Namespace:
                                TrackColor(VAColors.C_Namespace);
                                flags |= ClassificationFlags.Namespace;
                                OnClassified(line.LineNumber, tokenColumn, currentLineTextHashValue, flags);
                                tags.Add(new TagSpan<ColorTag>(currentSpan, NamespaceTag));
                                return tags.Count;

                            // Keyword records a flag and tracks the keyword color, but it adds no
                            // color tag. Only bold or italic tags, if any, are returned.
                            case SourceKind.Keyword:
                                flags |= ClassificationFlags.EditorKeyword;
                                OnClassified(line.LineNumber, tokenColumn, currentLineTextHashValue, flags);
                                TrackColor(VAColors.C_Keyword);
                                return tags.Count;

                            // Denary returns only the style tags already collected.
                            case SourceKind.Denary:
                                return tags.Count;
                        }
                    }
                }

                // The stored color decides when the mapping did not. An unlisted color id returns
                // only the style tags, and OnClassified is not called.
                switch (colorattr.ColorID)
                {
                    case VAColors.C_Var:
                        flags |= ClassificationFlags.Variable;
                        OnClassified(line.LineNumber, tokenColumn, currentLineTextHashValue, flags);
                        tags.Add(new TagSpan<ColorTag>(currentSpan, VarTag));
                        return tags.Count;

                    case VAColors.C_Type:
                        flags |= ClassificationFlags.Class;
                        OnClassified(line.LineNumber, tokenColumn, currentLineTextHashValue, flags);
                        tags.Add(new TagSpan<ColorTag>(currentSpan, ClassTag));
                        return tags.Count;

                    case VAColors.C_Function:
                        flags |= ClassificationFlags.Method;
                        OnClassified(line.LineNumber, tokenColumn, currentLineTextHashValue, flags);
                        tags.Add(new TagSpan<ColorTag>(currentSpan, MethodTag));
                        return tags.Count;

                    case VAColors.C_Macro:
                        flags |= ClassificationFlags.Macro;
                        OnClassified(line.LineNumber, tokenColumn, currentLineTextHashValue, flags);
                        tags.Add(new TagSpan<ColorTag>(currentSpan, MacroTag));
                        return tags.Count;

                    case VAColors.C_EnumMember:
                        flags |= ClassificationFlags.EnumMember;
                        OnClassified(line.LineNumber, tokenColumn, currentLineTextHashValue, flags);
                        tags.Add(new TagSpan<ColorTag>(currentSpan, EnumMemberTag));
                        return tags.Count;

                    case VAColors.C_Namespace:
                        flags |= ClassificationFlags.Namespace;
                        OnClassified(line.LineNumber, tokenColumn, currentLineTextHashValue, flags);
                        tags.Add(new TagSpan<ColorTag>(currentSpan, NamespaceTag));
                        return tags.Count;

                    case VAColors.C_Keyword:
                        flags |= ClassificationFlags.Keyword;
                        OnClassified(line.LineNumber, tokenColumn, currentLineTextHashValue, flags);
                        tags.Add(new TagSpan<ColorTag>(currentSpan, KeywordTag));
                        return tags.Count;
                }
            }
            catch (Exception)
            {
            }

            // Reached when no rule matched or an exception was swallowed. The count then reflects
            // whatever tags were added before that point.
            return tags.Count;
        }

        /// <summary>
        /// Gets the atom tags for the classified spans of the buffer.
        /// </summary>
        /// <param name="classifications">The classification tags to check.</param>
        /// <param name="settings">The settings.</param>
        /// <param name="textBufferSnapshot">The snapshot the tags are for.</param>
        /// <param name="cancel">The cancellation token.</param>
        private IEnumerable<TagSpan<ColorTag>> GetAtomTagsForBuffer(IEnumerable<IMappingTagSpan<IClassificationTag>> classifications, VaSettings settings, ITextSnapshot textBufferSnapshot, CancellationToken cancel)
        {
            // Filters out punctuation. Empty atoms are dropped, atoms longer than five characters
            // always pass, and shorter ones pass only when they start with an underscore, letter
            // or digit. Example: :: and -> are dropped, while x and _p pass.
            IEnumerable<SnapshotSpan> EliminatePunctuationSpans(IEnumerable<SnapshotSpan> atoms)
            {
                foreach (var atom in atoms)
                {
                    // Checked for each atom, so a cancelled request stops even in the middle of
                    // one classification's spans.
                    if (cancel.IsCancellationRequested)
                        yield break;

                    if (atom.IsEmpty)
                        continue;

                    if (atom.Length > 5)
                    {
                        yield return atom;
                        continue;
                    }

                    char ch = atom.Start.GetChar();
                    if (ch != '_' && !Char.IsLetterOrDigit(ch))
                        continue;

                    yield return atom;
                }
            }

            if (classifications == null)
                yield break;

            // One list serves every token. Each tag is yielded before GetClassificationTags runs
            // again and clears the list.
            List<TagSpan<ColorTag>> tags = new List<TagSpan<ColorTag>>();

            // The line cache is kept across classifications, which mostly cover one token each, so
            // only the first token of a line reads its line text.
            string lineCode = null;
            ITextSnapshotLine currentLine = null;
            string currentLineText = String.Empty;
            int currentLineTextHashValue = 0;

            foreach (var classification in classifications)
            {
                if (cancel.IsCancellationRequested)
                    yield break;

                // isUserType is set only when IsIdentifierType returns false. So this accepts
                // identifiers and user-type classifications and skips the rest.
                if (!(IsIdentifierType(classification.Tag.ClassificationType, out var isUserType) || isUserType))
                    continue;

                // Each classification span is mapped onto the requested snapshot and may yield
                // several pieces.
                foreach (var currentSpan in EliminatePunctuationSpans(classification.Span.GetSpans(textBufferSnapshot)))
                {
                    if (GetClassificationTags(tags, classification.Tag.ClassificationType, currentSpan, settings, isUserType, ref lineCode, ref currentLine, ref currentLineText, ref currentLineTextHashValue) <= 0)
                    {
                        continue;
                    }

                    foreach (var tag in tags)
                    {
                        yield return tag;
                    }
                }
            }
        }

        /// <summary>
        /// Gets all the tags that intersect the given snapshot spans.
        /// </summary>
        /// <param name="spans">The spans to check for tags.</param>
        /// <param name="cancel">The cancellation token.</param>
        public virtual IEnumerable<ITagSpan<ColorTag>> GetAllTags(NormalizedSnapshotSpanCollection spans, CancellationToken cancel)
        {
            // The guards run in order, and any failure yields nothing: a call already in progress,
            // no tag source, no spans, an empty first span, disabled coloring settings, or a
            // snapshot above the size limit.
            if (IsTagging)
            {
                yield break;
            }

            if (!HasTagSource())
            {
                yield break;
            }

            if (spans.Count == 0)
            {
                yield break;
            }

            // The first span's snapshot is used for all spans; a normalized collection holds spans
            // of a single snapshot.
            SnapshotSpan currentSpan = spans[0];
            if (currentSpan.IsEmpty)
            {
                yield break;
            }

            VaSettings settings = Services.Package.Settings;

            if (!settings.VaEnabled || !settings.ActiveSyntaxColoring || !settings.ColorSourceWindows)
            {
                yield break;
            }

            ITextSnapshot textBufferSnapshot = currentSpan.Snapshot;

            // Example: with a limit of 100000, a 150000-character snapshot gets no tags. A limit
            // of 0 means no limit.
            if (MaxSnapshotLength > 0 && textBufferSnapshot.Length > MaxSnapshotLength)
            {
                yield break;
            }

            try
            {
                // Set inside try, so the finally block clears it when the enumeration completes or
                // the consumer disposes the enumerator early.
                IsTagging = true;

                if (TagAggregator != null)
                {
                    int tagCount = 0;
                    foreach (var tagSpan in GetAtomTagsForBuffer(TagAggregator.GetTags(spans), settings, textBufferSnapshot, cancel))
                    {
                        ++tagCount;
                        yield return tagSpan;
                    }

                    // Any aggregator tag ends the request. Stored token colors are a fallback,
                    // used only when the aggregator is absent or produced no tags.
                    if (tagCount > 0)
                        yield break;
                }

                if (HasAlternateTagging)
                {
                    foreach (var tagSpan in GetColoredTokenTags(spans, textBufferSnapshot))
                    {
                        yield return tagSpan;
                    }
                }
            }
            finally
            {
                IsTagging = false;
            }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // Resources are released only when the decrement lands exactly on zero. Example: with
            // a count of 2 the first Dispose leaves 1, and the second releases.
            int count = GetReferenceCount();
            SetReferenceCount(count - 1);

            if (GetReferenceCount() == 0)
                ReleaseResources();
        }

        #endregion

        protected virtual void OnReclassifyRequested(object sender, ReclassifyEventArgs e)
        {
            // Requests for other buffers are ignored; the match is by adapter reference.
            if (TextBuffer != null && e.VsTextBuffer == VsTextBuffer)
            {
                RaiseTagsChangedForSnapshot(TextBuffer.CurrentSnapshot);
            }
        }

        protected virtual void OnSettingsChanged(object sender, EventArgs e)
        {
            // This default stays when the storage is missing, the font is not listed or reading it
            // fails. In those cases ItalicTag can switch back to the default name.
            string italicTypeName = "vax_type_italic";

            ThreadHelper.ThrowIfNotOnUIThread();

            try
            {
                IVsFontAndColorStorage storage = (IVsFontAndColorStorage)Package.GetGlobalService(typeof(SVsFontAndColorStorage));
                if (storage != null)
                {
                    Guid textEditorCategory = new Guid("A27B4E24-A735-4d1d-B8E7-9716E1E3D8E0");
                    // The font and color category named by this GUID is opened read-only with
                    // defaults loaded, and it is closed only when opening succeeded.
                    if (storage.OpenCategory(ref textEditorCategory, (uint)(__FCSTORAGEFLAGS.FCSF_READONLY | __FCSTORAGEFLAGS.FCSF_LOADDEFAULTS)) == VSConstants.S_OK)
                    {
                        LOGFONTW[] logFont = null;
                        FontInfo[] fontInfo = new FontInfo[1];
                        if (storage.GetFont(logFont, fontInfo) == VSConstants.S_OK)
                        {
                            // Each listed face name selects its own italic classification type
                            // name; any other face keeps the default.
                            switch (fontInfo[0].bstrFaceName)
                            {
                                case "Cascadia Mono":
                                    italicTypeName = "vax_type_italic_cascadia_mono";
                                    break;
                                case "Cascadia Mono ExtraLight":
                                    italicTypeName = "vax_type_italic_cascadia_mono_extralight";
                                    break;
                                case "Cascadia Mono Light":
                                    italicTypeName = "vax_type_italic_cascadia_mono_light";
                                    break;
                                case "Cascadia Mono SemiBold":
                                    italicTypeName = "vax_type_italic_cascadia_mono_semibold";
                                    break;
                                case "Cascadia Mono SemiLight":
                                    italicTypeName = "vax_type_italic_cascadia_mono_semilight";
                                    break;
                                case "Cascadia Code":
                                    italicTypeName = "vax_type_italic_cascadia_code";
                                    break;
                                case "Cascadia Code ExtraLight":
                                    italicTypeName = "vax_type_italic_cascadia_code_extralight";
                                    break;
                                case "Cascadia Code Light":
                                    italicTypeName = "vax_type_italic_cascadia_code_light";
                                    break;
                                case "Cascadia Code SemiBold":
                                    italicTypeName = "vax_type_italic_cascadia_code_semibold";
                                    break;
                                case "Cascadia Code SemiLight":
                                    italicTypeName = "vax_type_italic_cascadia_code_semilight";
                                    break;
                                case "Cascadia Mono PL":
                                    italicTypeName = "vax_type_italic_cascadia_mono_pl";
                                    break;
                                case "Cascadia Mono PL ExtraLight":
                                    italicTypeName = "vax_type_italic_cascadia_mono_pl_extralight";
                                    break;
                                case "Cascadia Mono PL Light":
                                    italicTypeName = "vax_type_italic_cascadia_mono_pl_light";
                                    break;
                                case "Cascadia Mono PL SemiBold":
                                    italicTypeName = "vax_type_italic_cascadia_mono_pl_semibold";
                                    break;
                                case "Cascadia Mono PL SemiLight":
                                    italicTypeName = "vax_type_italic_cascadia_mono_pl_semilight";
                                    break;
                                case "Cascadia Code PL":
                                    italicTypeName = "vax_type_italic_cascadia_code_pl";
                                    break;
                                case "Cascadia Code PL ExtraLight":
                                    italicTypeName = "vax_type_italic_cascadia_code_pl_extralight";
                                    break;
                                case "Cascadia Code PL Light":
                                    italicTypeName = "vax_type_italic_cascadia_code_pl_light";
                                    break;
                                case "Cascadia Code PL SemiBold":
                                    italicTypeName = "vax_type_italic_cascadia_code_pl_semibold";
                                    break;
                                case "Cascadia Code PL SemiLight":
                                    italicTypeName = "vax_type_italic_cascadia_code_pl_semilight";
                                    break;
                            }
                        }

                        storage.CloseCategory();
                    }
                }
            }
            catch (Exception)
            {
            }

            // The tag is recreated only when the name changed, so repeated settings events with
            // the same font reuse the existing tag.
            if (ItalicTypeName != italicTypeName)
            {
                ItalicTypeName = italicTypeName;
                ItalicTag = Services.CreateClassificationTag(ItalicTypeName);
            }

            // Tags are invalidated for the whole snapshot even when the italic name is unchanged,
            // because GetAllTags rereads the enable settings on every request.
            if (TextBuffer != null)
            {
                RaiseTagsChangedForSnapshot(TextBuffer.CurrentSnapshot);
            }
        }

        protected void RaiseTagsChanged(SnapshotSpan span)
        {
            TagsChanged?.Invoke(this, new SnapshotSpanEventArgs(span));
        }

        protected void RaiseTagsChangedForSnapshot(ITextSnapshot snapshot)
        {
            // Covers positions 0 to Length, so every tag in the buffer is requested again.
            RaiseTagsChanged(new SnapshotSpan(snapshot, 0, snapshot.Length));
        }

        internal static void AppendClassificationPath(IClassificationType classificationType, StringBuilder log)
        {
            // Entries are separated by semicolons, and each base type is appended depth-first
            // after its derived type. Example: A with base B, whose base is C, gives A;B;C, with a
            // leading semicolon when log already has text. A base reached through two paths
            // appears twice.
            if (log.Length > 0)
                log.Append(';');

            log.Append(classificationType.Classification);

            if (classificationType.BaseTypes != null)
            {
                foreach (var baseType in classificationType.BaseTypes)
                {
                    AppendClassificationPath(baseType, log);
                }
            }
        }

        internal static void TrackColor(VAColors color)
        {
        }
    }
}
