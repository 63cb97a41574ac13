/*
 * Contract for a loading popup animation that creates its content, updates it periodically and
 * closes.
 */
using System.Windows;
using System.Reflection;

namespace VAOpsWinNet
{
    [Obfuscation(ApplyToMembers = true,Exclude = true)]
    public interface ILoadingPopupAnimation
    {
        int GetUpdatePeriod();
        
        FrameworkElement CreateContent();
        
        void UpdateContent();

        void Close();
    }
}
