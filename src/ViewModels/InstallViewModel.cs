/*
 * Installs two ClickOnce applications one after the other, the editor first and then the manager,
 * through InPlaceHostingManager. For each one, GetManifestAsync runs first. Then
 * GetManifestCompleted checks the requirements and calls DownloadApplicationAsync.
 * DownloadApplicationCompleted either starts the manager or registers the installation with the
 * MailAddress parameter and opens CompletedView. Every failure goes through
 * HandleInstallationError, which cancels, reports and shows ErrorView. A cancel request arrives as
 * a CancelInstallationMessage from the confirmation page.
 */
using System;
using System.Deployment.Application;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using System.Windows.Input;
using DevExpress.Mvvm;
using NLog;
using Welnevel.Ted.Installer.Messages;
using Environment = System.Environment;

namespace Welnevel.Ted.Installer.ViewModels {
    public class InstallViewModel : NavigationViewModelBase {

        private const string EditorManifestPath = @"http://distrib.example/pub/distrib/TED/VALVIVIO-Test/T-EDitor/";
        private const string ManagerManifestPath = @"http://distrib.example/pub/distrib/TED/VALVIVIO-Test/T-Manager/";

        private const string EditorManifestName = @"T-EDitor-Test.application";
        private const string ManagerManifestName = @"T-Manager-Test.application";

        /// <summary>
        /// Stops OnNavigatedTo from starting a second run when the page is shown again, for example
        /// after returning from the cancel page.
        /// </summary>
        private bool _isInstallationRunning;
        /// <summary>
        /// Phase flag: false while the editor is installed, true during the manager.
        /// </summary>
        private bool _isEditorInstalled;

        /// <summary>
        /// Hosting manager for the application currently being installed. It is replaced for the
        /// second application and is null when idle.
        /// </summary>
        private InPlaceHostingManager _iphm;
        private double _installProgress;
        private string _installHint;
        private static InstallViewModel _instance;

        public double InstallProgress {
            get { return _installProgress; }
            private set {
                _installProgress = value;
                RaisePropertyChanged(() => InstallProgress);
            }
        }

        public string InstallHint {
            get { return _installHint; }
            private set {
                _installHint = value;
                RaisePropertyChanged(() => InstallHint);
            }
        }

        public ICommand ConfirmCancelInstallationCommand { get; private set; }

        /// <summary>
        /// The single shared instance keeps the running download, its handlers and its progress
        /// when navigation leaves this page and returns.
        /// </summary>
        public static InstallViewModel Instance => _instance ?? (_instance = new InstallViewModel());

        private InstallViewModel() {
            ConfirmCancelInstallationCommand =
                new DelegateCommand(
                    () => GetService<INavigationService>().Navigate("CancelInstallView", null, ((ISupportParentViewModel)this).ParentViewModel));
            Messenger.Default.Register<CancelInstallationMessage>(this, m => CancelInstallation());
        }

        protected override void OnNavigatedTo() {
            // This check comes before the running check, so a 32-bit system always ends on the
            // error page.
            if (!Environment.Is64BitOperatingSystem) {
                HandleInstallationError("Je podporována jen 64bitová verze.", null);
                return;
            }
            if (_isInstallationRunning) {
                return;
            }
            _isInstallationRunning = true;
            _isEditorInstalled = false;
            InstallProgress = 0;
            InstallHint = "Inicializuji instalaci aplikace T-EDitor...";
            InstallApplication(GetManifestUri(EditorManifestPath, EditorManifestName));
        }

        private void InstallApplication(Uri manifestUri) {
            _logger.Debug($"uri:{manifestUri.AbsoluteUri}");
            try {
                _iphm = new InPlaceHostingManager(manifestUri, false);
                _iphm.GetManifestCompleted += iphm_GetManifestCompleted;
                _iphm.GetManifestAsync();
            }
            catch (UriFormatException ex) {
                HandleInstallationError("Nelze stáhnout instalační soubory aplikace.", ex);
            }
            catch (PlatformNotSupportedException ex) {
                HandleInstallationError("Aplikace vyžadují operační systém Windows XP nebo vyšší.", ex);
            }
            catch (ArgumentException ex) {
                HandleInstallationError("Nelze stáhnout instalační soubory aplikace.", ex);
            }
            catch (Exception ex) {
                _logger.ErrorException("", ex);
                CancelInstallation();
                throw;
            }
        }

        /// <summary>
        /// Progress is set to 100 and the installation is registered before the state is cleared
        /// and the completed page opens.
        /// </summary>
        private async Task ConcludeInstallation() {
            _logger.Debug("+");
            InstallProgress = 100;
            InstallHint = "Dokončuji instalaci...";
            await InstallManager.RegisterInstallation((MailAddress)Parameter);
            ClearInstallation();
            GetService<INavigationService>().Navigate("CompletedView", null, ((ISupportParentViewModel)this).ParentViewModel);
            _logger.Debug(".");
        }

