/*
 * Runs an options dialog that hosts every page control at once and shows only the one selected in
 * a tree, with a debounced search box that filters the tree and highlights matches on the visible
 * page. It creates the hosting window, using a themed custom-chrome window loaded by reflection
 * when the IDE version and theme call for it. It tracks a single hover or focus popup and closes
 * it from a polling timer or from native window messages. Once the HWND exists, a window hook
 * feeds messages into WindowProc, which handles size-grip hit testing and DPI changes and starts
 * teardown on WM_DESTROY. After teardown sets _destroyed, every handler returns early, and a
 * static weak reference lets NavigateToPage reach the live instance.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Documents;  // Hyperlink, AdornerDecorator
using System.Windows.Interop;    // HwndSource
using System.Windows.Threading;
using System.Windows.Automation.Peers;
using System.Reflection;
using VaWPFTheming;

namespace VAOpsWinNet
{
    public partial class OptionsControl : UserControl, IWindowHook
    {
        /// <summary>
        /// Weakly holds the most recently constructed instance, so static callers can reach it
        /// without keeping a closed dialog alive; each constructor call replaces it.
        /// </summary>
        static WeakRef<OptionsControl> _current;

        /// <summary>
        /// Position changes and middle-button presses on the non-client frame both close the popup
        /// in WindowProc.
        /// </summary>
        const int WM_WINDOWPOSCHANGED = 0x0047;
        const int WM_NCMBUTTONDOWN = 0x00A7;

        /// <summary>
        /// Created on the first OpenPopup and reused afterwards; it polls while a popup is open,
        /// and _popupWatch measures time since pointer or focus last rested on the popup or its
        /// target.
        /// </summary>
        DispatcherTimer _popupTimer;
        DispatcherTimer _searchTimer;
        Stopwatch       _popupWatch;
        /// <summary>
        /// Loaded in Wnd_SourceInitialized and saved during OnWindowDestroy under the "WPF_Options"
        /// key.
        /// </summary>
        VAWindowPlacement _wp;

        /// <summary>
        /// The hook exists only after SourceInitialized; _destroyed becomes true at the end of
        /// teardown and turns the handlers into no-ops.
        /// </summary>
        WindowHook _hook;
        bool _destroyed;

        public TextBox SearchBox => searchBox.SearchTextBox;
        public TreeView PagesTree => tree.View;
        public PageControl ActivePage { get; private set; }

        /// <summary>
        /// OpenPopup overwrites these; ClosePopup empties the popup but leaves these references set
        /// until teardown.
        /// </summary>
        public Popup Popup { get; internal set; }
        public FrameworkElement PopupTarget { get; internal set; }
        public PopupTrigger PopupTrigger { get; internal set; }

        /// <summary>
        /// True only when the tracked popup is open and was opened for exactly this element, so
        /// another target or a closed popup both yield false.
        /// </summary>
        public bool IsPopupValid(FrameworkElement target)
        {
            return Popup != null && Popup.IsOpen && PopupTarget != null && PopupTarget == target;
        }

        /// <summary>
        /// Requires _popupTimer to exist, which OpenPopup guarantees before calling; for example,
        /// 0.100 gives a tick every 100 ms, and the stopwatch restarts from zero.
        /// </summary>
        public void ResetPopupTimer(double intervalSeconds)
        {
            _popupWatch = Stopwatch.StartNew();
            _popupTimer.Interval = TimeSpan.FromSeconds(intervalSeconds);
            _popupTimer.Start();
        }

        public void OpenPopup(Popup popup, FrameworkElement target)
        {
            if (_destroyed)
                return;

            Popup = popup;
            PopupTarget = target;
            // Mouse-over takes precedence over keyboard focus when recording why the popup opened;
            // a null target or neither condition gives Unknown.
            if (target == null)
                PopupTrigger = PopupTrigger.Unknown;
            else
                PopupTrigger = target.IsMouseOver ? PopupTrigger.MouseOver : (target.IsKeyboardFocusWithin ? PopupTrigger.KeyboardFocus : PopupTrigger.Unknown);

            if (!popup.IsOpen)
                popup.IsOpen = true;

            // The timer is built once and survives across popups until teardown.
            if (_popupTimer == null)
            {
                _popupTimer = new DispatcherTimer();
                _popupTimer.Tick += PopupTimer_Tick;
            }

            ResetPopupTimer(0.100);
        }

        /// <summary>
        /// While the pointer is over the popup or target, or the target holds keyboard focus, the
        /// stopwatch restarts, so the close delay counts from the last moment of interest.
        /// </summary>
        void PopupTimer_Tick(object sender, EventArgs e)
        {
            if (_destroyed)
                return;

            if (Popup != null && Popup.IsOpen && PopupTarget != null)
            {
                bool overPopup =  Utils.IsMouseOverPopup(Popup);
                bool overTarget = Utils.IsMouseOverElement(PopupTarget);
                bool focused =    PopupTarget.IsKeyboardFocusWithin;
                if (overPopup || overTarget || focused)
                {
                    _popupWatch.Restart();
                    return;
                }
            }

            // close popup after a delay, sooner while the mouse is over the pages tree
            if (_popupWatch.ElapsedMilliseconds > 1000 || (_popupWatch.ElapsedMilliseconds > 200 && PagesTree.IsMouseOver))
            {
                // Example with 100 ms ticks: a popup left alone closes on the first tick past 1000
                // ms, roughly 1.1 s, but if the pointer moves onto the pages tree it closes on the
                // first tick past 200 ms.
                _popupTimer.Stop();
                ClosePopup();
            }
        }

        /// <summary>
        /// Returns whether a popup was being tracked; clearing the placement target, callback and
        /// child drops the popup's references to page elements, so the same Popup can be reused for
        /// another target.
        /// </summary>
        public bool ClosePopup()
        {
            // Null-conditional because the timer exists only after the first OpenPopup.
            _popupTimer?.Stop();
            if (Popup != null)
            {
                if (Popup.IsOpen)
                    Popup.IsOpen = false;
                Popup.PlacementTarget = null;
                Popup.CustomPopupPlacementCallback = null;
                Popup.Child = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Set in OnGotKeyboardFocus and used by SetBestFocus to restore focus.
        /// </summary>
        public IInputElement LastFocus { get; private set; }

        /// <summary>
        /// Tries three sources in order: an assembly already in the AppDomain, Assembly.Load by
        /// name, then the DLL in PrivateAssemblies or beside the host executable; any exception
        /// just moves on, and null means all failed.
        /// </summary>
        static System.Reflection.Assembly LoadViewManagerAssembly()
        {
            string name = "Microsoft.VisualStudio.Shell.ViewManager";

            // Reusing an already loaded copy avoids loading the same assembly twice.
            var alreadyLoaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
            if (alreadyLoaded != null)
                return alreadyLoaded;

            try
            {
                return Assembly.Load(name);
            }
            catch {}

            try
            {
                // look for it in the IDE's install directories
                using (Process curProcess = Process.GetCurrentProcess())
                {
                    string currentDir = System.IO.Path.GetDirectoryName(curProcess.MainModule.FileName);
                    // The empty subdirectory makes Path.Combine yield the executable's own
                    // directory, checked after PrivateAssemblies.
                    foreach (var subdir in new string[] { "PrivateAssemblies", "" })
                    {
                        var path = System.IO.Path.Combine(currentDir, subdir, "Microsoft.VisualStudio.Shell.ViewManager.dll");
                        if (!System.IO.File.Exists(path))
                            continue;

                        return Assembly.LoadFrom(path);
                    }
                }
            }
            catch {}

            return null;
        }

        public static Window CreateWindow(out bool isChrome)
        {
            Window wnd = null;
            try
            {
                // Plain window for IdeVersion 10 or lower, and for light themes below 17; for
                // example, 16 light gives plain, while 16 dark or 17 light attempts the custom
                // chrome window.
                if (Utils.IdeVersion <= 10 || (!ColorUtils.IsDarkWindowTheme && Utils.IdeVersion < 17))
                {
                    isChrome = false;
                    return new Window();
                }

                var vmAssembly = LoadViewManagerAssembly();
                if (vmAssembly == null)
                {
                    Trace.WriteLine("VA: CreateWindow - Microsoft.VisualStudio.Shell.ViewManager could not be loaded");
                    isChrome = false;
                    return new Window();
                }

                var custWndType = vmAssembly.GetType("Microsoft.VisualStudio.PlatformUI.Shell.Controls.CustomChromeWindow");
                if (custWndType == null)
                {
                    Trace.WriteLine("VA: CreateWindow - CustomChromeWindow type not found in Microsoft.VisualStudio.Shell.ViewManager");
                    isChrome = false;
                    return new Window();
                }

                // A null result or an exception here both end in the plain-window fallback below.
                wnd = ChromeWindowOverrider.CreateInstance<Window>(custWndType);
            }
            catch (Exception e)
            {
                Trace.WriteLine("VA: CreateWindow - falling back to plain Window: " + e);
            }

            // Covers both the caught exception and a null instance; isChrome is true only when a
            // reflected window was actually created.
            if (wnd == null)
            {
                isChrome = false;
                return new Window();
            }

            isChrome = true;
            return wnd;
        }

        /// <summary>
        /// Builds a dialog owned by the application main window around arbitrary content; chrome
        /// windows get the content stacked under a themed caption in a DockPanel, plain windows
        /// take the content directly.
        /// </summary>
        public static Window CreateUserDialog(Control content, string title)
        {
            var tomatoSource = new Uri("pack://application:,,,/VAOpsWinNet;component/Resources/tomato.ico");
            Window wnd = CreateWindow(out bool isChrome);
            DialogProperties.SetIsChrome(wnd, isChrome);

            wnd.Owner = Application.Current.MainWindow;
            wnd.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            wnd.ShowInTaskbar = false;
            wnd.Title = title;
            wnd.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(tomatoSource);

            var borderBrush = Application.Current.TryFindResource("VsBrush.ToolWindowBorder") as System.Windows.Media.Brush;
            if (borderBrush != null)
                content.BorderBrush = borderBrush;

            // The content keeps its border only in a chrome window under a dark theme.
            if (!isChrome || !ColorUtils.IsDarkWindowTheme)
                content.BorderThickness = new System.Windows.Thickness(0);

            if (isChrome)
            {
                DockPanel wrapPanel = new DockPanel()
                {
                    LastChildFill = true,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch,
                };
                // Each dictionary is merged on its own, so a missing one is skipped and the
                // caption still builds from whatever loaded.
                foreach(var xaml in new string[] { "ThemedControls.xaml", "Colors.xaml" })
                {
                    try
                    {
                        wrapPanel.Resources.MergedDictionaries.Add(new ResourceDictionary() { Source = new Uri("pack://application:,,,/VaWPFTheming;component/" + xaml) });
                    }
                    catch {}
                }

                var caption = new ThemedWindowCaption() { TargetWindow = wnd, WindowIcon = wnd.Icon, WindowTitle = wnd.Title };
                caption.CaptionMinButton.Visibility = Visibility.Collapsed;
                caption.CaptionMaxButton.Visibility = Visibility.Collapsed;
                // The caption matches the content background, falling back to the VsWindow brush
                // from the merged dictionaries when the content has none.
                caption.Background = content.Background ?? wrapPanel.TryFindResource("VsWindow") as System.Windows.Media.Brush;
                DockPanel.SetDock(caption, Dock.Top);
                wrapPanel.Children.Add(caption);

                // With LastChildFill the content, as the last child, fills the space below the
                // caption despite its Top dock.
                DockPanel.SetDock(content, Dock.Top);
                wrapPanel.Children.Add(content);

                wnd.Content = wrapPanel;
            }
            else
            {
                wnd.Content = content;
            }

            wnd.UseLayoutRounding = true;
            wnd.SnapsToDevicePixels = true;
            wnd.ShowActivated = true;
            return wnd;
        }

        /// <summary>
        /// Same window setup as CreateUserDialog, but the content is a new OptionsControl and a
        /// chrome caption goes into its CaptionPlaceholder instead of a wrapping panel.
        /// </summary>
        public static Window CreateDialog(OptionsDataContext odc)
        {
            var tomatoSource = new Uri("pack://application:,,,/VAOpsWinNet;component/Resources/tomato.ico");
            Window wnd = CreateWindow(out bool isChrome);
            DialogProperties.SetIsChrome(wnd, isChrome);

            wnd.Owner = Application.Current.MainWindow;
            wnd.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            wnd.ShowInTaskbar = false;
            wnd.Title = "Visual Assist Options";
            wnd.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(tomatoSource);

            var options = new OptionsControl(wnd, odc)
            {
                VerticalAlignment   = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            var borderBrush = Application.Current.TryFindResource("VsBrush.ToolWindowBorder") as System.Windows.Media.Brush;
            if (borderBrush != null)
                options.BorderBrush = borderBrush;

            // The border stays only on chrome windows that are dark themed or below IDE version
            // 17.
            if (!isChrome || (!ColorUtils.IsDarkWindowTheme && Utils.IdeVersion >= 17))
                options.BorderThickness = new System.Windows.Thickness(0);

            if (isChrome)
            {
                var caption = new ThemedWindowCaption()
                {
                    TargetWindow = wnd,
                    WindowIcon = wnd.Icon,
                    WindowTitle = wnd.Title,
                };
                caption.CaptionMinButton.Visibility = Visibility.Collapsed;
                caption.CaptionMaxButton.Visibility = Visibility.Collapsed;
                caption.Background = options.Background;

                options.CaptionPlaceholder.Content = caption;
            }

            wnd.UseLayoutRounding = true;
            wnd.SnapsToDevicePixels = true;
            wnd.ShowActivated = true;
            // Minimum width comes from the control's XAML value; minimum height is fixed at 200.
            wnd.MinWidth  = options.MinWidth;
            wnd.MinHeight = 200;
            wnd.Content = options;

            // Closing without the Save or old-dialog buttons leaves this 1; SaveButton_Click sets
            // 0 and OldDialogButton_Click sets E_ABORT.
            DialogProperties.SetHResult(wnd, 1);
            return wnd;
        }

        /// <summary>
        /// False when no instance was created or it has been collected; a destroyed instance can
        /// still be returned, so callers also check _destroyed.
        /// </summary>
        internal static bool TryGet(out OptionsControl current)
        {
            current = null;
            return _current?.TryGetTarget(out current) ?? false;
        }


        /// <summary>
        /// Registers itself as current, builds the XAML, then attaches odc to both window and
        /// control before pages are set up with it; every page with content is added hidden to
        /// PageHolder, so switching pages only toggles visibility.
        /// </summary>
        internal OptionsControl(Window wnd, OptionsDataContext odc)
        {
            _current = new WeakRef<OptionsControl>(this);

            InitializeComponent();
            odc.Attach(wnd, this);
            _wp = new VAWindowPlacement("WPF_Options");

            foreach(var pageContext in PageContext.Instances)
            {
                if (pageContext.PageContent != null)
                {
                    pageContext.PageContent.PageSetupInternal(odc);
                    pageContext.PageContent.Visibility = Visibility.Hidden;
                    PageHolder.Children.Add(pageContext.PageContent);
                }
            }

            PagesTree.SelectedItemChanged += Tree_SelectedItemChanged;
            SearchBox.TextChanged += SearchBox_TextChanged;
            // Typing starts this timer, and the filter is applied on its tick, so keystrokes
            // within the interval are handled in one pass.
            _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            _searchTimer.Tick += _searchTimer_Tick;

            // SourceInitialized fires once the HWND exists, which the hook and placement restore
            // both need.
            wnd.SourceInitialized += Wnd_SourceInitialized;
            wnd.PreviewKeyDown += Wnd_PreviewKeyDown;
        }

        /// <summary>
        /// With a popup open, Escape closes it and consumes the key; F1 closes it and navigates to
        /// the first hyperlink inside, and without a hyperlink F1 passes through unhandled.
        /// </summary>
        void Wnd_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_destroyed)
                return;

            if (Popup != null && Popup.IsOpen)
            {
                if (e.Key == Key.Escape)
                {
                    ClosePopup();
                    e.Handled = true;
                    return;
                }
                if (e.Key == Key.F1)
                {
                    var hl = WindowHelp.GetChildOfType<Hyperlink>(Popup.Child);
                    if (hl != null)
                    {
                        ClosePopup();
                        e.Handled = true;
                        Utils.NavigateUri(hl.NavigateUri);
                    }
                }
            }
        }

        /// <summary>
        /// Detaches itself so it runs once; restores saved placement or falls back to 900 by 680
        /// device-independent units, and adjusts the system menu only for plain windows.
        /// </summary>
        void Wnd_SourceInitialized(object sender, EventArgs e)
        {
            var wnd = sender as Window;
            if (wnd != null)
            {
                wnd.SourceInitialized -= Wnd_SourceInitialized;
                if (!_wp.LoadPlacement(wnd))
                {
                    wnd.Width  = 900;
                    wnd.Height = 680;
                }
                if (!DialogProperties.GetIsChrome(wnd))
                    WindowHelp.SetSysMenu(wnd, false, false);
            }

            var source = PresentationSource.FromVisual(this) as HwndSource;
            if (source != null)
            {
                _hook = new WindowHook(source.Handle, this);

                if (source.CompositionTarget != null)
                {
                    // TransformToDevice scale times 96 gives DPI, e.g. 150% scaling yields M11 =
                    // 1.5 and 144; pages get this initial value here and later ones from
                    // WM_DPICHANGED.
                    int dpiX = (int)(source.CompositionTarget.TransformToDevice.M11 * 96);
                    int dpiY = (int)(source.CompositionTarget.TransformToDevice.M22 * 96);
                    foreach (var pageContext in PageContext.Instances)
                        pageContext.PageContent?.PageDpiChanged(dpiX, dpiY);
                }
            }
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            if (_destroyed)
                return;

            // Records every element that gains focus inside this control.
            LastFocus = e.NewFocus;
        }

        /// <summary>
        /// Pulls focus back only when Content is a PageControl with EnableFocusHandling and the
        /// window is still active, so switching to another window is left alone.
        /// </summary>
        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            if (_destroyed)
                return;

            if (Content is PageControl page && page.EnableFocusHandling)
            {
                var wnd = this.Parent as Window;
                if (wnd == null || !wnd.IsActive)
                    return;

                var newFocus = e.NewFocus as DependencyObject;
                if (newFocus == null || newFocus == this || newFocus == wnd)
                {
                    // no definite new focus, restore the last focused element
                    SetBestFocus(LastFocus as FrameworkElement);
                    return;
                }

                // if the new focus is outside this control, restore the last focused element
                OptionsControl options = Utils.FindAncestor<OptionsControl>(newFocus);
                if (options == null)
                    SetBestFocus(LastFocus as FrameworkElement);
            }
        }

        /// <summary>
        /// Deferred to ContextIdle so the current focus change finishes first; the recheck inside
        /// keeps any focus that landed on a real element in the meantime and acts only when focus
        /// sits on nothing, the window, this control or Content.
        /// </summary>
        void SetBestFocus(FrameworkElement target)
        {
            if (target == null || _destroyed)
                return;

            Window wnd = this.Parent as Window;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (wnd.IsActive &&
                    (Keyboard.FocusedElement == null || Keyboard.FocusedElement == wnd || Keyboard.FocusedElement == this || Keyboard.FocusedElement == Content))
                {
                    // A container target is replaced by the first focusable descendant of Content.
                    if (target == Content || target == this || target == wnd)
                    {
                        // prefer the first focusable element of the content
                        if (Utils.FindFirstFocusableElement(Content as DependencyObject) is FrameworkElement f)
                            target = f;
                    }

                    if (target.Focusable && target.IsEnabled && target.IsVisible)
                    {
                        Keyboard.Focus(target);
                    }
                    else
                    {
                        // Tries right, down, left, then up, taking the first predicted element
                        // that is focusable, enabled, visible and not Content; if none qualifies,
                        // Content itself gets focus.
                        foreach (var dir in new FocusNavigationDirection[] { FocusNavigationDirection.Right, FocusNavigationDirection.Down, FocusNavigationDirection.Left, FocusNavigationDirection.Up })
                        {   // spiral around target controls, looking for any focusable
                            if (target.PredictFocus(dir) is UIElement self && self != Content && self.Focusable && self.IsEnabled && self.IsVisible)
                            {
                                Keyboard.Focus(self);
                                return;
                            }
                        }
                        Keyboard.Focus(Content as IInputElement);
                    }
                }
            }), DispatcherPriority.ContextIdle);
        }

        /// <summary>
        /// Runs on WM_DESTROY: popup and timers stop first so no tick fires mid-teardown, the hook
        /// is released, handlers are stripped from descendants and this control with each failure
        /// swallowed, tree and pages are dropped, and placement is saved before the window content
        /// is cleared.
        /// </summary>
        void OnWindowDestroy()
        {
            try
            {
                ClosePopup();
                Popup = null;

                if (_popupTimer != null)
                {
                    _popupTimer.Stop();
                    _popupTimer.Tick -= PopupTimer_Tick;
                    _popupTimer = null;
                }
                if (_searchTimer != null)
                {
                    _searchTimer.Stop();
                    _searchTimer.Tick -= _searchTimer_Tick;
                    _searchTimer = null;
                }

                if (_hook != null)
                {
                    _hook.ReleaseHandle();
                    _hook = null;
                }

                // do as much cleanup as possible to break the by design memory leaks by strong references which
                // prevent freeing this UserControl, the Window and all decedents from DataContext to Delegates
                // detach all events of this and child controls
                Utils.ForeachChildOfType<UIElement>(this, elem =>
                {
                    try
                    {
                        EventHelper.RemoveAllEventHandlers(elem, null);
                    }
                    catch {}
                    return true;
                });

                // detach all events of this control
                try
                {
                    EventHelper.RemoveAllEventHandlers(this, null);
                }
                catch {}

                // release the data context
                this.DataContext = null;

                // free other circular references referencing all child controls excluding parent window
                PopupTarget = null;
                ActivePage = null;
                tree?.Cleanup();
                tree = null;
                if (PageHolder != null)
                {
                    PageHolder.Children.Clear();
                    PageHolder = null;
                }

                Window wnd = this.Parent as Window;
                if (wnd != null)
                {
                    // Saved while the window still carries its final size and position.
                    _wp.SavePlacement(wnd);
                    wnd.Content = null;
                    wnd.DataContext = null;
                }
            }
            finally
            {
                // mark as destroyed even if cleanup failed
                _destroyed = true;
            }
        }

        // Minimum viable AutomationPeer to satisfy automation requirements.
        class FakePeer : UserControlAutomationPeer
        {
            public FakePeer(UserControl control)
            :   base(control)
            {
            }

            /// <summary>
            /// Returning null reports no automation children, so automation clients see this
            /// control as a single element.
            /// </summary>
            protected override System.Collections.Generic.List<AutomationPeer> GetChildrenCore()
            {
                return null;
            }
        }
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            // Replaces the default peer, which would expose the page content.
            return new FakePeer(this);
        }

        /// <summary>
        /// Acts only before default processing; after teardown it returns zero without touching
        /// handled, and on WM_DESTROY the rest of this call still runs once cleanup has set
        /// _destroyed.
        /// </summary>
        nint IWindowHook.WindowProc(nint hwnd, int msg, IntPtr wParam, nint lParam, ref bool handled, bool post_default)
        {
            if (post_default || _destroyed)
                return IntPtr.Zero;

            if (msg == NativeMethods.WM_DESTROY)
                OnWindowDestroy();

            // close pop-up when the window changes position, its frame is clicked or it gets deactivated
            switch (msg)
            {
                case WM_WINDOWPOSCHANGED:
                case NativeMethods.WM_NCLBUTTONDOWN:
                case WM_NCMBUTTONDOWN:
                case NativeMethods.WM_NCRBUTTONDOWN:
                    ClosePopup();
                    break;
                default:
                    // A zero wParam means the window is being deactivated for WM_ACTIVATE, or that
                    // another application is being activated for WM_ACTIVATEAPP.
                    if ((msg == NativeMethods.WM_ACTIVATE && wParam == IntPtr.Zero) ||
                        (msg == NativeMethods.WM_ACTIVATEAPP && wParam == IntPtr.Zero))
                        ClosePopup();
                    break;
            }

            // Reports the bottom-right sizing border inside the lower-right 16 by 16 unit square
            // of SizeGrip, so dragging there resizes the window.
            if (msg == NativeMethods.WM_NCHITTEST && this.SizeGrip != null)
            {
                var source = HwndSource.FromHwnd(hwnd);
                var root = source.RootVisual;
                // mousePos measured in display units
                var mousePos = new Point((short)(((int)lParam) & 0xffff), (short)((((int)lParam) >> 16) & 0xffff));
                // Converts device pixels into the root's device-independent units, the same space
                // as gripOffset.
                var localMousePos = root.PointFromScreen(mousePos);
                // gripOffset measured in device-independent units (1/96 in)
                var gripOffset = this.SizeGrip.TransformToAncestor(root).Transform(new Point(0, 0));
                // Example: a 20 by 20 grip at (800, 600) gives the rectangle (804, 604, 16, 16).
                var gripRect = new Rect(gripOffset.X + this.SizeGrip.ActualWidth - 16, gripOffset.Y + this.SizeGrip.ActualHeight - 16, 16, 16);
                if (gripRect.Contains(localMousePos))
                {
                    handled = true;
                    return (IntPtr)NativeMethods.HTBOTTOMRIGHT;  // 17
                }
            }

            // sent when the window moves to a monitor with a different dpi
            if (msg == NativeMethods.WM_DPICHANGED)
            {
                ClosePopup();
                // Low word carries X DPI and high word Y DPI, e.g. 0x00900090 gives 144 and 144.
                int dpiX = wParam.ToInt32() & 0xffff;
                int dpiY = (wParam.ToInt32() >> 16) & 0xffff;

                foreach (var pageContext in PageContext.Instances)
                    pageContext.PageContent?.PageDpiChanged(dpiX, dpiY);

                // Left unhandled so default processing still applies the window's new size for
                // that DPI.
                handled = false;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Stops first so each burst of typing filters once; the trimmed text filters the tree and
        /// highlights matches on the visible page.
        /// </summary>
        void _searchTimer_Tick(object sender, EventArgs e)
        {
            _searchTimer?.Stop();
            if (_destroyed)
                return;

            var val = searchBox.Text.Trim();
            tree?.ApplyFilter(val);
            if (ActivePage != null)
                Highlighting.ApplyFilterText(ActivePage, val);
        }

        void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_destroyed)
                return;

            // Old highlights vanish at once, and the new filter arrives when the timer ticks.
            if (ActivePage != null)
                Highlighting.ClearFilter(ActivePage);
            _searchTimer.Start();
        }

        /// <summary>
        /// Returns false on an empty name, with no live instance, or when no tree item has that
        /// PageName; otherwise selects the first match depth-first.
        /// </summary>
        public static bool NavigateToPage(string pageName)
        {
            if (string.IsNullOrEmpty(pageName))
                return false;

            if (!TryGet(out var current) || current._destroyed)
                return false;

            // clear filter if active
            if (!string.IsNullOrEmpty(current.SearchBox.Text))
            {
                current.SearchBox.Text = "";
                current._searchTimer?.Stop();
                // Calling the tick directly applies the empty filter now, and UpdateLayout then
                // creates containers for the items it shows, which SelectPageItem needs.
                current._searchTimer_Tick(null, EventArgs.Empty);
                current.PagesTree.UpdateLayout(); // force update
            }

            foreach (OptionsTreeView.PageTreeItemModel page in current.PagesTree.Items.OfType<OptionsTreeView.PageTreeItemModel>())
            {
                if (SelectPageItem(current.PagesTree.ItemContainerGenerator, page, pageName))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Depth-first with ordinal comparison; an item without a realized container counts as no
        /// match, and branches expanded during the search stay expanded even when nothing is found.
        /// </summary>
        static bool SelectPageItem(ItemContainerGenerator generator, OptionsTreeView.PageTreeItemModel model, string pageName)
        {
            if (generator?.ContainerFromItem(model) is not TreeViewItem item)
                return false;

            if (string.Equals(model.PageName, pageName))
            {
                item.IsSelected = true;
                ExpandToAndBringIntoView(item);
                return true;
            }

            if (model.Children.Count == 0)
                return false;

            // expand the item to search its children
            if (!item.IsExpanded)
            {
                item.IsExpanded = true;
                // Forces child containers to exist now so the recursion below can find them.
                item.UpdateLayout(); // generate container for children
            }

            foreach (var child in model.Children)
            {
                if (SelectPageItem(item.ItemContainerGenerator, child, pageName))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Walks container parents upward until none remains, expanding each TreeViewItem so the
        /// selection is reachable.
        /// </summary>
        static void ExpandToAndBringIntoView(TreeViewItem item)
        {
            // expand all parents
            for (ItemsControl parent = ItemsControl.ItemsControlFromItemContainer(item); parent != null; parent = ItemsControl.ItemsControlFromItemContainer(parent))
            {
                if (parent is TreeViewItem treeItem)
                    treeItem.IsExpanded = true;
            }

            // bring into view now if possible, otherwise once loaded
            if (item.IsLoaded && item.IsVisible)
            {
                item.BringIntoView(); // scroll only, keep keyboard focus
            }
            else
            {
                // Deferred to Loaded priority so layout of newly expanded parents finishes first.
                item.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => item.BringIntoView()));
            }
        }

        /// <summary>
        /// Ignores selections with no page content or the page already shown; otherwise the old
        /// page is deactivated, cleared and collapsed before the new one is shown, activated and
        /// recorded as LastActiveOptionsPage.
        /// </summary>
        void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (_destroyed)
                return;

            PageControl newPage = null;
            if (e.NewValue is OptionsTreeView.PageTreeItemModel model && model.TryGetContext(out PageContext context))
            {
                newPage = context.PageContent;
                if (newPage != null)
                {
                    if (ActivePage == context.PageContent)
                        return;

                    if (ActivePage != null)
                    {
                        // deactivate and hide the previous page
                        ActivePage.IsActive = false;
                        Highlighting.ClearFilter(ActivePage);
                        ActivePage.Visibility = Visibility.Collapsed;
                    }
                    PageContext.LastActiveOptionsPage = context.PageName;
                    ActivePage = newPage;
                    if (ActivePage != null)
                    {
                        ActivePage.Visibility = Visibility.Visible;
                        ActivePage.IsActive = true;
                        // Reapplies the current search text so matches are highlighted on the
                        // newly shown page.
                        _searchTimer.Start();  // reapply the search filter to the new page
                    }
                }
            }
        }

        /// <summary>
        /// Saving reports 0 through HResult and true as DialogResult, then closes the window.
        /// </summary>
        void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b)
            {
                Window wnd = Utils.FindAncestor<Window>(this);
                if (wnd != null)
                {
                    DialogProperties.SetHResult(wnd, 0);
                    wnd.DialogResult = true;
                    wnd.Close();
                }
            }
        }

        /// <summary>
        /// The old-dialog button reports E_ABORT with a false DialogResult, then closes the window.
        /// </summary>
        void OldDialogButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b)
            {
                Window wnd = Utils.FindAncestor<Window>(this);
                if (wnd != null)
                {
                    DialogProperties.SetHResult(wnd, unchecked((int)0x80004004)); // E_ABORT
                    wnd.DialogResult = false;
                    wnd.Close();
                }
            }
        }
    }

    /// <summary>
    /// Typed wrapper over WeakReference; Target hides the base property with a cast, and
    /// TryGetTarget returns false once the object is collected or is not a T.
    /// </summary>
    public sealed class WeakRef<T> : WeakReference where T : class
    {
        public WeakRef(T target, bool trackResurrection = false) : base(target, trackResurrection)
        {
        }
        public T Target => base.Target as T;
        public bool TryGetTarget(out T target)
        {
            target = Target;
            return target != null;
        }
    }
}
