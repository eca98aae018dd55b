/*
 * Starts the WPF application. The constructor lets the runtime load missing assemblies from
 * resources embedded in this executable. OnStartup configures file logging and hooks the UI-thread
 * and unobserved-task exception handlers. It then either runs a windowless prerequisite install
 * and exits, or continues normal startup. Both handlers send a fatal report through
 * InstallManager, show an error box and close the main window.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DevExpress.Xpf.Core;

namespace Welnevel.Ted.Installer
{
    public partial class App : Application
    {
        private static NLog.Logger _logger;

        public App()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                // Only the simple name is used, so a request for "NLog, Version=...,
                // Culture=neutral" looks for the resource ending in EmbeddedAssemblies.NLog.dll,
                // whatever version was asked for.
                string resourceName = $"Welnevel.Ted.Installer.EmbeddedAssemblies.{new AssemblyName(args.Name).Name}.dll";
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        return null;
                    }
                    byte[] assemblyData = new byte[stream.Length];
                    stream.Read(assemblyData, 0, assemblyData.Length);
                    return Assembly.Load(assemblyData);
                }
            };
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            NlogConfig("Welnevel.Ted.Installer");
            Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            // Expected form: -prereq <address> <displayName> [<folder> <share>]. With three or four
            // arguments, the folder and share stay null.
            if (e.Args.Length > 2)
            {
                if (e.Args[0].Equals("-prereq", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Index 2 is the display name. The folder and share need at least five arguments.
                    string tedFolder = e.Args.Length > 4 ? e.Args[3] : null;
                    string shareName = e.Args.Length > 4 ? e.Args[4] : null;
                    // MailAddress takes the second argument as the address and the third as its
                    // display name. The installer's return value becomes the process exit code,
                    // and normal startup is never reached.
                    Environment.Exit(Prereq.PrereqInstaller.InstallPrerequisities(new System.Net.Mail.MailAddress(e.Args[1], e.Args[2]), tedFolder, shareName));
                    return;
                }
            }
            base.OnStartup(e);
        }

        private void TaskScheduler_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            // Marking the exception observed stops the runtime from treating it as unhandled. The
            // report and message box are then marshalled to the UI thread, because this event is
            // raised on a background thread.
            e.SetObserved();
            Current.Dispatcher.Invoke(async () =>
            {
                await InstallManager.ReportInstallationFatalError(e.Exception.GetBaseException());
                this.ShowErrorMessageBox(e.Exception.GetBaseException().Message);
                Current.MainWindow?.Close();
            });
        }

        private async void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Handled must be set before the first await. The async void handler returns to WPF at
            // that await, so a later assignment would come too late to mark the exception handled.
            e.Handled = true;
            await InstallManager.ReportInstallationFatalError(e.Exception);
            this.ShowErrorMessageBox(e.Exception.GetBaseException().Message);
            Current.MainWindow?.Close();
        }

        private void ShowErrorMessageBox(string msg)
        {
            MessageBox.Show($"Chyba {msg}", "TED instalátor", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void NlogConfig(string filename)
        {
            var configuration = new NLog.Config.LoggingConfiguration();
            var file = new NLog.Targets.FileTarget()
            {
                FileName = $"{filename}.log",
                Layout = @"${date:format=:yyyy-MM-dd\ HH\:mm\:ss} ${level:uppercase=true} - ${callsite:includeSourcePath=false}: ${message} ${exception:format=tostring}"
            };
            configuration.AddTarget("logfile", file);
            // The "*" pattern at Debug level sends every logger's Debug and higher messages to the
            // one file, named by the argument plus .log.
            var rule = new NLog.Config.LoggingRule("*", NLog.LogLevel.Debug, file);
            configuration.LoggingRules.Add(rule);
            NLog.LogManager.Configuration = configuration;

            _logger = NLog.LogManager.GetCurrentClassLogger();
            _logger.Debug("Start");
        }
    }

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : DXWindow
    {
        public MainWindow()
        {
            this.InitializeComponent();
            ThemeManager.ApplicationThemeName = "MetropolisLight";
        }
    }
}
