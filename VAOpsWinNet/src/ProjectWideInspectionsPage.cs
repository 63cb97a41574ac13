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
    /// Interaction logic for ProjectWideInspectionsPage.xaml
    /// Inherits from PageControl to provide WPF page functionality.
    /// </summary>
    [PageClass("Project-Wide", PageClassKind.GUI)]
    public partial class ProjectWideInspectionsPage : PageControl
    {
        /// <summary>
        /// Stays null until the service supplies content; OnActiveChanged uses null to decide
        /// between creating the page and forwarding activation, and PageCleanup resets it so the
        /// next activation creates a fresh one.
        /// </summary>
        private VAOpsWPF.VaOpsPage? _page;

        /// <summary>
        /// Constructor for the Project-Wide Inspections page
        /// </summary>
        public ProjectWideInspectionsPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initializes the page lazily, retrying while the page elements are not ready yet
        /// </summary>
        private void InitPage()
        {
            // The retry timer and the closure hold only a weak reference, so a pending retry does
            // not keep a closed page alive; once the target is collected the attempt returns -1
            // and stops.
            var weakThis = new WeakRef<ProjectWideInspectionsPage>(this, false);

            // Returns 1 when the page was created, -1 when it can't be created anymore, 0 to retry later
            Func<int> tryCreatePage = () =>
            {
                // Use the CodeInspectionsPageService to create page instances
                var pageService = Utils.ImportService<ICodeInspectionsPageService>();
                // A missing service or an unloaded package counts as "not ready" and falls through
                // to 0, so the timer keeps trying.
                if (pageService != null && pageService.EnsurePackageLoaded())
                {
                    if (!weakThis.TryGetTarget(out var target))
                        return -1;
                    // A page not attached to any window has been closed or not yet hosted;
                    // returning -1 ends retries instead of building content nobody will show.
                    if (Window.GetWindow(target) == null)
                        return -1;

                    target._page = pageService.CreateProjectWidePage();
                    if (target._page != null)
                    {
                        // Content is placed before the loaded notification so the inner page sees
                        // itself inside the visual tree.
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
                                // The Loaded handler holds the inner page weakly, so content that
                                // never loads does not keep that page reachable through the
                                // element.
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
                            // Re-enables the page that was disabled while retries were pending;
                            // success is only reported when the content is a FrameworkElement.
                            target.IsEnabled = true;
                            return 1;
                        }
                    }
                }
                // Also reached when the service returns no page or non-element content, so those
                // cases are retried too.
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
                        // Post-increment makes the first tick use 0; retries give up after 100
                        // attempts, about 20 seconds at 200 ms each, leaving the page disabled.
                        if (trials++ >= 100 || tryCreatePage() != 0)
                        {
                            // Stop the timer if we've exceeded max trials or page was created
                            if (s is DispatcherTimer t)
                            {
                                t.Stop();
                                // Detaching the handler drops the timer's reference to the closure
                                // and, through it, the weak references.
                                t.Tick -= onTick;
                            }
                        }
                    }
                    catch { }
                };

                // The timer starts on construction, and the dispatcher keeps it alive while it
                // runs, so no field is needed. Background priority lets layout and loading finish
                // before each attempt.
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

            // Content is created on first activation rather than in the constructor; later
            // activations only forward the event.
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
            // Changes are applied only when the dialog closes with a positive result; cancel skips
            // this.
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
            // Clearing the field makes the next activation build new content.
            _page = null;
        }
    }
}
