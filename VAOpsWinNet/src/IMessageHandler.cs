/*
 * Contract for receiving raw window messages, returning a result and marking them handled through
 * a ref flag.
 */
using System;
using System.Reflection;

namespace VAOpsWinNet
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public interface IMessageHandler
    {
        IntPtr OnMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled);
    }
}
