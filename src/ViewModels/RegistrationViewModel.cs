/*
 * Collects the user's name and email. The next command is enabled only when the name is non-empty
 * and the email matches the pattern, and it passes a MailAddress built from both to
 * CreateDirectoriesView. A single shared instance keeps the entries when the page is revisited.
 */
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Windows.Input;
using DevExpress.Mvvm;

namespace Welnevel.Ted.Installer.ViewModels {
    public class RegistrationViewModel : NavigationViewModelBase {
        private readonly Regex _emailRegEx;
        private string _name;
        private string _email;
        private static RegistrationViewModel _instance;

        public string Name {
            get { return _name; }
            set {
                _name = value; RaisePropertyChanged(() => Name);
            }
        }

        public string Email {
            get { return _email; }
            set {
                _email = value; RaisePropertyChanged(() => Email);
            }
        }

        public ICommand NavigateToCreateDirectoriesViewCommand { get; private set; }

        public static RegistrationViewModel Instance => _instance ?? (_instance = new RegistrationViewModel());

        private RegistrationViewModel() {
            _emailRegEx = new Regex(@"^[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,}$");
            NavigateToCreateDirectoriesViewCommand = new DelegateCommand(
                () => GetService<INavigationService>().Navigate("CreateDirectoriesView", new MailAddress(Email, Name), ((ISupportParentViewModel)this).ParentViewModel),
                () => !string.IsNullOrEmpty(Name) && IsValidEmailAddress(Email));
        }

        private bool IsValidEmailAddress(string email) {
            return (!string.IsNullOrEmpty(email)) && (_emailRegEx.IsMatch(email));
        }
    }
}
