/*
 * Its constructor loads the XAML markup for this user control and adds nothing else.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;

namespace Welnevel.Ted.Installer.Views
{
    public partial class ErrorView : UserControl
    {
        /// <summary>
        /// Loads the XAML-defined content.
        /// </summary>
        public ErrorView()
        {
            this.InitializeComponent();
        }
    }
}
