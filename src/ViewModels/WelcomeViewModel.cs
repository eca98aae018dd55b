/*
 * First page; its only command navigates to RegistrationView under the same parent view model.
 */
using System.Windows.Input;
using DevExpress.Mvvm;

namespace Welnevel.Ted.Installer.ViewModels {
    public class WelcomeViewModel : NavigationViewModelBase {
        public WelcomeViewModel() {
            NavigateToRegistrationViewCommand = new DelegateCommand(NavigateToRegistrationView);
        }

        public ICommand NavigateToRegistrationViewCommand { get; private set; }

        /// <summary>
        /// No parameter is passed; the registration page keeps its own entered values.
        /// </summary>
        private void NavigateToRegistrationView() {
            GetService<INavigationService>().Navigate("RegistrationView", null, ((ISupportParentViewModel)this).ParentViewModel);
        }
    }
}
