/*
 * Code-behind that only loads the control's XAML-defined layout.
 */
using System.Windows.Controls;

namespace Welnevel.Ted.Installer.Controls {
    public partial class LogoControl : UserControl { 
        public LogoControl() {
            InitializeComponent();
        }
    }
}
