/// <summary>
/// Mouse click actions and bindings; Count ends the bindings, equalling four.
/// </summary>
public enum VaMouseCmdAction
{
  None,
  Goto,
  SuperGoto,
  ContextMenu,
  ContextMenuOld,
  RefactorCtxMenu
}

public enum VaMouseCmdBinding
{
  CtrlLeftClick,
  AltLeftClick,
  MiddleClick,
  ShiftRightClick,
  Count
}
