/*
 * Hosts page navigation, starting at WelcomeView. A window close is cancelled and redirected to
 * CancelInstallView, unless RequestClose allowed it or that page is already shown.
 */
using System.ComponentModel;
using System.Windows.Input;
using DevExpress.Mvvm;

namespace Welnevel.Ted.Installer.ViewModels {
    public class MainWindowViewModel : ViewModelBase {
        private bool _allowClosing;

        public MainWindowViewModel() {
            NavigateToWelcomeViewCommand = new DelegateCommand(() => GetService<INavigationService>().Navigate("WelcomeView", null, this));
            NavigateToCancelInstallViewCommand = new DelegateCommand<CancelEventArgs>(NavigateToCancelInstallView);
        }

        public ICommand NavigateToWelcomeViewCommand { get; private set; }
        public ICommand NavigateToCancelInstallViewCommand { get; private set; }

        public void RequestClose() {
            // Set before closing, so the closing handler lets this close through instead of
            // redirecting it.
            _allowClosing = true;
            GetService<ICurrentWindowService>().Close();
        }

        private void NavigateToCancelInstallView(CancelEventArgs cancelEventArgs) {
            // The current view's type name is compared, so the cancel view class must be named
            // CancelInstallView.
            string currentViewName = GetService<INavigationService>().Current.GetType().Name;
            if (_allowClosing || (currentViewName == "CancelInstallView")){
                return;
            }
            cancelEventArgs.Cancel = true;
            GetService<INavigationService>().Navigate("CancelInstallView", null, this);
        }
    }
}
