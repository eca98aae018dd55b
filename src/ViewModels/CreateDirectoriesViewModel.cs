/*
 * Lets the user pick the working folder and starts the elevated preparation step. On construction
 * it looks up an existing disk share named TedShareName through WMI and preselects its folder. The
 * command relaunches this same executable elevated with -prereq arguments, waits for it and turns
 * its exit code into the next page. Code 0 moves on to InstallView with the same MailAddress
 * parameter, 1 or 2 show a matching error, and an exception while launching shows the cancelled
 * message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Mail;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Windows.Input;
using DevExpress.Mvvm;
using static NLog.LogManager;

namespace Welnevel.Ted.Installer.ViewModels {
    public class CreateDirectoriesViewModel : NavigationViewModelBase {
        private const string TedShareName = "TED-VALVIVIO-TEST";
        /// <summary>
        /// Milliseconds, so the child process is waited for at most one minute.
        /// </summary>
        private const int MaxTimeToWait = 60000;

        private string _tedWorkingDirectoryPath;
        /// <summary>
        /// Folder of the share found at construction, or null when none exists. It is compared
        /// later to decide which arguments the elevated run gets.
        /// </summary>
        private readonly string _originalSharePath;

        public string TedWorkingDirectoryPath {
            get { return _tedWorkingDirectoryPath; }
            // HasSelectedWorkingDir is derived from this path, so both notifications are raised.
            // It is also the CanExecute condition of the install command.
            private set {
                _tedWorkingDirectoryPath = value;
                RaisePropertyChanged(() => TedWorkingDirectoryPath);
                RaisePropertyChanged(() => HasSelectedWorkingDir);
            }
        }

        public bool HasSelectedWorkingDir => !string.IsNullOrEmpty(TedWorkingDirectoryPath);

        /// <summary>
        /// Set only in the constructor and with no change notification, so the select-button title
        /// stays fixed for this view model's lifetime.
        /// </summary>
        public bool DoesShareExist { get; private set; }

        public string SelectWorkingDirectoryCommandTitle => DoesShareExist ? "Změnit adresář" : "Vybrat adresář";

        public CreateDirectoriesViewModel() {
            CreateDirecotriesAndStartInstallationCommand = new DelegateCommand(CreateDirecotriesAndStartInstallation, () => HasSelectedWorkingDir);
            SelectWorkingDirectoryCommand = new DelegateCommand(SelectWorkingDirectory);
            DoesShareExist = DoesShareNameExist(TedShareName);
            if (DoesShareExist) {
                TedWorkingDirectoryPath = GetPathToShareName(TedShareName);
            }
            _originalSharePath = TedWorkingDirectoryPath;
        }

        public ICommand CreateDirecotriesAndStartInstallationCommand { get; private set; }
        public ICommand SelectWorkingDirectoryCommand { get; private set; }

        private void SelectWorkingDirectory() {
            var folderDialog = GetService<IFolderBrowserDialogService>();
            if (folderDialog.ShowDialog()) {
                TedWorkingDirectoryPath = folderDialog.ResultPath;
            }
        }

        private void CreateDirecotriesAndStartInstallation() {
            int errorCode;
            try {
                errorCode = CreateShareAndInstallFonts();
            }
            catch (Exception) {
                GetService<INavigationService>().Navigate("ErrorView", GetErrorMessage(Int32.MinValue), ((ISupportParentViewModel)this).ParentViewModel);
                return;
            }
            if (errorCode == 0) {
                GetService<INavigationService>().Navigate("InstallView", Parameter, ((ISupportParentViewModel)this).ParentViewModel);
            } else {
                GetService<INavigationService>().Navigate("ErrorView", GetErrorMessage(errorCode), ((ISupportParentViewModel)this).ParentViewModel);
            }
        }

        private int CreateShareAndInstallFonts() {
            _logger.Debug("+1");
            var userMail = (MailAddress)Parameter;
            var exePath = new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase);
            string args;
            if (TedWorkingDirectoryPath.Equals(_originalSharePath)) {
                args = $"-prereq {QuoteArgument(userMail.Address)} {QuoteArgument(userMail.DisplayName)}";
            }
            else {
                args = $"-prereq {QuoteArgument(userMail.Address)} {QuoteArgument(userMail.DisplayName)} {QuoteArgument(TedWorkingDirectoryPath)} {QuoteArgument(TedShareName)}"; 
            }
            // The runas verb requests elevation for the relaunched copy of this executable.
            using (Process installProcess = new Process {
                StartInfo = {
                    FileName = exePath.LocalPath,
                    Verb = "runas",
                    Arguments = args
                }
            }) {
                _logger.Debug("start installProcess");
                installProcess.Start();
                installProcess.WaitForExit(MaxTimeToWait);
                _logger.Debug($". exit code:{installProcess.ExitCode} hasExited:{installProcess.HasExited}");
                return installProcess.ExitCode;
            }
        }

        /// <summary>
        /// Quotes a value under the Windows command-line rules, where backslashes are literal
        /// unless they come before a quote. A run of n backslashes before a quote becomes 2n+1 so
        /// the quote stays escaped, and a trailing run is doubled so it cannot escape the closing
        /// quote. For example a\"b becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\". Null gives an
        /// empty quoted pair.
        /// </summary>
        private static string QuoteArgument(string value) {
            var builder = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var c in value ?? string.Empty) {
                if (c == '\\') {
                    backslashes++;
                    continue;
                }
                if (c == '"') {
                    builder.Append('\\', backslashes * 2 + 1);
                }
                else {
                    builder.Append('\\', backslashes);
                }
                builder.Append(c);
                backslashes = 0;
            }
            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }

        private static NLog.Logger _logger = GetCurrentClassLogger();

        /// <summary>
        /// Int32.MinValue is the sentinel used when launching threw. Codes 1 and 2 are the child's
        /// exit codes for folder and font failures, and any other code is logged and then throws
        /// NotSupportedException.
        /// </summary>
        private string GetErrorMessage(int errorCode) {
            _logger.Error(errorCode);
            switch (errorCode) {
                case Int32.MinValue: 
                    return "Instalace byla přerušena uživatelem!";
                case 1:
                    return $"Nepodařilo se vytvořit adresář '{TedWorkingDirectoryPath}', který TED potřebuje pro svůj běh.";
                case 2:
                    return "Nepodařilo se nainstalovat mapové fonty, které TED potřebuje pro svůj běh.";
                default:
                    throw new NotSupportedException($"Unsupported ErrorCode={errorCode} when installing directories and fonts!");
            }
        }

        /// <summary>
        /// Counts only Type 0 (disk) shares and matches the name case-insensitively.
        /// </summary>
        private static bool DoesShareNameExist(string shareName) {
            var searcher = new ManagementObjectSearcher("select * from win32_share");
            foreach (var share in searcher.Get().Cast<ManagementObject>()) {
                if (share["Type"].ToString() == "0") {
                    var shareId = share["Name"].ToString();
                    if (shareName.Equals(shareId, StringComparison.InvariantCultureIgnoreCase)) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the Path of the first disk share whose name matches, or null if none does.
        /// </summary>
        private static string GetPathToShareName(string shareName) {
            var searcher = new ManagementObjectSearcher("select * from win32_share");
            foreach (var share in searcher.Get().Cast<ManagementObject>()) {
                if (share["Type"].ToString() == "0") {
                    var shareId = share["Name"].ToString();
                    if (shareName.Equals(shareId, StringComparison.InvariantCultureIgnoreCase)) {
                        return share["Path"].ToString();
                    }
                }
            }
            return null;
        }

    }
}
