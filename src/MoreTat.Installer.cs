/*
 * Builds and sends the installer's e-mails: a registration notice, error reports tied to a
 * registrant, and fatal reports with no registrant. Each one first looks up the external IP
 * address and location with a 10-second limit. It then gathers machine, user, processor, memory
 * and screen details into ComputerInformation, formats everything as HTML and hands it to
 * SendGridMailer. When the lookup throws, no ComputerInformation is built and the bodies leave out
 * the machine details; on timeout a placeholder lookup result keeps them. InstallManager is static
 * and shares one mailer and one logger across all calls.
 */
using System;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Linq;
using System.Net.Mail;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.VisualBasic.Devices;
using Newtonsoft.Json;

namespace Welnevel.Ted.Installer
{
    /// <summary>
    /// Every message goes to one fixed recipient through the SendGrid API, with the same text as
    /// both the plain-text and the HTML body.
    /// </summary>
    public class SendGridMailer
    {
        public async Task SendMessage(string subject, string text, bool isHtml)
        {
            await SendMessage(new MailAddress("installer@sender.example", "TED installer"), subject, text, isHtml);
        }

        public async Task SendMessage(MailAddress from, string subject, string text, bool isHtml)
        {
            var client = new SendGrid.SendGridClient("YOUR_SENDGRID_API_KEY");
            var to = new SendGrid.Helpers.Mail.EmailAddress("support@recipient.example", "TED");
            var msg = SendGrid.Helpers.Mail.MailHelper.CreateSingleEmail(new SendGrid.Helpers.Mail.EmailAddress(from.Address, from.DisplayName), to, subject, text, text);
            await client.SendEmailAsync(msg);
        }
    }

    /// <summary>
    /// Sends the registration mail and the error reports, with details of this machine.
    /// </summary>
    public static class InstallManager
    {
        static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        private const string DistributionName = "VALVIVIO-TEST";
        private static readonly SendGridMailer Mailer = new SendGridMailer();

        /// <summary>
        /// Snapshot of this machine taken once in the constructor; the private setters are only
        /// used there.
        /// </summary>
        private class ComputerInformation
        {
            public string MachineName { get; private set; }
            public string Domain { get; private set; }
            public string UserName { get; private set; }
            public string OperatingSystem { get; private set; }
            public string Processor { get; private set; }
            public string ProcessorCoresCount { get; private set; }
            public string ProcessorLogicalCoresCount { get; private set; }
            public ulong RAM { get; private set; }
            public double HorizontalScreenResolution { get; private set; }
            public double VerticalScreenResolution { get; private set; }
            public string IPAddress { get; private set; }
            public string City { get; private set; }
            public double Latitude { get; private set; }
            public double Longitude { get; private set; }

            /// <summary>
            /// First() throws InvalidOperationException when WMI returns no processor, and that
            /// exception reaches the report methods through GetComputerInformationAsync.
            /// </summary>
            public ComputerInformation(IPInfo ipInfo)
            {
                var computerInfo = new ComputerInfo();
                ManagementObject processor;
                using (var mos = new ManagementObjectSearcher("select * from Win32_Processor"))
                using (var processors = mos.Get())
                {
                    // Only the first processor is kept, so on a machine with several processor
                    // packages the name and core counts describe one of them.
                    processor = processors.Cast<ManagementObject>().First();
                }

                this.MachineName = Environment.MachineName;
                this.Domain = Environment.UserDomainName;
                this.UserName = Environment.UserName;
                // The x64 or x86 suffix reflects the operating system's bitness, not this
                // process's, and the OS version string follows in parentheses.
                this.OperatingSystem = $"{computerInfo.OSFullName} x{(Environment.Is64BitOperatingSystem ? "64" : "86")} ({Environment.OSVersion})";
                this.Processor = processor["Name"].ToString();
                this.ProcessorCoresCount = processor["NumberOfCores"].ToString();
                this.ProcessorLogicalCoresCount = processor["NumberOfLogicalProcessors"].ToString();
                this.RAM = computerInfo.TotalPhysicalMemory;
                // The virtual screen spans all monitors in WPF device-independent units, so two
                // 1920x1080 monitors side by side at 100% scaling give 3840x1080.
                this.HorizontalScreenResolution = SystemParameters.VirtualScreenWidth;
                this.VerticalScreenResolution = SystemParameters.VirtualScreenHeight;
                // The lookup's Query field holds the external IP address; on timeout it is null
                // and City is a dash.
                this.IPAddress = ipInfo.Query;
                this.City = ipInfo.City;
                this.Latitude = ipInfo.Lat;
                this.Longitude = ipInfo.Lon;
            }
        }

        #region -- Registration ---------------------------------------------

