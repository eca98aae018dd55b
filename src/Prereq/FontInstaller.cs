/*
 * Installs every TrueType font embedded in the executing assembly into the Windows Fonts folder.
 * The file and font names come from the resource name, and the folder comes from SHGetFolderPath.
 * A font whose file already exists there is skipped completely. Otherwise the resource bytes are
 * copied out and a .FOT resource file is built and loaded with GDI. The font is then registered
 * under the machine's Fonts registry key, and a font-change message is broadcast.
 */
using NLog;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Welnevel.Ted.Installer.Prereq
{
    internal static class FontInstaller
    {
        static Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// CSIDL value that selects the Fonts folder in SHGetFolderPath.
        /// </summary>
        private const int CsidlFonts = 0x0014;

        /// <summary>
        /// Capacity given to the path buffer so SHGetFolderPath has room to write a full path.
        /// </summary>
        private const int MaxPath = 260;

        [DllImport("shfolder.dll", CharSet = CharSet.Auto)]
        private static extern int SHGetFolderPath(IntPtr hwndOwner, int nFolder, IntPtr hToken, int dwFlags, StringBuilder lpszPath);

        /// <summary>
        /// SetLastError is enabled so that Marshal.GetLastWin32Error can read the error code left
        /// by this call.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "AddFontResourceW", SetLastError = true)]
        private static extern int AddFontResource(
      [In][MarshalAs(UnmanagedType.LPWStr)]string lpFileName);
        [DllImport("gdi32", EntryPoint = "RemoveFontResource")]
        static extern bool RemoveFontResourceW(string lpFileName);


        [DllImport("gdi32.dll")]
        static extern Int32 CreateScalableFontResource(UInt32 fdwHidden, string lpszFontRes, string lpszFontFile, string lpszCurrentPath);


        private const uint WM_FONTCHANGE = 0x1d;
        /// <summary>
        /// Broadcast handle, so the font-change message reaches every top-level window.
        /// </summary>
        private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xffff);
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);


        public static void InstallAll()
        {
            // Only resources ending in ".ttf" in any letter case are installed, one at a time. An
            // exception from one font stops the fonts after it.
            foreach (string fontResourceName in Assembly.GetExecutingAssembly().GetManifestResourceNames().Where(x => x.EndsWith(".ttf", StringComparison.InvariantCultureIgnoreCase)))
            {
                InstallFont(fontResourceName);
            }
        }

        private static string GetFontsPath()
        {
            var stringBuilder = new StringBuilder(MaxPath);
            SHGetFolderPath(IntPtr.Zero, CsidlFonts, IntPtr.Zero, 0, stringBuilder);
            return stringBuilder.ToString();
        }

        /// <summary>
        /// The order matters: copy the file, build the .FOT from it, load it, register it, then
        /// notify. A load error throws before the registry value is written.
        /// </summary>
        private static void InstallFont(string fontResourceName)
        {
            _logger.Debug("+");
            var fontName = GetFontNameFromFontResourceName(fontResourceName);
            var fontFileName = GetFontFileNameFromFontResourceName(fontResourceName);
            var fontsPath = GetFontsPath();

            var fontPath = Path.Combine(fontsPath, fontFileName);
            var fontResourceFilePath = Path.Combine(fontsPath, $"{fontName}.FOT");

            _logger.Debug($"fontName:{fontName} fontFileName:{fontFileName} fontsPath:{fontsPath}");

            // Any existing file of that name causes a skip, even one that was never registered, so
            // a rerun does not overwrite or reinstall.
            if (!File.Exists(fontPath))
            {
                using (Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(fontResourceName))
                using (Stream fileStream = File.Create(fontPath))
                {
                    CopyStream(resourceStream, fileStream);
                }

                _logger.Debug("CreateScalableFontResource");
                // The .FOT is written into the Fonts folder beside the copied .ttf and named after
                // the font, for example Foo.FOT.
                CreateScalableFontResource(0, fontResourceFilePath, fontPath, string.Empty);

                _logger.Debug("AddFontResource");
                AddFontResource(fontResourceFilePath);
                // Read straight after AddFontResource so that no later call replaces the error
                // code.
                int lastError = Marshal.GetLastWin32Error();
                if (lastError != 0)
                {
                    var ex = new Win32Exception(lastError);
                    throw new Win32Exception(lastError, $"Unable to install font '{fontName}': ErrorCode={lastError}, Message={ex.Message}");
                }

                // The value name is the font name plus " (TrueType)". The data is the bare file
                // name, relative to the Fonts folder.
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts", $"{fontName} (TrueType)", fontFileName, RegistryValueKind.String);

                SendMessage(HWND_BROADCAST, WM_FONTCHANGE, IntPtr.Zero, IntPtr.Zero);
                _logger.Debug(".");
            }
        }

        /// <summary>
        /// Example: for "App.Fonts.Foo.ttf" the file name is "Foo.ttf", so the text before the last
        /// ".ttf" gives "Foo".
        /// </summary>
        private static string GetFontNameFromFontResourceName(string fontResourceName)
        {
            string fontFileName = GetFontFileNameFromFontResourceName(fontResourceName);

            return fontFileName.Substring(0, fontFileName.LastIndexOf(".ttf", StringComparison.InvariantCultureIgnoreCase));
        }

        private static string GetFontFileNameFromFontResourceName(string fontResourceName)
        {
            // The text after the last "Fonts." (6 characters) is taken, so "App.Fonts.Foo.ttf"
            // gives "Foo.ttf". If "Fonts." is absent, LastIndexOf returns -1 and the text is cut
            // from index 5.
            return fontResourceName.Substring(fontResourceName.LastIndexOf("Fonts.", StringComparison.InvariantCultureIgnoreCase) + 6);
        }

        private static void CopyStream(Stream input, Stream output)
        {
            byte[] buffer = new byte[8192];

            int bytesRead;
            // Copies in 8192-byte chunks until Read returns 0 at the end of the stream.
            while ((bytesRead = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                output.Write(buffer, 0, bytesRead);
            }
        }
    }
}
