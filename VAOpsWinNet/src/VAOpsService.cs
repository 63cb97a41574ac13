using System;
using System.Reflection;

namespace VAOpsWinNet
{
  public enum TabType { Palette, Web, System }

  /// <summary>
  /// A flags enum in which None is 0 and the long names alias the short ones.
  /// </summary>
  [Obfuscation(Exclude=true,ApplyToMembers=true)]
  [FlagsAttribute]
  public enum Condition { LT = 1, GT = 2, EQ = 4, LTE = 5, GTE = 6,
    None = 0, LowerThan=LT, GreaterThan=GT, Equal=EQ, LowerOrEqual=LT|EQ, GreaterOrEqual=GTE, LowerThanOrEqual=LT|EQ, GreaterThanOrEqual=GTE };

	/// <summary>
	/// Implementations pair BeginHook with EndHook.
	/// </summary>
	public interface INativeWindowHook {
		void BeginHook();
    IntPtr GetHandle();
		void EndHook();
	}

  internal interface IWindowHook
  {
    IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref Boolean handled, Boolean post_default);
  }

  public enum PopupTrigger
  {
    Unknown,
    MouseOver,
    KeyboardFocus
  }

  /// <summary>
  /// Passed to PageClass. UnderliningPage is marked GUI.
  /// </summary>
  public enum PageClassKind
  {
    Constants,
    GUI
  }

  /// <summary>
  /// Lets option pages read and write settings by name.
  /// </summary>
  public interface IOptionsDataContext
  {
    /// <summary>
    /// False when the name has no value.
    /// </summary>
    Boolean TryGet(String name, out object value);
    /// <summary>
    /// Reports success as a bool rather than throwing.
    /// </summary>
    Boolean Set(String name, object value);
  }

  /// <summary>
  /// The managed entry that the native side calls to show the options dialog.
  /// </summary>
  [Obfuscation(Exclude = true, ApplyToMembers = true)]
  public static class VAOpsService
  {
    /// <summary>
    /// Shows the options dialog modally and returns its HResult: 0 after Save, E_ABORT after Old
    /// Dialog, 1 when closed otherwise, or the HRESULT of an exception.
    /// </summary>
    /// <param name="nativeFunctions">The native side's option value functions.</param>
    /// <param name="pageName">Page to open; null or empty opens the last active page.</param>
    public static int ShowOptionsDialog(NativeFunctions nativeFunctions, string pageName)
    {
      try
      {
        try
        {
          var odc = new OptionsDataContext(nativeFunctions, pageName);
          PageContext.Load(odc);
          var wnd = OptionsControl.CreateDialog(odc);
          bool accepted = wnd.ShowDialog() == true;
          foreach (var pc in PageContext.Instances)
            pc.PageContent?.DialogClosed(accepted);
          return DialogProperties.GetHResult(wnd);
        }
        finally
        {
          PageContext.Unload();
        }
      }
      catch (Exception e)
      {
        // no managed exception may cross into the native caller
        System.Diagnostics.Trace.WriteLine("VA: ShowOptionsDialog failed: " + e);
        return System.Runtime.InteropServices.Marshal.GetHRForException(e);
      }
    }
  }
}