        /// <summary>
        /// The registrant is used as the sender, and their display name appears in the subject.
        /// </summary>
        public static async Task RegisterInstallation(MailAddress mailAddress)
        {
            _logger.Debug("");
            var subject = $"[TED-INSTALACE] {DistributionName}: Nová instalace - {mailAddress.DisplayName}";
            var message = await CreateRegistrationMessageAsync(mailAddress.DisplayName, mailAddress.Address);
            await Mailer.SendMessage(mailAddress, subject, message, true);
            _logger.Debug(".");
        }

        public static async Task ReportInstallationError(MailAddress mailAddress, string message, Exception exception)
        {
            _logger.Debug("");
            var info = await GetComputerInformationAsync();
            var subject = $"Ted.Installer-{DistributionName}: {mailAddress.DisplayName} - chyba v průběhu instalace";
            var content = CreateErrorMessage(info, message, exception, mailAddress);
            // Logging happens before sending, so the log keeps the full report even when the send
            // throws.
            _logger.ErrorException(content, exception);
            await Mailer.SendMessage(mailAddress, subject, content, true);
        }

        public static async Task ReportInstallationFatalError(Exception exception)
        {
            _logger.Debug("");
            var info = await GetComputerInformationAsync();
            // With no computer information the ?. parts yield empty strings, so the middle of the
            // subject is just two backslashes.
            var subject = $"Ted.Installer-{DistributionName}: {info?.MachineName}\\{info?.Domain}\\{info?.UserName} - Fatal";
            var content = CreateErrorMessage(info, exception.Message, exception);
            _logger.ErrorException(content, exception);
            // Sent from the same mailbox that SendMessage uses as recipient, with no display name.
            await Mailer.SendMessage(new MailAddress("support@recipient.example"), subject, content, true);
        }

        #endregion
        #region -- Helpers --------------------------------------------------

