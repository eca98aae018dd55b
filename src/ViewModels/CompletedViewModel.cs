/*
 * Final page after a successful installation; its one command closes the main window through the
 * parent captured on navigation.
 */
using System.Windows.Input;
using DevExpress.Mvvm;

namespace Welnevel.Ted.Installer.ViewModels {
    public class CompletedViewModel : NavigationViewModelBase {
        private MainWindowViewModel _mainWindowViewModel;
        public CompletedViewModel() {
            CloseCommand = new DelegateCommand(() => {
                _mainWindowViewModel.RequestClose();
            });
        }

        public ICommand CloseCommand { get; private set; }

        protected override void OnNavigatedTo() {
            _mainWindowViewModel = (MainWindowViewModel)((ISupportParentViewModel)this).ParentViewModel;
        }
    }
}
