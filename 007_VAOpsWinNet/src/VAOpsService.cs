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
  public enum Condition { LT = 1, GT = 2, EQ = 4, LTE = 6, GTE = 5,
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
    Mouse,
    Keyboard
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
}