        /// <summary>
        /// Only an active run is cancelled; with no manager, only the flags are reset.
        /// </summary>
        private void CancelInstallation() {
            if (_isInstallationRunning) {
                _iphm?.CancelAsync();
            }
            ClearInstallation();
        }

        private void ClearInstallation() {
            _logger.Debug("");
            if (_iphm != null) {
                // All three handlers are detached before Dispose, so no callback from the disposed
                // manager reaches this view model. The reset flags let the next navigation start
                // again with the editor.
                _iphm.GetManifestCompleted -= iphm_GetManifestCompleted;
                _iphm.DownloadProgressChanged -= iphm_DownloadProgressChanged;
                _iphm.DownloadApplicationCompleted -= iphm_DownloadApplicationCompleted;
                _iphm.Dispose();
            }
            _isInstallationRunning = false;
            _isEditorInstalled = false;
            _iphm = null;
        }

        private Uri GetManifestUri(string manifestBaseFolder, string manifestFileName) {
            // The base must end with a slash or backslash, which is reused as the separator. For
            // example, base/ on a 64-bit system gives base/x64/T-EDitor-Test.application.
            var baseEnd = manifestBaseFolder.Last();
            if ((baseEnd != '\\') && (baseEnd != '/')) {
                throw new ArgumentOutOfRangeException($"manifestBaseFolder path must end with a slash! Manifest path: {manifestBaseFolder}");
            }
            var bitness = Environment.Is64BitOperatingSystem ? "x64" : "x86";
            return new Uri(manifestBaseFolder + bitness + baseEnd + manifestFileName);
        }

        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// This is async void, so callers carry on before the report is sent. The page switches to
        /// ErrorView only once the report completes.
        /// </summary>
        private async void HandleInstallationError(string message, Exception exception) {
            _logger.ErrorException(message, exception);
            CancelInstallation();
            await InstallManager.ReportInstallationError((MailAddress)Parameter, message, exception);
            GetService<INavigationService>().Navigate("ErrorView", message, ((ISupportParentViewModel)this).ParentViewModel);
        }

        private void iphm_GetManifestCompleted(object sender, GetManifestCompletedEventArgs e) {
            _logger.Debug("+");
            // Detached first, so the manifest callback runs once per hosting manager.
            _iphm.GetManifestCompleted -= iphm_GetManifestCompleted;
            if (e.Error != null) {
                HandleInstallationError("Nelze stáhnout instalační soubory aplikace. Zkontrolujte, zda jste připojeni k internetu.", e.Error);
                return;
            }
            try {
                // Passing true grants trust while the application's requirements are asserted.
                _iphm.AssertApplicationRequirements(true);
            }
            catch (Exception ex) {
                HandleInstallationError("Nelze ověřit požadavky aplikace.", ex);
                return;
            }
            // Download handlers are attached only after the requirements check passes.
            _iphm.DownloadProgressChanged += iphm_DownloadProgressChanged;
            _iphm.DownloadApplicationCompleted += iphm_DownloadApplicationCompleted;
            try {
                InstallHint = $"Instaluji {(_isEditorInstalled ? "T-Manager" : "T-EDitor")}...";
                _iphm.DownloadApplicationAsync();
            }
            catch (Exception ex) {
                HandleInstallationError("Nepodařilo se zahájit stahování aplikace.", ex);
            }
            _logger.Debug(".");
        }

        private void iphm_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e) {
            // Maps each application's 0-100 download progress onto half of the bar: the editor on
            // 0-50 and the manager on 50-100. For example, during the manager at 60 with 40
            // reported, startValue is 10, internalProgress is 20 and the step is (40 - 20) / 2 =
            // 10, giving 70.
            var startValue = (InstallProgress < 50) ? InstallProgress : InstallProgress - 50;
            var internalProgress = (startValue * 2);
            var correctedProgress = (e.ProgressPercentage - internalProgress) / 2;
            InstallProgress += correctedProgress;
        }

        private async void iphm_DownloadApplicationCompleted(object sender, DownloadApplicationCompletedEventArgs e) {
            _logger.Debug("");
            // Both handlers are removed before branching, so for the second application only the
            // new hosting manager raises them.
            _iphm.DownloadProgressChanged -= iphm_DownloadProgressChanged;
            _iphm.DownloadApplicationCompleted -= iphm_DownloadApplicationCompleted;
            if (e.Error != null) {
                HandleInstallationError("Nepodařilo se stáhnout a nainstalovat aplikaci.", e.Error);
                return;
            }
            if (_isEditorInstalled) {
                await ConcludeInstallation();
                return;
            }
            else {
                _isEditorInstalled = true;
                InstallProgress = 50;
                InstallHint = "Inicializuji instalaci aplikace T-Manager...";
                // The editor's hosting manager is disposed before a new one is created for the
                // second application.
                _iphm.Dispose();
                _iphm = null;
                InstallApplication(GetManifestUri(ManagerManifestPath, ManagerManifestName));
            }
            _logger.Debug(".");
        }

    }
}
