/*
 * Code-behind for the Underlining options page, registered as a GUI page class; its constructor
 * only loads the XAML markup.
 */
using System.Windows;
using System.Windows.Controls;

namespace VAOpsWinNet
{
    /// <summary>
    /// Interaction logic for UnderliningPage.xaml
    /// </summary>
    [PageClass("Underlining", PageClassKind.GUI)]
    public partial class UnderliningPage : PageControl
    {
        public UnderliningPage()
        {
            InitializeComponent();
        }
    }
}
