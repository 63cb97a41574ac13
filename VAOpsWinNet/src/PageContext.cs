/*
 * Maps options page names to pages and their indexes, and builds one cached PageContext per page
 * name by scanning this assembly for PageClassAttribute. PageNames keeps the display order, turns
 * legacy names into current ones and converts between names and indexes; the last active page is
 * stored in the registry as such an index. PageContext.Load must run before page controls exist:
 * it creates a fresh control for every context that has a GUI type, and Unload tears them down
 * again. All lookups go through one lazily built dictionary keyed by page name.
 */
using Microsoft.VisualStudio.ComponentModelHost;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace VAOpsWinNet
{
    /// <summary>
    /// Page names that represent valid options pages.
    /// </summary>
    [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
    public static class PageNames
    {
        public const string Editor = nameof(Editor);
        public const string Coloring = nameof(Coloring);
        public const string Underlining = nameof(Underlining);
        public const string Highlighting = nameof(Highlighting);
        public const string FloatingElements = "Floating Elements";
        public const string SmartSelect = "Smart Select";
        public const string Display = nameof(Display);
        public const string Mouse = nameof(Mouse);
        public const string Navigation = nameof(Navigation);
        public const string Goto = nameof(Goto);
        public const string SourceLinks = "Source Links";
        public const string VAHashtags = "VA Hashtags";
        public const string Suggestions = nameof(Suggestions);
        public const string EnhancedListboxes = "Enhanced Listboxes";
        public const string Projects = nameof(Projects);
        public const string ProjectsAndFiles = "Projects and Files";
        public const string CppDirectories = "C/C++ Directories";
        public const string CodeGeneration = "Code Generation";
        public const string CodeInspection = "Code Inspection";
        public const string ProjectWideCodeInspection = "Project-Wide";
        public const string PerFileCodeInspection = "Per-File";
        public const string CheckerSets = "Checker Sets";
        public const string VAIntelligence = "VA Intelligence";
        public const string DebugAssistance = "Debug Assistance";
        public const string GamesAndGPUs = "Games & GPUs";
        public const string Advanced = nameof(Advanced);
        public const string Performance = nameof(Performance);
        public const string LoggingAndRecovery = "Logging and Recovery";
        public const string Startup = nameof(Startup);
        public const string SystemInfo = "System Info";

        /// <summary>
        /// ValidNames is built from whatever Props.GetValuesForType returns for this class, so
        /// lookups are exact and case-sensitive.
        /// </summary>
        public static bool Contains(string pageName) => ValidNames.Contains(pageName);

        /// <summary>
        /// Returns null if page does not have the attribute, or is invalid.
        /// </summary>
        public static string GetForType(Type type)
        {
            // GetFromType is used here only to read the page name, so callers get null both for
            // types with no attribute and when the pattern match fails.
            return (PageClassAttribute.GetFromType(type) is PageClassAttribute pca)
                ? pca.PageName
                : default;
        }

        /// <summary>
        /// Display order of the pages; a page's position here is the index stored as "LastPage".
        /// Navigation, Projects, Code Inspection and Advanced are not listed, so they have no index
        /// of their own.
        /// </summary>
        private static readonly string[] _orderedPagesAll = new[]
        {
            Coloring,
            Highlighting,
            Underlining,
            Display,
            Editor,
            SmartSelect,
            EnhancedListboxes,
            Suggestions,
            Goto,
            CodeGeneration,
            ProjectWideCodeInspection,
            PerFileCodeInspection,
            CheckerSets,
            VAIntelligence,
            FloatingElements,
            Mouse,
            SourceLinks,
            VAHashtags,
            ProjectsAndFiles,
            GamesAndGPUs,
            DebugAssistance,
            CppDirectories,
            Performance,
            Startup,
            SystemInfo,
            LoggingAndRecovery,
        };

        /// <summary>
        /// Same order without the Project-Wide page, so every later page moves down one: Per-File
        /// is 11 in the full list and 10 here.
        /// </summary>
        private static readonly string[] _orderedPagesNoProjectWide =
            _orderedPagesAll.Where(p => p != ProjectWideCodeInspection).ToArray();

        private static string[] OrderedPages
        {
            get
            {
                // The list depends on the IDE version, so a stored index means different pages
                // under different versions.
                return (Utils.IdeVersion < 14) ? _orderedPagesNoProjectWide : _orderedPagesAll;
            }
        }

        /// <summary>
        /// Any out-of-range index, such as the -1 that Array.IndexOf returns for an unknown name,
        /// falls back to 0, the Coloring page.
        /// </summary>
        private static int FixIndex(int index)
        {
            if (index < 0 || index >= OrderedPages.Length)
                index = 0;

            return index;
        }

        public static string FromPageIndex(int index)
        {
            // Never throws for a bad index: FromPageIndex(99) returns Coloring.
            return OrderedPages[FixIndex(index)];
        }

        /// <summary>
        /// Solution Explorer and Solution persistence use old page names. Convert them to new names.
        /// </summary>
        public static void NormalizePageName(ref string name)
        {
            // Null stays null, and a name not matched by any case below is kept as trimmed.
            name = name?.Trim();
            switch (name)
            {
                case "Coloring and Attributes":
                    name = Coloring;
                    break;
                case "Floating Buttons and Icons":
                    name = FloatingElements;
                    break;
                case "Game Development":
                    name = GamesAndGPUs;
                    break;
                // The plain Code Inspection name is taken to mean the Per-File page.
                case CodeInspection:
                    name = PerFileCodeInspection;
                    break;
                case "Project-Wide Code Inspection":
                    name = ProjectWideCodeInspection;
                    break;
            }
        }

        public static int ToPageIndex(string name)
        {
            // Legacy names are converted first, so " Game Development " gives the index of Games &
            // GPUs (19 in the full list).
            NormalizePageName(ref name);
            return FixIndex(Array.IndexOf(OrderedPages, name));
        }

        public static HashSet<string> ValidNames { get; } =
            new HashSet<string>(Props.GetValuesForType(typeof(PageNames)));

    }

    public class PageContext
    {
        #region Private fields

        /// <summary>
        /// Built on first access by Collect, so the assembly scan runs at most once per process.
        /// </summary>
        private static readonly Lazy<Dictionary<string, PageContext>> _cache;
        /// <summary>
        /// Null or empty means "not known yet"; the LastActiveOptionsPage getter then reads the
        /// registry.
        /// </summary>
        private static string _lastActivePage = default;

        #endregion

        public static bool IsLoaded { get; private set; }

        public readonly string PageName;
        public string HtmlHelpDir;
        public Type PageType;
        public Type ConstantsType;
        /// <summary>
        /// Set by Load and cleared by Unload; null while the options pages are not loaded.
        /// </summary>
        public PageControl PageContent;
        /// <summary>
        /// Set to false for each context during Collect.
        /// </summary>
        public bool ContentFinalized;

        static PageContext()
        {
            // Collect runs only when _cache.Value is first read.
            _cache = new Lazy<Dictionary<string, PageContext>>(Collect);
        }

        public static void Unload()
        {
            try
            {
                // If the cache was never built, no page control exists, so building it here just
                // to clean up is not needed.
                if (_cache.IsValueCreated)
                {
                    foreach (var pc in _cache.Value.Values)
                    {
                        if (pc.PageContent is object)
                        {
                            pc.PageContent.PageCleanupInternal();
                            pc.PageContent = default; // So new ones will be created on Load
                        }
                    }
                }
            }
            finally
            {
                // In finally so that IsLoaded becomes false even when a page's cleanup throws.
                IsLoaded = false;
            }
        }

        /// <summary>
        /// Emulates constructor ordering from old code.
        /// </summary>
        public static void Load(OptionsDataContext odc)
        {
            // Clearing first makes the getter fall back to the registry unless the data context
            // supplies an override.
            _lastActivePage = null; // resets
            odc.GetActivePageOverride(ref _lastActivePage);

            // Set before the controls are built, so their constructors already see IsLoaded as
            // true.
            IsLoaded = true;
            foreach (var kvp in _cache.Value)
            {
                if (kvp.Value.PageType is object)
                {
                    // A control left over from an earlier Load without Unload is cleaned up before
                    // it is replaced.
                    kvp.Value.PageContent?.PageCleanupInternal();
                    // Needs a public parameterless constructor; a GUI type that is not a
                    // PageControl leaves PageContent null through the as cast.
                    kvp.Value.PageContent = Activator.CreateInstance(kvp.Value.PageType) as PageControl;
                }
            }
        }

        private static Dictionary<string, PageContext> Collect()
        {
            var dict = new Dictionary<string, PageContext>();
            foreach (var t in typeof(PageContext).Assembly.GetTypes())
            {
                if (PageClassAttribute.GetFromType(t) is PageClassAttribute pca)
                {
                    // Several types can name the same page, for example a constants class and a
                    // GUI class; they share one context.
                    if (!dict.TryGetValue(pca.PageName, out PageContext pc))
                        dict[pca.PageName] = pc = new PageContext(pca.PageName);

                    pc.ContentFinalized = false; // So it is rebuilt in any caller of FinalizeContent
                    // If more than one type of the same kind names a page, the last one found in
                    // the scan wins.
                    if (pca.RelationKind == PageClassKind.Constants)
                        pc.ConstantsType = t;
                    else if (pca.RelationKind == PageClassKind.GUI)
                    {
                        try { pc.PageType = t; } catch (Exception) { }
                    }
                }
            }
            return dict;
        }

        public PageContext(string name)
        {
            PageName = name;
            // HtmlHelpDir holds whatever TryGetFromPageName puts in the out argument.
            OptionsHelp.TryGetFromPageName(name, out HtmlHelpDir);
        }

        public static string LastActiveOptionsPage
        {
            get
            {
                if (string.IsNullOrEmpty(_lastActivePage))
                {
                    // The registry holds an index, not a name; FromPageIndex maps a bad index to
                    // Coloring.
                    if (Utils.TryGetRegistryValue(Utils.VAOpsRegKey,
                        "LastPage", out int pageIndex))
                    {
                        _lastActivePage = PageNames.FromPageIndex(pageIndex);
                    }

                    // Editor is the default when there is no registry value.
                    if (string.IsNullOrEmpty(_lastActivePage))
                        _lastActivePage = PageNames.Editor;
                }

                return _lastActivePage;
            }

            set
            {
                // No change is stored when the value is unchanged or while Utils.IsASTActive is
                // true.
                if (_lastActivePage != value && !Utils.IsASTActive)
                {
                    _lastActivePage = value;
                    // A name not in the ordered list is stored as index 0, so it comes back as
                    // Coloring.
                    var index = PageNames.ToPageIndex(_lastActivePage);
                    if (index >= 0)
                        Utils.SetRegistryValue(Utils.VAOpsRegKey, "LastPage", index);
                }
            }
        }

        /// <summary>
        /// Passes ConstantsType as it is, even when no constants class was found for this page.
        /// </summary>
        public List<string> DefaultConstants => Props.GetValuesForType(ConstantsType);

        public bool IsLastActive => string.Equals(PageName, LastActiveOptionsPage);

        /// <summary>
        /// Reads the shared static last-active page; the instance it is called on does not matter.
        /// </summary>
        public PageContext GetLastActive(bool assertFailure = true) => GetByName(LastActiveOptionsPage, assertFailure);

        public static IEnumerable<PageContext> Instances => _cache.Value.Values;
        public static IEnumerable<string> Names => _cache.Value.Keys;

        public static bool TryGetByName(string pageName, out PageContext data) => _cache.Value.TryGetValue(pageName, out data);

        public static PageContext GetByName(string pageName, bool assertFailure = true)
        {
            return TryGetByName(pageName, out PageContext data) ? data : default;
        }

        public static bool TryGetPageInstance<T>(out T page) where T : PageControl
        {
            if (TryGetForType(typeof(T), out PageContext pc))
            {
                page = pc.PageContent as T;
                // False both when the context has no control yet and when its control is not a T.
                return page is object;
            }

            page = default;
            return false;
        }

        public static bool TryGetForType(Type type, out PageContext data)
        {
            // Types without a PageClassAttribute, or with an empty page name, give no context.
            if (PageNames.GetForType(type) is string pageName && !string.IsNullOrEmpty(pageName))
                return _cache.Value.TryGetValue(pageName, out data);
            data = default;
            return false;
        }

        /// <summary>
        /// Returns the context for the page name, creating and caching it if missing.
        /// </summary>
        public static PageContext GetOrCreate(string pageName)
        {
            // A context made here has no page or constants type, so Load creates no control for
            // it.
            if (!_cache.Value.TryGetValue(pageName, out PageContext data))
                _cache.Value[pageName] = data = new PageContext(pageName);

            return data;
        }

    }
}
