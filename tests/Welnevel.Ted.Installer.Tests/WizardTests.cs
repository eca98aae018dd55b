/*
 * Tests the installer wizard's view models, with fakes in place of navigation and the window. The
 * constructor registers both fakes on the main view model. The Show helper then gives each screen
 * view model a parameter, sets the main view model as its parent and calls OnNavigatedTo, in the
 * order FrameNavigationService.Navigate uses. GetService on a screen finds nothing of its own and
 * so falls back to the parent's fakes. The fakes record the last Navigate call and count GoBack
 * and Close calls, and the tests assert on those records.
 */
using System.ComponentModel;
using System.Net.Mail;
using DevExpress.Mvvm;
using Welnevel.Ted.Installer.Messages;
using Welnevel.Ted.Installer.ViewModels;
using Xunit;

namespace Welnevel.Ted.Installer.Tests
{
    /// <summary>
    /// The wizard's view models, joined as MainWindow.xaml joins them: the services sit on the main
    /// view model, and each screen gets its parameter and parent from navigation.
    /// </summary>
    public class WizardTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so every test starts with a
        /// fresh main view model and fresh fakes.
        /// </summary>
        private readonly MainWindowViewModel _main = new MainWindowViewModel();
        private readonly FakeNavigationService _navigation = new FakeNavigationService();
        private readonly FakeWindowService _window = new FakeWindowService();

        public WizardTests()
        {
            _main.RegisterService(_navigation);
            _main.RegisterService(_window);
        }

        [Fact]
        public void WelcomeGoesToRegistration()
        {
            var welcome = Show(new WelcomeViewModel(), null);

            welcome.NavigateToRegistrationViewCommand.Execute(null);

            Assert.Equal("RegistrationView", _navigation.ViewName);
            // The new screen's parent is expected to be the main view model rather than the
            // welcome screen, so that the next screen still finds the services through its parent.
            Assert.Same(_main, _navigation.ParentViewModel);
        }

        [Fact]
        public void RegistrationNeedsNameAndValidEmailThenGoesToCreateDirectories()
        {
            // This is a shared instance, so Name and Email may hold values from earlier use, and
            // the test sets both before each check.
            var registration = Show(RegistrationViewModel.Instance, null);
            var next = registration.NavigateToCreateDirectoriesViewCommand;

            // The test expects these to fail: an empty name, a domain without a dot such as
            // "example", and an address with a space. A top-level domain such as "online" is
            // expected to pass.
            registration.Name = "";
            registration.Email = "jan.novak@example.com";
            Assert.False(next.CanExecute(null));
            registration.Name = "Jan Novák";
            registration.Email = "jan.novak@example";
            Assert.False(next.CanExecute(null));
            registration.Email = "jan novak@example.com";
            Assert.False(next.CanExecute(null));
            registration.Email = "jan.novak@firma.online";
            Assert.True(next.CanExecute(null));
            registration.Email = "jan.novak@example.com";
            Assert.True(next.CanExecute(null));

            next.Execute(null);

            Assert.Equal("CreateDirectoriesView", _navigation.ViewName);
            // The registration is expected to travel to the next screen as one MailAddress, with
            // the name as its DisplayName.
            var mail = Assert.IsType<MailAddress>(_navigation.Parameter);
            Assert.Equal("jan.novak@example.com", mail.Address);
            Assert.Equal("Jan Novák", mail.DisplayName);
            Assert.Same(_main, _navigation.ParentViewModel);
        }

        [Fact]
        public void ClosingTheWindowAsksFirstAndClosesAfterRequestClose()
        {
            var closing = new CancelEventArgs();
            // The command takes the closing event's CancelEventArgs as its parameter, and is
            // expected to stop the close and show the cancel screen instead.
            _main.NavigateToCancelInstallViewCommand.Execute(closing);

            Assert.True(closing.Cancel);
            Assert.Equal("CancelInstallView", _navigation.ViewName);
            Assert.Same(_main, _navigation.ParentViewModel);

            // Clearing ViewName lets the final Assert.Null prove that the second close did not
            // navigate.
            _navigation.ViewName = null;
            _main.RequestClose();
            closing = new CancelEventArgs();
            _main.NavigateToCancelInstallViewCommand.Execute(closing);

            // One Close is expected after RequestClose, and the second closing event is not
            // cancelled.
            Assert.Equal(1, _window.CloseCount);
            Assert.False(closing.Cancel);
            Assert.Null(_navigation.ViewName);
        }

        [Fact]
        public void ClosingTheWindowOnTheCancelScreenIsNotStopped()
        {
            // The fake's current screen is set to an instance of the local CancelInstallView
            // class, and closing from it is expected neither to be stopped nor to navigate.
            _navigation.Current = new CancelInstallView();
            var closing = new CancelEventArgs();

            _main.NavigateToCancelInstallViewCommand.Execute(closing);

            Assert.False(closing.Cancel);
            Assert.Null(_navigation.ViewName);
        }

        [Fact]
        public void CancelScreenGoesBackOrCancelsTheInstallationAndCloses()
        {
            var cancelMessages = 0;
            // Messenger.Default is static and keeps every registration, so the count goes through
            // this local variable and only this handler's calls are counted.
            Messenger.Default.Register<CancelInstallationMessage>(this, message => cancelMessages++);
            var cancel = Show(new CancelInstallViewModel(), null);

            cancel.GoBackCommand.Execute(null);
            Assert.Equal(1, _navigation.GoBackCount);
            Assert.Equal(0, cancelMessages);

            // Close is expected to send exactly one CancelInstallationMessage and then close the
            // window, while GoBack sends none.
            cancel.CloseCommand.Execute(null);
            Assert.Equal(1, cancelMessages);
            Assert.Equal(1, _window.CloseCount);
        }

        [Fact]
        public void ErrorScreenShowsTheMessageAndCloses()
        {
            // The string parameter is expected to appear unchanged as ErrorMessage.
            var error = Show(new ErrorViewModel(), "Nepodařilo se nainstalovat mapové fonty.");

            Assert.Equal("Nepodařilo se nainstalovat mapové fonty.", error.ErrorMessage);
            error.CloseCommand.Execute(null);
            Assert.Equal(1, _window.CloseCount);
        }

        /// <summary>What FrameNavigationService does with a new screen's view model.</summary>
        private T Show<T>(T viewModel, object parameter) where T : ViewModelBase
        {
            ((ISupportParameter)viewModel).Parameter = parameter;
            ((ISupportParentViewModel)viewModel).ParentViewModel = _main;
            ((ISupportNavigation)viewModel).OnNavigatedTo();
            return viewModel;
        }

        private class CancelInstallView
        {
        }

        private class FakeNavigationService : INavigationService
        {
            /// <summary>
            /// Defaults to a plain object, so the current screen counts as the cancel screen only
            /// where a test sets it.
            /// </summary>
            public object Current { get; set; } = new object();
            public string ViewName { get; set; }
            public object Parameter { get; private set; }
            public object ParentViewModel { get; private set; }
            public int GoBackCount { get; private set; }

            /// <summary>
            /// Each call overwrites the previous one, so the assertions see only the last
            /// navigation.
            /// </summary>
            public void Navigate(string viewName, object parameter, object parentViewModel)
            {
                ViewName = viewName;
                Parameter = parameter;
                ParentViewModel = parentViewModel;
            }

            public void GoBack()
            {
                GoBackCount++;
            }
        }

        private class FakeWindowService : ICurrentWindowService
        {
            public int CloseCount { get; private set; }

            public void Close()
            {
                CloseCount++;
            }
        }
    }
}
