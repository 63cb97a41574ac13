/// <summary>
/// Mouse wheel actions and bindings; Zoom, not None, is the default zero value.
/// </summary>
public enum VaMouseWheelCmdAction
{
  Zoom,
  None,
  Selection,
  BlockSelection
}

public enum VaMouseWheelCmdBinding
{
  CtrlMouseWheel,
  CtrlShiftMouseWheel,
  Count
}
