/*
 * Code-behind for a XAML user control; construction loads the markup, and no other members are
 * defined here.
 */
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;

namespace Welnevel.Ted.Installer.Views
{
    public partial class RegistrationView : UserControl
    {
        /// <summary>
        /// Loads the XAML-defined content.
        /// </summary>
        public RegistrationView()
        {
            this.InitializeComponent();
        }
    }
}
