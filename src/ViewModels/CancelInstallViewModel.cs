/*
 * Backs the cancel confirmation page. Going back returns to the previous page, while closing
 * broadcasts a CancelInstallationMessage and then asks the main window to close.
 */
using System.Windows.Input;
using DevExpress.Mvvm;
using Welnevel.Ted.Installer.Messages;

namespace Welnevel.Ted.Installer.ViewModels {
    public class CancelInstallViewModel :  NavigationViewModelBase {
        private MainWindowViewModel _mainWindowViewModel;
        public CancelInstallViewModel() {
            CloseCommand = new DelegateCommand(Close);
            GoBackCommand = new DelegateCommand(() => GetService<INavigationService>().GoBack());
        }

        public ICommand CloseCommand { get; private set; }
        public ICommand GoBackCommand { get; private set; }

        private void Close() {
            Messenger.Default.Send(new CancelInstallationMessage());
            _mainWindowViewModel.RequestClose();
        }

        protected override void OnNavigatedTo() {
            // The parent is captured only on navigation, so Close needs this page to have been
            // navigated to first.
            _mainWindowViewModel = (MainWindowViewModel)((ISupportParentViewModel)this).ParentViewModel;
        }
    }
}
