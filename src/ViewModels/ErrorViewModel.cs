/*
 * Shows the message passed as the navigation parameter and offers a command that closes the main
 * window.
 */
using System.Windows.Input;
using DevExpress.Mvvm;

namespace Welnevel.Ted.Installer.ViewModels {
    public class ErrorViewModel : NavigationViewModelBase {
        private string _errorMessage;
        private MainWindowViewModel _mainWindowViewModel;

        public ErrorViewModel() {
            CloseCommand = new DelegateCommand(() => {
                _mainWindowViewModel.RequestClose();
            });
        }

        public string ErrorMessage {
            get { return _errorMessage; }
            set {
                _errorMessage = value;
                RaisePropertyChanged(() => ErrorMessage);
            }
        }

        public ICommand CloseCommand { get; private set; }

        protected override void OnNavigatedTo() {
            // A non-string parameter leaves the message null. The parent is captured here, so the
            // close command works only after navigation.
            ErrorMessage = Parameter as string;
            _mainWindowViewModel = (MainWindowViewModel)((ISupportParentViewModel)this).ParentViewModel;
        }
    }
}
