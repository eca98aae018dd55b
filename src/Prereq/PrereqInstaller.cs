/*
 * Prepares the prerequisites: an optional shared folder, then the embedded fonts. On failure it
 * reports the error, removes the folder if it is empty, and returns a code that shows which step
 * failed.
 */
using NLog;
using System;
using System.IO;
using System.Linq;
using System.Net.Mail;

namespace Welnevel.Ted.Installer.Prereq
{
    class PrereqInstaller
    {
        static Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        public static int InstallPrerequisities(MailAddress installer, string tedFolder, string shareName)
        {
            _logger.Debug($"installer:{installer.Address} tedFolder:{tedFolder} shareName:{shareName}");
            bool folderCreated = false;
            try
            {
                if (!string.IsNullOrEmpty(tedFolder) && !string.IsNullOrEmpty(shareName))
                {
                    DirectoryInstaller.CreateFolderAndShare(tedFolder, shareName);
                }
                // Set even when the folder step was skipped, so any exception from here on counts
                // as a font failure.
                folderCreated = true;
                FontInstaller.InstallAll();
            }
            catch (Exception ex)
            {
                string text = folderCreated ? "Nepodařilo se nainstalovat některý font!" : $"Nepodařilo se vytvořit adresář {tedFolder} sdílený jako {shareName} !";
                _logger.ErrorException(text, ex);
                InstallManager.ReportInstallationError(installer, text, ex);
                CleanInstallation(tedFolder);
                // 1 means the folder or share could not be created, 2 means a font failed, and 0
                // (below) means success.
                return folderCreated ? 2 : 1;
            }
            return 0;
        }

        private static void CleanInstallation(string tedFolderPath)
        {
            if (string.IsNullOrEmpty(tedFolderPath))
            {
                return;
            }
            var tedDirInfo = new DirectoryInfo(tedFolderPath);
            // Deletes the folder only if it exists and is empty. Any failure to delete is ignored.
            if (tedDirInfo.Exists && !tedDirInfo.EnumerateDirectories().Any() && !tedDirInfo.EnumerateFileSystemInfos().Any() && !tedDirInfo.EnumerateFiles().Any())
            {
                try
                {
                    tedDirInfo.Delete();
                }
                catch
                {
                }
            }
        }
    }
}
