using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.VisualStudio.ComponentModelHost;
using VAOpsWinNet.CodeInspections;

namespace VAOpsWinNet
{
    /// <summary>
    /// Interaction logic for CheckerSetsPage.xaml
    /// Inherits from PageControl to provide WPF page functionality.
    /// </summary>
    [PageClass("Checker Sets", PageClassKind.GUI)]
    public partial class CheckerSetsPage : PageControl
    {
        /// <summary>
        /// Stays null until the service supplies content; OnActiveChanged uses null to choose
        /// between creating the page and forwarding activation, and PageCleanup resets it.
        /// </summary>
        private VAOpsWPF.VaOpsPage? _page;

        /// <summary>
        /// Constructor for the Checker Sets page
        /// </summary>
        public CheckerSetsPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initializes the page lazily, retrying while the page elements are not ready yet
        /// </summary>
        private void InitPage()
        {
            // Retries hold this page only weakly, so a pending timer does not keep a closed page
            // alive; a collected target returns -1 and stops retrying.
            var weakThis = new WeakRef<CheckerSetsPage>(this, false);

            // Returns 1 when the page was created, -1 when it can't be created anymore, 0 to retry later
            Func<int> tryCreatePage = () =>
            {
                // Use the CodeInspectionsPageService to create page instances
                var pageService = Utils.ImportService<ICodeInspectionsPageService>();
                // A missing service or an unloaded package is treated as "not ready" and returns 0
                // so the timer tries again.
                if (pageService != null && pageService.EnsurePackageLoaded())
                {
                    if (!weakThis.TryGetTarget(out var target))
                        return -1;
                    // Without a host window the page is gone or not yet shown; -1 ends retries
                    // rather than creating unseen content.
                    if (Window.GetWindow(target) == null)
                        return -1;

                    target._page = pageService.CreateCheckerSetsPage();
                    if (target._page != null)
                    {
                        // Content is assigned before the loaded notification so the inner page is
                        // already in the visual tree.
                        target.contentControl.Content = target._page.Content;
                        // Call the WPF page's own loaded event if content is already loaded, otherwise wait for Loaded event
                        if (target._page.Content is FrameworkElement element)
                        {
                            if (element.IsLoaded)
                            {
                                target._page.WPFDialogPageLoaded();
                            }
                            else
                            {
                                // The Loaded handler references the inner page weakly so an
                                // element that never loads does not keep it reachable.
                                var weakPage = new WeakRef<VAOpsWPF.VaOpsPage>(target._page, false);
                                RoutedEventHandler? onLoaded = null;
                                onLoaded = (sender, e) =>
                                {
                                    // Unsubscribe to prevent repeated calls
                                    if (sender is FrameworkElement fe)
                                        fe.Loaded -= onLoaded;
                                    if (weakPage.TryGetTarget(out var page))
                                        page.WPFDialogPageLoaded();
                                };
                                element.Loaded += onLoaded;
                            }
                            // Undoes the disabling done while retries were pending; only
                            // FrameworkElement content counts as success.
                            target.IsEnabled = true;
                            return 1;
                        }
                    }
                }
                // Also returned when the service yields no page or non-element content, which
                // keeps retries going.
                return 0;
            };

            if (tryCreatePage() == 0)
            {
                // Page elements not ready yet (tab just created); retry shortly
                this.IsEnabled = false;
                int trials = 0;
                EventHandler? onTick = null;
                onTick = (s, e) =>
                {
                    try
                    {
                        // The first tick sees 0; after 100 attempts, roughly 20 seconds at 200 ms,
                        // retries stop and the page stays disabled.
                        if (trials++ >= 100 || tryCreatePage() != 0)
                        {
                            // Stop the timer if we've exceeded max trials or page was created
                            if (s is DispatcherTimer t)
                            {
                                t.Stop();
                                // Removing the handler releases the closure that the timer would
                                // otherwise hold.
                                t.Tick -= onTick;
                            }
                        }
                    }
                    catch { }
                };

                // Runs as soon as it is constructed and is kept alive by the dispatcher while
                // active; Background priority lets pending layout and loading run first.
                new DispatcherTimer(TimeSpan.FromMilliseconds(200), DispatcherPriority.Background, onTick, this.Dispatcher);
            }
        }

        /// <summary>
        /// Called when the page becomes active
        /// </summary>
        /// <param name="newValue"></param>
        protected override void OnActiveChanged(bool newValue)
        {
            base.OnActiveChanged(newValue);
            if (OptionsControl.TryGet(out OptionsControl oc))
                oc.Splitter.ShowsPreview = newValue;

            // The first activation creates content; later ones only forward activation.
            if (newValue && _page == null)
            {
                InitPage();
            }
            else if (newValue)
            {
                _page!.OnPageActivated(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Creates the page object model - required by PageControl but not used for WPF pages
        /// </summary>
        /// <returns>null - WPF pages don't use object models</returns>
        protected override PageObjectModel CreateObjectModel() => null!;

        /// <summary>
        /// Page setup - required by PageControl
        /// </summary>
        internal override void PageSetup(OptionsDataContext odc)
        {}

        /// <summary>
        /// Called when dialog is closed
        /// </summary>
        /// <param name="result">Dialog result</param>
        internal override void DialogClosed(bool result)
        {
            base.DialogClosed(result);
            // Apply runs only for a positive dialog result.
            if (result)
                _page?.OnPageApply(this, EventArgs.Empty);
        }

        /// <summary>
        /// Cleanup when page is closed
        /// </summary>
        internal override void PageCleanup()
        {
            base.PageCleanup();
            _page?.OnPageCleanup(this, EventArgs.Empty);
            // Resetting the field forces fresh content on the next activation.
            _page = null;
        }
    }
}
