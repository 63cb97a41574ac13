using System;

namespace VAOpsWinNet
{
    /// <summary>
    /// The actions of a set of bindings packed in one DWORD option value: the action of binding i
    /// is byte i (binding 0 in the lowest byte).
    /// </summary>
    public class CmdMatrix<TBinding, TAction>
        where TBinding : struct, Enum
        where TAction : struct, Enum
    {
        public CmdMatrix(uint value)
        {
            Value = value;
        }

        public uint Value { get; private set; }

        public TAction Get(TBinding binding)
        {
            return (TAction)Enum.ToObject(typeof(TAction), (Value >> Shift(binding)) & 0xFFu);
        }

        public void Set(TBinding binding, TAction action)
        {
            int shift = Shift(binding);
            Value = (Value & ~(0xFFu << shift)) | ((Convert.ToUInt32(action) & 0xFFu) << shift);
        }

        private static int Shift(TBinding binding) => Convert.ToInt32(binding) * 8;
    }
}
