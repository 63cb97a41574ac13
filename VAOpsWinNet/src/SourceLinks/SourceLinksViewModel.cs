/*
 * Holds the editable state of the source links dialog: the link entries, plugin names, the
 * selected entry and three global settings, all raising change notifications for WPF binding. A
 * view model exists only when CreateModel finds the imported ISourceLinksViewModelService, that
 * service loads its package, and its Initialize call fills the model and returns true; in every
 * other case callers get null. Button clicks and the dialog result are not acted on here but
 * raised as events (DirectoriesClicked, ConfigureClicked, SaveRequest, CancelRequest) for
 * subscribers. Each SourceLinkModel pairs its field values with enable and visibility flags that
 * other code sets to shape the view, and a shared Default sentinel stands for "no real entry".
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using System.Reflection;

namespace VAOpsWinNet.SourceLinks
{
  [Obfuscation(Exclude=true,ApplyToMembers=true)]
  public class SourceLinksViewModel : INotifyPropertyChanged
  {
    /// <summary>
    /// Because designTime is true, CreateModel skips the service entirely, so this static property
    /// always holds null.
    /// </summary>
    public static SourceLinksViewModel DesignTimeModel { get; } = CreateModel(true);

    public event EventHandler Cleanup;
    public event EventHandler DirectoriesClicked;

    /// <summary>
    /// Raises Cleanup, then drops every handler, so a second call does nothing unless new handlers
    /// subscribed in between, and the model no longer references the old ones.
    /// </summary>
    public void DoCleanup()
    {
      Cleanup?.Invoke(this, EventArgs.Empty);
      Cleanup = null;
    }

    /// <summary>
    /// Every link entry shown in the dialog; TryGetLinkModel searches it linearly by Id.
    /// </summary>
    public ObservableCollection<SourceLinkModel> ConfigList { get; } = new ObservableCollection<SourceLinkModel>();
    public ObservableCollection<string> PluginList { get; } = new ObservableCollection<string>();
    // list of used guids
    public HashSet<Guid> UsedGuids { get; } = new HashSet<Guid>();
    
    /// <summary>
    /// Starts as the shared Default sentinel rather than null, so CanCloneLink and CanRemoveLink
    /// are false until a real entry is selected.
    /// </summary>
    private SourceLinkModel _selectedConfig = SourceLinkModel.Default;
    private bool _enabled;
    private int _openWith;
    private bool _showAction;
    // The window handle of the owning dialog
    private IntPtr _dlgHwnd;

    /// <summary>
    /// Private, so instances come only from CreateModel, which also runs the service initialization
    /// before handing the model out.
    /// </summary>
    private SourceLinksViewModel(IntPtr dlgHwnd)
    {
      _dlgHwnd = dlgHwnd;

      // The command only forwards the click as DirectoriesClicked; with no subscriber it does
      // nothing.
      CmdDirectories = new RelayCommand(() => { DirectoriesClicked?.Invoke(this, EventArgs.Empty); });
    }

    /// <summary>
    /// Draws random GUIDs until one is absent from UsedGuids, records it there and returns it, so
    /// ids from one model never repeat; ids placed in the set by other code are skipped too.
    /// Nothing in this class removes ids, so an id once handed out stays reserved for the model's
    /// lifetime.
    /// </summary>
    public Guid GetNewGuid()
    {
      Guid id = Guid.NewGuid();
      while (UsedGuids.Contains(id)) id = Guid.NewGuid();

      UsedGuids.Add(id); return id;
    }

    /// <summary>
    /// A null service, a false result from Initialize or any exception it throws all yield false,
    /// and CreateModel then discards the half-filled model.
    /// </summary>
    private bool InitByService(ISourceLinksViewModelService service)
    {
      try
      {
        return service != null && service.Initialize(this);

      }
      catch { }

      return false;
    }

    /// <summary>
    /// Returns the first entry whose Id matches; when none does, link is set to null and false is
    /// returned. An empty list simply gives false.
    /// </summary>
    public bool TryGetLinkModel(System.Guid id, out SourceLinkModel link)
    {
      foreach (SourceLinkModel model in ConfigList)
      {
        if (model.Id == id)
        {
          link = model;

          return true;
        }
      }

      link = null;

      return false;
    }

    /// <summary>
    /// Creates a view model object.
    /// </summary>
    /// <param name="designTime">If <c>true</c>, no model is created and <c>null</c> is returned.</param>
    /// <returns>The initialized view model, or <c>null</c> if it could not be created.</returns>
    public static SourceLinksViewModel CreateModel(bool designTime=false, IntPtr dialogHWND = default(IntPtr))
    {
      // Failure at any step returns null: design time, no imported service, a package that fails
      // to load, a false Initialize, or an exception from any of them. The dialog handle is stored
      // as given and exposed through DialogHandle.
      try
      {
        if (!designTime)
        {
          ISourceLinksViewModelService svc = Utils.ImportService<ISourceLinksViewModelService>();

          // Short-circuit order matters: EnsurePackageLoaded is called only after a service was
          // found, and the model is built only when it returns true.
          if(svc != null && svc.EnsurePackageLoaded())
          {
            SourceLinksViewModel model = new SourceLinksViewModel(dialogHWND);

            if (model.InitByService(svc))
              return model;
          }
        }
      }
      catch(Exception) { }

      return null;
    }

    public ICommand CmdDirectories { get; private set; }

    public event EventHandler SaveRequest;
    public event EventHandler CancelRequest;

    /// <summary>
    /// Maps the dialog result to exactly one event, SaveRequest when accepted and CancelRequest
    /// otherwise; this class stores and discards nothing itself.
    /// </summary>
    public void OnDialogClosed(bool accepted)
    {
      if (accepted)
        SaveRequest?.Invoke(this, EventArgs.Empty);
      else
        CancelRequest?.Invoke(this, EventArgs.Empty);
    }

    public IntPtr DialogHandle { get { return _dlgHwnd; } }

    /// <summary>
    /// Cloning is refused for null and for the Default sentinel (compared by reference); removal
    /// also refuses ReadOnly entries. Both are re-announced only by the SelectedConfig setter.
    /// </summary>
    public bool CanCloneLink { get { return _selectedConfig != null && _selectedConfig != SourceLinkModel.Default; } }
    public bool CanRemoveLink { get { return _selectedConfig != null && _selectedConfig != SourceLinkModel.Default && _selectedConfig.ReadOnly == false; } }

    /// <summary>
    /// Switching clears Selected on the old entry and sets it on the new one, so list items can
    /// show selection from their own flag. Assigning the same instance does nothing; null is
    /// accepted and makes both Can properties false.
    /// </summary>
    public SourceLinkModel SelectedConfig
    {
      get { return _selectedConfig; }
      set
      {
        if (_selectedConfig != value)
        {
          if (_selectedConfig != null)
            _selectedConfig.Selected = false;

          _selectedConfig = value;

          OnPropertyChanged("SelectedConfig");

          if (_selectedConfig != null)
            _selectedConfig.Selected = true;

          OnPropertyChanged("CanCloneLink");
          OnPropertyChanged("CanRemoveLink");
        }
      }
    }

    /// <summary>
    /// Enabled, OpenWith and ShowAction store and notify only when the value actually changes, so
    /// equal writes from bindings cause no refresh.
    /// </summary>
    public bool Enabled
    {
      get { return _enabled; }
      set
      {
        if (_enabled != value)
        {
          _enabled = value;
          OnPropertyChanged("Enabled");
        }
      }
    }

    public int OpenWith
    {
      get { return _openWith; }
      set
      {
        if (_openWith != value)
        {
          _openWith = value;
          OnPropertyChanged("OpenWith");
        }
      }
    }

    public bool ShowAction
    {
      get { return _showAction; }
      set
      {
        if (_showAction != value)
        {
          _showAction = value;
          OnPropertyChanged("ShowAction");
        }
      }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Property names are plain strings, so renaming a property means renaming its string here too
    /// or bound controls stop updating.
    /// </summary>
    protected void OnPropertyChanged(string propertyName)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

  }

  /// <summary>
  /// One link entry of the dialog, with settable fields that all notify through SetProperty or
  /// paired setters; its Id is fixed at construction.
  /// </summary>
  [Obfuscation(Feature = "renaming", Exclude = true, ApplyToMembers = true)]
  public class SourceLinkModel : INotifyPropertyChanged
  {
    /// <summary>
    /// Single sentinel with Guid.Empty shared by every view model; IsEditable, CanCloneLink and
    /// CanRemoveLink recognise it by reference, not by Id.
    /// </summary>
    public static readonly SourceLinkModel Default = new SourceLinkModel(Guid.Empty);

    /// <summary>
    /// Fixed list, one per entry; SetBehavior filters it by the substrings "Browser" and "Shell",
    /// so renaming an item changes which filter keeps it.
    /// </summary>
    public ObservableCollection<string> BehaviorList { get; } = new ObservableCollection<string>()
    {
      "Open URL in External Browser", "Open URL in Internal Browser", "Shell Execute"
    };

    /// <summary>
    /// GetDefaultView returns WPF's default view of this entry's BehaviorList, so the filter
    /// SetBehavior installs applies to controls bound to that list.
    /// </summary>
    public SourceLinkModel(Guid id)
    {
      _id = id;

      CmdConfigure = new RelayCommand(() => { ConfigureClicked?.Invoke(this, EventArgs.Empty); });

      BehaviorListView = CollectionViewSource.GetDefaultView(BehaviorList);
    }

    public ICommand CmdConfigure { get; private set; }

    public event EventHandler ConfigureClicked;
    public event EventHandler Cleanup;

    public ICollectionView BehaviorListView
    {
      get { return _behaviorListView; }
      set { SetProperty(ref _behaviorListView, value, "BehaviorListView"); }
    }

    /// <summary>
    /// Picks a view filter from two flags and refreshes. Example: browser true and shellExecute
    /// false keep the two Browser items and hide Shell Execute; both false hide all three; both
    /// true show all. The Behavior value itself is left unchanged.
    /// </summary>
    public void SetBehavior(bool browser, bool shellExecute)
    {
      if (browser && shellExecute)
      {
        _behaviorListView.Filter = x =>
        {
          return true;
        };
      }
      else if (browser)
      {
        _behaviorListView.Filter = x =>
        {

          // The as-cast with ?? false makes null or non-string items fail the filter instead of
          // throwing.
          return (x as String)?.Contains("Browser") ?? false;
        };
      }
      else if (shellExecute)
      {
        _behaviorListView.Filter = x =>
        {
          return (x as String)?.Contains("Shell") ?? false;
        };
      }
      else
      {
        _behaviorListView.Filter = x =>
        {
          return false;
        };
      }

      // Refresh re-evaluates every item against the filter just set so the view updates at once.
      _behaviorListView.Refresh();
    }

    /// <summary>
    /// Same one-shot pattern as the view model's DoCleanup: invoke, then drop all handlers.
    /// </summary>
    public void DoCleanup()
    {
      Cleanup?.Invoke(this, EventArgs.Empty);
      Cleanup = null;
    }

    /// <summary>
    /// Reference comparison: only the Default sentinel is non-editable; another entry built with
    /// Guid.Empty still counts as editable.
    /// </summary>
    public bool IsEditable { get { return this != Default; } }
    public Object HwLink { get; set; }

    public Guid Id { get { return _id; } }

    public bool Enabled
    {
      get { return _enabled; }
      set { SetProperty(ref _enabled, value, "Enabled"); }
    }

    public bool Selected
    {
      get { return _selected; }
      set { SetProperty(ref _selected, value, "Selected"); }
    }

    public bool ReadOnly
    {
      get { return _readOnly; }
      set { SetProperty(ref _readOnly, value, "ReadOnly"); }
    }

    /// <summary>
    /// Passing ScopeText as a second name refreshes bound labels when Scope changes, since
    /// ScopeText has no setter of its own.
    /// </summary>
    public int Scope
    {
      get { return _scope; }
      set { SetProperty(ref _scope, value, "Scope", "ScopeText"); }
    }

    public string ScopeText
    {
      get
      {
        // 0 maps to "User"; any other value, negatives included, maps to "Solution".
        if (_scope == 0)
          return "User";
        return "Solution";
      }
    }

    /// <summary>
    /// Name, Pattern, PatternLabel and Suffixes return an empty string for null, while the plugin
    /// strings, UrlExe and ExeArgs can return null.
    /// </summary>
    public string Name
    {
      get
      {
        return _name ?? String.Empty;
      }
      set
      {
        SetProperty(ref _name, value, "Name");
      }
    }

    public bool NameIsEnabled
    {
      get { return _nameIsEnabled; }
      set { SetProperty(ref _nameIsEnabled, value, "NameIsEnabled"); }
    }

    public string PluginRegex
    {
      get
      {
        return  _pluginRegex;
      }
      set
      {
        SetProperty(ref _pluginRegex, value, "PluginRegex");
      }
    }

    public string PluginId
    {
      get
      {
        return _pluginId;
      }
      set
      {
        SetProperty(ref _pluginId, value, "PluginId");
      }
    }

    public string PluginName
    {
      get
      {
        return _pluginName;
      }
      set
      {
        SetProperty(ref _pluginName, value, "PluginName");
      }
    }

    public int Plugin
    {
      get { return _plugin; }
      set { SetProperty(ref _plugin, value, "Plugin"); }
    }

    public bool PluginIsEnabled
    {
      get { return _pluginIsEnabled; }
      set { SetProperty(ref _pluginIsEnabled, value, "PluginIsEnabled"); }
    }

    public bool PluginIsConfigurable
    {
      get { return _pluginConfigurable; }
      set { SetProperty(ref _pluginConfigurable, value, "PluginIsConfigurable"); }
    }

    public string Pattern
    {
      get { return _pattern ?? String.Empty; }
      set { SetProperty(ref _pattern, value, "Pattern");  }
    }

    public string PatternLabel
    {
      get { return _patternLabel ?? String.Empty; }
      set { SetProperty(ref _patternLabel, value, "PatternLabel"); }
    }

    public bool PatternIsEnabled
    {
      get { return _patternIsEnabled; }
      set { SetProperty(ref _patternIsEnabled, value, "PatternIsEnabled"); }
    }

    public bool PatternIsValid
    {
      get { return _patternIsValid; }
      set { SetProperty(ref _patternIsValid, value, "PatternIsValid"); }
    }

    public string Suffixes
    {
      get { return _suffixes ?? String.Empty; }
      set { SetProperty(ref _suffixes, value, "Suffixes"); }
    }

    public bool SuffixesIsEnabled
    {
      get { return _suffixesIsEnabled; }
      set { SetProperty(ref _suffixesIsEnabled, value, "SuffixesIsEnabled"); }
    }

    /// <summary>
    /// SuffixesVisibility and SuffixesIsVisible are two views of one state; each setter updates
    /// both fields and raises both names. The default Visibility value is Visible, matching the
    /// bool's initial true. Hidden reads as not visible, but writing false yields Collapsed, so
    /// Hidden does not round-trip.
    /// </summary>
    public Visibility SuffixesVisibility
    {

      get { return _suffixesVisibility; }
      set
      {
        if (!Equals(_suffixesVisibility, value))
        {
          _suffixesVisibility = value;
          _suffixesIsVisible = value == Visibility.Visible;

          OnPropertyChanged("SuffixesVisibility");
          OnPropertyChanged("SuffixesIsVisible");
        }
      }
    }

    public bool SuffixesIsVisible
    {
      get { return _suffixesIsVisible; }
      set
      {
        if (_suffixesIsVisible != value)
        {
          _suffixesIsVisible = value;
          _suffixesVisibility = value ? Visibility.Visible : Visibility.Collapsed;

          OnPropertyChanged("SuffixesIsVisible");
          OnPropertyChanged("SuffixesVisibility");
        }
      }
    }

    public int ValueType
    {
      get { return _valueType; }
      set { SetProperty(ref _valueType, value, "ValueType"); }
    }

    public bool ValueTypeIsEnabled
    {
      get { return _valueTypeIsEnabled; }
      set { SetProperty(ref _valueTypeIsEnabled, value, "ValueTypeIsEnabled"); }
    }

    /// <summary>
    /// Same paired scheme as the suffix visibility properties, for the value type field.
    /// </summary>
    public Visibility ValueTypeVisibility
    {
      get { return _valueTypeVisibility; }
      set
      {
        if (!Equals(_valueTypeVisibility, value))
        {
          _valueTypeVisibility = value;
          _valueTypeIsVisible = value == Visibility.Visible;

          OnPropertyChanged("ValueTypeVisibility");
          OnPropertyChanged("ValueTypeIsVisible");
        }
      }
    }

    public bool ValueTypeIsVisible
    {
      get { return _valueTypeIsVisible; }
      set
      {
        if (_valueTypeIsVisible != value)
        {
          _valueTypeIsVisible = value;
          _valueTypeVisibility = value ? Visibility.Visible : Visibility.Collapsed;

          OnPropertyChanged("ValueTypeIsVisible");
          OnPropertyChanged("ValueTypeVisibility");
        }
      }
    }

    public int Behavior
    {
      get { return _behavior; }
      set { SetProperty(ref _behavior, value, "Behavior"); }
    }

    public bool BehaviorIsEnabled
    {
      get { return _behaviorIsEnabled; }
      set { SetProperty(ref _behaviorIsEnabled, value, "BehaviorIsEnabled"); }
    }

    public string UrlExe
    {
      get { return _urlExe; }
      set { SetProperty(ref _urlExe, value, "UrlExe"); }
    }

    public bool UrlExeIsEnabled
    {
      get { return _urlExeIsEnabled; }
      set { SetProperty(ref _urlExeIsEnabled, value, "UrlExeIsEnabled"); }
    }

    public string ExeArgs
    {
      get { return _exeArgs; }
      set { SetProperty(ref _exeArgs, value, "ExeArgs"); }
    }

    public bool ExeArgsIsEnabled
    {
      get { return _exeArgsIsEnabled; }
      set { SetProperty(ref _exeArgsIsEnabled, value, "ExeArgsIsEnabled"); }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public void OnPropertyChanged(string propertyName)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Writes the field and raises each listed name only when Object.Equals says the value differs,
    /// returning whether it changed. Example: Scope from 0 to 1 raises "Scope" then "ScopeText";
    /// setting 1 again raises nothing. Object.Equals compares strings by value and handles nulls.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, params string[] propertyNames)
    {
      if (Object.Equals(field, value))
      {
        return false;
      }

      field = value;

      // A params array is empty, not null, when no names are passed; null arrives only if a caller
      // passes it explicitly.
      if (null != propertyNames)
      {
        foreach (string s in propertyNames)
          OnPropertyChanged(s);
      }

      return true;
    }

    private Guid _id;
    private bool _enabled;
    private bool _selected;
    private bool _readOnly;
    private int _scope;
    private string _name;
    private int _plugin;
    private string _pluginName;
    private string _pluginId;
    private string _pluginRegex = null;
    private string _pattern;
    private string _suffixes;
    private Visibility _suffixesVisibility;
    private int _valueType;
    private Visibility _valueTypeVisibility;
    private int _behavior;
    private ICollectionView _behaviorListView;
    private string _urlExe;
    private string _exeArgs;

    // Props modified through view model
    private bool _nameIsEnabled = true;
    /// <summary>
    /// Every enable and visibility flag starts true, so a fresh entry shows all fields editable
    /// until other code turns them off.
    /// </summary>
    private bool _pluginIsEnabled = true;
    private bool _pluginConfigurable = true;
    /// <summary>
    /// In WPF label text an underscore marks the following letter as the access key.
    /// </summary>
    private string _patternLabel = "_Keywords";
    private bool _patternIsEnabled = true;
    private bool _patternIsValid = true;
    private bool _suffixesIsEnabled = true;
    private bool _suffixesIsVisible = true;
    private bool _valueTypeIsEnabled = true;
    private bool _valueTypeIsVisible = true;
    private bool _behaviorIsEnabled = true;
    private bool _urlExeIsEnabled = true;
    private bool _exeArgsIsEnabled = true;
  }
}
