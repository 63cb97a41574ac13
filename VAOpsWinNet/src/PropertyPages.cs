/*
 * Defines four WPF option pages, each a PageControl tagged with a PageClass name, that show stored
 * option values in controls and write user edits back. Values come in through TryGetProperty or
 * GetPropertyOrDefault, mostly in PageSetup, and go out through SetProperty. The mouse page also
 * keeps one flag in the registry and writes it only when DialogClosed gets true. Mouse click and
 * wheel settings are packed words held in CmdMatrix objects, and each checkbox and combo pair
 * edits one binding of a shared matrix and then writes the whole word back. The per-file page
 * builds its content from an imported service whenever it is activated without one, retrying on a
 * timer while the service is unavailable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VAOpsWinNet
{
  //=============================================================================
  [PageClass("Display", PageClassKind.GUI)]
  public partial class DisplayPage : PageControl
  {
    public DisplayPage()
    {
      InitializeComponent();
    }


    //---------------------------------------------------------------------------
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public bool SortByAlpha
    {
      // The stored option holds the opposite flag, so both accessors invert it; when
      // "SortByOccurence" is missing the default false makes SortByAlpha true.
      get { return !GetPropertyOrDefault<bool>("SortByOccurence", false); }
      set { SetProperty<bool>("SortByOccurence", !value); }
    }

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public bool EnhancedMacroExpansionEnabled
    {
      get
      {
        // Only an IdeVersion of 14 or more enables the option; EnhancedMacroExpansionVisibility
        // derives from this result.
        return Utils.IdeVersion >= 14;
      }
    }

    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public Visibility EnhancedMacroExpansionVisibility
    {
      // Collapsed rather than Hidden, so the control takes no layout space when the option is
      // unavailable.
      get { return EnhancedMacroExpansionEnabled ? Visibility.Visible : Visibility.Collapsed; }
    }
  }


  //=============================================================================
  [PageClass("Floating Elements", PageClassKind.GUI)]
  public partial class FloatingElementsPage : PageControl
  {
    public FloatingElementsPage()
    {
      InitializeComponent();
    }

    internal override void PageSetup(OptionsDataContext odc)
    {
      base.PageSetup(odc);

      // If "WatermarkProps" is missing, the field keeps its initializer value of 0x40, and no
      // change notification is raised.
      uint watermarkProps;
      if (TryGetProperty("WatermarkProps", out watermarkProps))
      {
        _watermarkProps = watermarkProps;
        // Raised after the field is loaded so bindings that read IsWatermarkEnabled before
        // PageSetup pick up the stored value.
        NotifyPropertyChanged("IsWatermarkEnabled");
      }
    }

    internal override void DialogClosed(bool result)
    {
      base.DialogClosed(result);
    }

    //--------------------------------------------------------------------------
    [Obfuscation(Feature = "renaming", Exclude = true)]
    internal bool IsWatermarkEnabled
    {
      get
      {
        // Enabled means the 0x01000000 bit is clear. With the default 0x40 the bit is clear, so
        // this returns true.
        return ((_watermarkProps & 0x01000000u) == 0);
      }
      set
      {
        // Only the 0x01000000 bit changes; the other bits go back unchanged. Example: turning 0x40
        // off gives 0x01000040, and turning it on again gives 0x40.
        if (value)
          _watermarkProps &= ~(0x01000000u);
        else
          _watermarkProps |= 0x01000000u;

        NotifyPropertyChanged("IsWatermarkEnabled");
        // The whole mask is written, not just the changed bit, so every stored bit of the property
        // is kept.
        SetProperty("WatermarkProps", _watermarkProps);
      } // set
    }
    private uint _watermarkProps = 0x40u;
  }

  //=============================================================================
  [PageClass("Mouse", PageClassKind.GUI)]
  public partial class MousePage : PageControl
  {
    //---------------------------------------------------------------------------
    static MousePage()
    {
      // Default used when the registry has no "HelpOnHover" value; any nonzero stored value counts
      // as true.
      _helpOnHover = true;
      uint val;
      if (Utils.TryGetRegistryValue(
        Utils.VAOpsRegKey, "HelpOnHover", out val))
      {
        _helpOnHover = (val != 0);
      }
    }

    /// <summary>
    /// Static, so every MousePage instance and IsHoverTooltipSupported read and change the same
    /// flag.
    /// </summary>
    private static bool _helpOnHover;

    //---------------------------------------------------------------------------
    public static bool IsHoverTooltipSupported
    {
      get { return _helpOnHover; }
    }

    //---------------------------------------------------------------------------
    public MousePage()
    {
      InitializeComponent();

      uint val;
      if (Utils.TryGetRegistryValue(
        Utils.VAOpsRegKey, "HelpOnHover", out val))
      {
        // Going through the setter raises the change notification only if the registry value
        // differs from the current flag.
        HelpOnHover = (val != 0);
      }
    }

    public bool HelpOnHover
    {
      get
      {
        return _helpOnHover;
      }

      set
      {
        if (_helpOnHover != value)
        {
          _helpOnHover = value; NotifyPropertyChanged("HelpOnHover");
        }
      }
    }

    //---------------------------------------------------------------------------
    internal override void DialogClosed(bool result)
    {
      base.DialogClosed(result);

      // The registry is written only when the dialog closes with true, as 1 or 0.
      if (result)
        Utils.SetRegistryValue(Utils.VAOpsRegKey, "HelpOnHover", 
          (HelpOnHover ? 1U : 0U));
    }

    //---------------------------------------------------------------------------
    internal override void PageSetup(OptionsDataContext odc)
    {
      base.PageSetup(odc);

      uint clickAction, wheelAction;
      if (TryGetProperty("ClickAction", out clickAction))
      {
        // One matrix is shared by all four click bindings, so each handler changes only its own
        // binding and then writes the full combined word.
        var cmdm = new CmdMatrix<VaMouseCmdBinding, VaMouseCmdAction> (clickAction);
        SetupClickControls(cmdm, cbEnableAltLeftClick, cmbAltLeftClickAction,
                           VaMouseCmdBinding.AltLeftClick);
        SetupClickControls(cmdm, cbEnableCtrlLeftClick, cmbCtrlLeftClickAction,
                           VaMouseCmdBinding.CtrlLeftClick);
        SetupClickControls(cmdm, cbEnableMiddleClick, cmbMiddleClickAction,
                           VaMouseCmdBinding.MiddleClick);
        SetupClickControls(cmdm, cbEnableShiftRightClick, cmbShiftRightClickAction,
                           VaMouseCmdBinding.ShiftRightClick);
      }

      if (TryGetProperty("WheelAction", out wheelAction))
      {
        var cmdm = new CmdMatrix<VaMouseWheelCmdBinding, VaMouseWheelCmdAction> (wheelAction);
        SetupWheelControls(cmdm, cbEnableCtrlWheel, cmbCtrlWheelAction,
                           VaMouseWheelCmdBinding.CtrlMouseWheel);
        SetupWheelControls(cmdm, cbEnableCtrlShiftWheel, cmbCtrlShiftWheelAction,
                           VaMouseWheelCmdBinding.CtrlShiftMouseWheel);
      }
    }

    private void SetupClickControls(
      CmdMatrix<VaMouseCmdBinding, VaMouseCmdAction> dw,
      CheckBox cb, ComboBox combo, 
      VaMouseCmdBinding binding)
    {
      var actionNames = new [] { "Goto", "Goto Related", "VA Context Menu", "VA Context Menu (old)" };
      var action = dw.Get(binding);

      // None is shown as an unchecked box; any other action checks it.
      cb.IsChecked = (action != VaMouseCmdAction.None);
      var weak_cb = new WeakRef<CheckBox> (cb, false);
      var weak_combo = new WeakRef<ComboBox> (combo, false);
      // The handlers reach the controls and the page only through these WeakRef wrappers and do
      // nothing once any TryGetTarget fails.
      var weak_this = new WeakRef<MousePage> (this, false);

      RoutedEventHandler onCheck = (s, _) =>
      {
        CheckBox cb2; ComboBox ctrl; MousePage this2;
        if (weak_cb.TryGetTarget (out cb2) && weak_combo.TryGetTarget (out ctrl) &&
            weak_this.TryGetTarget (out this2))
        {
          // The combo index maps back to the action as SelectedIndex + 1, since None, which is
          // value 0, has no combo entry.
          if (cb2.IsChecked.GetValueOrDefault())
            dw.Set(binding, (VaMouseCmdAction) (ctrl.SelectedIndex + 1));
          else
            dw.Set(binding, VaMouseCmdAction.None);

          this2.SetProperty("ClickAction", dw.Value);
        }
      };

      cb.Checked += onCheck;
      cb.Unchecked += onCheck;

      // Clearing first keeps repeated PageSetup calls from adding the names twice.
      combo.Items.Clear();
      // 0 is 'None'
      foreach (VaMouseCmdAction m in Enum.GetValues(typeof(VaMouseCmdAction)))
      {
        switch (m)
        {
          case VaMouseCmdAction.None:
          // RefactorCtxMenu and ContextMenuOld are left out, so the combo lists fewer entries than
          // actionNames holds.
          case VaMouseCmdAction.RefactorCtxMenu:
            break;

          default:
            if (m != VaMouseCmdAction.ContextMenuOld)
              combo.Items.Add(actionNames[((int) m) - 1]);
            break;
        }
      }

      // Converts the stored action to an index and clamps it to the list. Example: None (0) gives
      // Max(0, -1) = 0, the first entry, and a value past the end falls back to the last entry.
      combo.SelectedIndex = Math.Min(combo.Items.Count - 1, 
                                     Math.Max(0, (int) action - 1));

      combo.SelectionChanged += (a, _) =>
      {
        ComboBox ctrl; MousePage this2;
        if (weak_combo.TryGetTarget (out ctrl) && weak_this.TryGetTarget (out this2))
        {
          dw.Set(binding, (VaMouseCmdAction) (ctrl.SelectedIndex + 1));
          this2.SetProperty("ClickAction", dw.Value);
        }
      };
    }

    private void SetupWheelControls(
      CmdMatrix<VaMouseWheelCmdBinding, VaMouseWheelCmdAction> dw,
      CheckBox cb, ComboBox combo,
      VaMouseWheelCmdBinding binding)
    {
      var actionNames = new [] {
        "Do nothing", "Extend/Shrink Selection", "Extend/Shrink Block Selection" };
      var action = dw.Get(binding);

      // Zoom is the unchecked state here, so unchecking the box stores Zoom instead of an action
      // from the combo.
      cb.IsChecked = (action != VaMouseWheelCmdAction.Zoom);
      var weak_cb = new WeakRef<CheckBox> (cb, false);
      var weak_combo = new WeakRef<ComboBox> (combo, false);
      var weak_this = new WeakRef<MousePage> (this, false);

      RoutedEventHandler onCheck = (_, __) =>
      {
        CheckBox cb2; ComboBox ctrl; MousePage this2;
        if (weak_cb.TryGetTarget (out cb2) && weak_combo.TryGetTarget (out ctrl) &&
            weak_this.TryGetTarget (out this2))
        {
          if (cb2.IsChecked.GetValueOrDefault())
            dw.Set(binding, (VaMouseWheelCmdAction) (ctrl.SelectedIndex + 1));
          else
            dw.Set(binding, VaMouseWheelCmdAction.Zoom);

          this2.SetProperty ("WheelAction", dw.Value);
        }
      };

      cb.Checked += onCheck;
      cb.Unchecked += onCheck;

      combo.Items.Clear();
      // 0 is 'Zoom'
      foreach (VaMouseWheelCmdAction m in Enum.GetValues(typeof(VaMouseWheelCmdAction)))
      {
        if (m != VaMouseWheelCmdAction.Zoom)
          combo.Items.Add(actionNames[((int) m) - 1]);
      }

      // Same mapping as for clicks: Zoom (0) selects index 0 and an out-of-range value is clamped
      // to the last entry.
      combo.SelectedIndex = Math.Min(combo.Items.Count - 1, 
                                     Math.Max(0, (int) action - 1));

      combo.SelectionChanged += (a, _) =>
      {
        ComboBox ctrl; MousePage this2;
        if (weak_combo.TryGetTarget (out ctrl) && weak_this.TryGetTarget (out this2))
        {
          dw.Set(binding, (VaMouseWheelCmdAction) (ctrl.SelectedIndex + 1));
          this2.SetProperty ("WheelAction", dw.Value);
        }
      };
    }
  }

  //===========================================================================
  [PageClass("Per-File", PageClassKind.GUI)]
  public partial class CodeInspectionsPage : PageControl
  {
    public CodeInspectionsPage()
    {
      InitializeComponent();
    }

    private void InitPage()
    {
      var weak_this = new WeakRef<CodeInspectionsPage> (this, false);
      // Returns 1 when the page was built, 0 when the service or its page is not ready, and -1
      // when this page is gone or not in a window. The timer below stops on any nonzero result.
      var tryCreatePage = new Func<int>(() =>
      {
        var pageService = Utils.ImportService<VAOpsWinNet.CodeInspections.ICodeInspectionsPageService>();
        if (pageService != null && pageService.EnsurePackageLoaded())
        {
          CodeInspectionsPage this2;
          if (!weak_this.TryGetTarget (out this2))
            return -1;

          // A page without a window is not shown, so building content for it is skipped and
          // retrying stops.
          if (Window.GetWindow(this2) == null)
            return -1;

          this2._page = pageService.CreatePage();
          if (this2._page != null)
          {
            this2.contentControl.Content = this2._page.Content;

            var fe = this2._page.Content as FrameworkElement;
            if (fe != null)
            {
              // WPFDialogPageLoaded runs once: at once if the content is already loaded, otherwise
              // from a one-shot Loaded handler that unsubscribes itself.
              if (fe.IsLoaded)
                this2._page.WPFDialogPageLoaded();
              else
              {
                var weak_page = new WeakRef<VAOpsWPF.VaOpsPage> (this2._page, false);
                RoutedEventHandler onLoaded = null;
                onLoaded = (sender, e) =>
                {
                  var fe2 = sender as FrameworkElement;
                  if (fe2 != null)
                    fe2.Loaded -= onLoaded;

                  VAOpsWPF.VaOpsPage page;
                  if (weak_page.TryGetTarget (out page))
                    page.WPFDialogPageLoaded();
                };
                fe.Loaded += onLoaded;
              }

              this2.IsEnabled = true;
              return 1; // success path
            }
          }
        }
        return 0;
      });

      if (tryCreatePage() == 0/*not available*/)
      {
        IsEnabled = false;
        // Retries every 200 ms until tryCreatePage returns nonzero or trials reaches 100, so roughly
        // 20 seconds at most. The page stays disabled until a retry succeeds.
        int trials = 0;
        EventHandler onTick = null;
        onTick = (s, _) =>
          {
            try
            {
              if (trials++ >= 100 || tryCreatePage() != 0)
              {
                var timer2 = s as System.Windows.Threading.DispatcherTimer;
                if (timer2 != null)
                {
                  timer2.Stop();
                  timer2.Tick -= onTick;
                }
              }
            }
            catch { }
          };
        // This constructor starts the timer immediately; the only reference to it afterwards is
        // the Tick sender that onTick uses to stop it.
        var timer = new System.Windows.Threading.DispatcherTimer (
          TimeSpan.FromMilliseconds (200),
          System.Windows.Threading.DispatcherPriority.Background, 
          onTick,
          Dispatcher);
      }
    }

    protected override void OnActiveChanged(bool newValue)
    {
      base.OnActiveChanged(newValue);

      OptionsControl odc;
      // The splitter preview is on only while this page is active.
      if (OptionsControl.TryGet (out odc))
        odc.Splitter.ShowsPreview = newValue;

      // The first activation, and any activation after PageCleanup cleared _page, builds the page;
      // later activations only notify the existing page.
      if (newValue && _page == null)
        InitPage();
      else if (newValue)
        _page.OnPageActivated(this, new EventArgs());
    }

    protected override PageObjectModel CreateObjectModel()
    {
      return null;
    }

    /// <summary>
    /// Intentionally empty and does not call the base, so no stored options are read into this
    /// page.
    /// </summary>
    internal override void PageSetup(OptionsDataContext odc)
    {
    }

    internal override void DialogClosed(bool result)
    {
      base.DialogClosed(result);

      // Apply is forwarded only on a true result and only if a page was built.
      if (result && _page != null)
        _page.OnPageApply(this, new EventArgs());
    }

    internal override void PageCleanup()
    {
      base.PageCleanup();

      if (_page != null)
      {
        _page.OnPageCleanup(this, new EventArgs());
        // Cleared so the next activation goes through InitPage and creates a new page.
        _page = null;
      }
    }

    VAOpsWPF.VaOpsPage _page;
  }
}