        /// <summary>
        /// When the lookup failed, the body holds only the heading, date and configuration. The
        /// registrant's name and e-mail are left out as well, since they sit inside the info check.
        /// </summary>
        private static async Task<string> CreateRegistrationMessageAsync(string name, string email)
        {
            _logger.Debug($"name:{name} email:{email}");
            var info = await GetComputerInformationAsync();
            var sb = new StringBuilder();

            sb.Append("<p>Nová instalace aplikací TED:<br/><br/></p>");
            // {0:G} writes local time in the current culture's short date and long time pattern.
            sb.AppendFormat("<p>Datum: <b>{0:G}</b><br/>", DateTime.Now);
            sb.AppendFormat("Konfigurace: <b>{0}</b><br/>", DistributionName);
            if (info != null)
            {
                sb.AppendFormat("Počítač: <b>{0}</b><br/>", info.MachineName);
                sb.AppendFormat("Doména: <b>{0}</b><br/>", info.Domain);
                sb.AppendFormat("Uživatel: <b>{0}</b><br/>", info.UserName);
                sb.AppendFormat("Registrační jméno: <b>{0}</b><br/>", name);
                sb.AppendFormat("Registrační e-mail: <b>{0}</b><br/>", email);
                sb.AppendFormat("Operační systém: <b>{0}</b><br/>", info.OperatingSystem);
                sb.AppendFormat("Procesor: <b>{0} (počer jader: {1}; počet logických procesorů: {2})</b><br/>", info.Processor, info.ProcessorCoresCount, info.ProcessorLogicalCoresCount);
                // Bytes are divided by 1024 three times and shown with one decimal, so
                // 17,179,869,184 bytes prints as 16.0 in the current culture's separators.
                sb.AppendFormat("RAM: <b>{0:n1} GB</b><br/>", info.RAM / 1024.0 / 1024.0 / 1024.0);
                sb.AppendFormat("Rozlišení monitoru: <b>{0}x{1}</b><br/>", info.HorizontalScreenResolution, info.VerticalScreenResolution);
                sb.AppendFormat("IP adresa: <b>{0}</b><br/>", info.IPAddress);
                sb.AppendFormat("Město: <b>{0}</b><br/>", info.City);
                // Latitude and longitude go into both the text and the map link in the current
                // culture's number format; after a timeout both are 0.
                sb.AppendFormat("Souřadnice: <b>{0} {1}</b> (<a href=\"http://mapy.cz/?q={0} {1}\" target=\"mapycz\">Mapy.cz</a>)</p>", info.Latitude, info.Longitude);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Uses the same layout as the registration body, with the message and exception added
        /// last. The registrant block appears only when mailAddress is given, which
        /// ReportInstallationError does and ReportInstallationFatalError does not.
        /// </summary>
        private static string CreateErrorMessage(ComputerInformation info, string message, Exception exception, MailAddress mailAddress = null)
        {
            var sb = new StringBuilder();

            sb.Append("<p>V průběhu instalací aplikací TED došlo k chybě:<br/><br/></p>");
            sb.AppendFormat("<p>Datum: <b>{0:G}</b><br/>", DateTime.Now);
            sb.AppendFormat("Konfigurace: <b>{0}</b><br/>", DistributionName);
            if (info != null)
            {
                sb.AppendFormat("Počítač: <b>{0}</b><br/>", info.MachineName);
                sb.AppendFormat("Doména: <b>{0}</b><br/>", info.Domain);
                sb.AppendFormat("Uživatel: <b>{0}</b><br/>", info.UserName);
            }
            if (mailAddress != null)
            {
                sb.AppendFormat("Registrační jméno: <b>{0}</b><br/>", mailAddress.DisplayName);
                sb.AppendFormat("Registrační e-mail: <b>{0}</b><br/>", mailAddress.Address);
            }

            if (info != null)
            {
                sb.AppendFormat("Operační systém: <b>{0}</b><br/>", info.OperatingSystem);
                sb.AppendFormat("Procesor: <b>{0} (počer jader: {1}; počet logických procesorů: {2})</b><br/>", info.Processor, info.ProcessorCoresCount, info.ProcessorLogicalCoresCount);
                sb.AppendFormat("RAM: <b>{0:n1} GB</b><br/>", info.RAM / 1024.0 / 1024.0 / 1024.0);
                sb.AppendFormat("Rozlišení monitoru: <b>{0}x{1}</b><br/>", info.HorizontalScreenResolution, info.VerticalScreenResolution);
                sb.AppendFormat("IP adresa: <b>{0}</b><br/>", info.IPAddress);
                sb.AppendFormat("Město: <b>{0}</b><br/>", info.City);
                sb.AppendFormat("Souřadnice: <b>{0} {1}</b> (<a href=\"http://mapy.cz/?q={0} {1}\" target=\"mapycz\">Mapy.cz</a>)</br></br>", info.Latitude, info.Longitude);
            }

            sb.AppendFormat("<p>Zpráva: <b>{0}</b><br/></p>", message);
            // The exception is formatted with ToString, so its type, message, stack trace and
            // inner exceptions are included.
            sb.AppendFormat("<p>Výjimka:<br/>{0}</p>", exception);

            return sb.ToString();
        }

        /// <summary>
        /// Returns null only when the lookup returned null after an exception; a timeout still
        /// yields a full snapshot.
        /// </summary>
        private static async Task<ComputerInformation> GetComputerInformationAsync()
        {
            _logger.Debug("+");
            var info = await GetExternalIPAddressInfo();
            _logger.Debug("after GetExternalIPAddressInfo");
            return info != null ? new ComputerInformation(info) : null;
        }

        /// <summary>
        /// Target of the JSON response. Json.NET matches property names case-insensitively, so
        /// lowercase keys such as lat and lon fill Lat and Lon.
        /// </summary>
        public class IPInfo
        {
            public string As { get; set; }
            public string City { get; set; }
            public string Country { get; set; }
            public string CountryCode { get; set; }
            public string Isp { get; set; }
            public double Lat { get; set; }
            public double Lon { get; set; }
            public string Org { get; set; }
            public string Query { get; set; }
            public string Region { get; set; }
            public string RegionName { get; set; }
            public string Status { get; set; }
            public string Timezone { get; set; }
            public string Zip { get; set; }
        }

        private static async Task<IPInfo> GetExternalIPAddressInfo()
        {
            _logger.Debug("+");
            try
            {
                using (var client = new WebClient())
                {
                    var download = client.DownloadStringTaskAsync("http://ip-api.com/json");
                    // Whichever task finishes first wins; on timeout the method stops waiting but
                    // does not cancel the download.
                    var completedTask = await Task.WhenAny(download, Task.Delay(10000));
                    if (completedTask == download)
                    {
                        // The download has completed here, so Result does not block. If the
                        // download faulted, Result throws AggregateException, which the catch
                        // below turns into null.
                        return JsonConvert.DeserializeObject<IPInfo>(download.Result);
                    }
                    _logger.Error("Timeout (10s) pri volani sluzby http://ip-api.com/json");
                    // The placeholder keeps the result non-null so reports still carry machine
                    // details, with dashes for text and 0 for coordinates.
                    return new IPInfo { City = "-", Country = "-", Isp = "-", Status = "-" , Lat = 0, Lon = 0};
                }
            }
            catch (Exception exc)
            {
                // Network errors, a faulted download or unparseable JSON are logged here and end
                // in null.
                _logger.Error(exc);
            }
            return null;
        }
#endregion
    }
}
