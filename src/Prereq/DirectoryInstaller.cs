/*
 * Makes sure a folder exists and is published as a Windows disk share under a given name, using
 * WMI queries and Win32_Share methods. CreateFolderAndShare is the only entry point. It creates
 * the folder, then checks whether a disk share with that name already points at it. If not, it
 * removes any share holding the name and creates a new one. The Debug lines mark entry with a plus
 * and exit with a dot.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using NLog;

namespace Welnevel.Ted.Installer.Prereq {
    static class DirectoryInstaller {

        private static NLog.Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// A share may exist under the requested name but point elsewhere, for example at C:\Old
        /// while C:\Ted is requested. Then DoesShareExist is false and DoesShareNameExist is true,
        /// so the old share is deleted and a new one is created on the requested folder. A share
        /// that already points at the right folder is left as it is.
        /// </summary>
        public static void CreateFolderAndShare(string tedFolder, string tedShareName) {
            _logger.Debug($"+ tedFolder:{tedFolder} tedShareName:{tedShareName}");
            if (!Directory.Exists(tedFolder)) {
                Directory.CreateDirectory(tedFolder);
            }
            if (!DoesShareExist(tedFolder, tedShareName)) {
                if (DoesShareNameExist(tedShareName)) {
                    DeleteShare(tedShareName);
                }
                CreateShare(tedFolder, tedShareName);
            }
            _logger.Debug(".");
        }

        /// <summary>
        /// Keeps only Type 0 (disk) shares from the WMI scan. Name and path must both match
        /// case-insensitively, and the path is compared as plain text, so C:\Ted\ with a trailing
        /// backslash does not match C:\Ted.
        /// </summary>
        private static bool DoesShareExist(string folder, string shareName) {
            var searcher = new ManagementObjectSearcher("select * from win32_share");
            foreach (var share in searcher.Get().Cast<ManagementObject>()) {
                if (share["Type"].ToString() == "0") {
                    var shareId = share["Name"].ToString();
                    var dir = share["Path"].ToString();
                    if ((shareName.Equals(shareId, StringComparison.InvariantCultureIgnoreCase)) 
                        && (folder.Equals(dir, StringComparison.InvariantCultureIgnoreCase))
                        ) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Same scan as DoesShareExist, but only the name has to match, whatever folder the share
        /// points to.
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

        private static void CreateShare(string path, string shareName) {
            _logger.Debug($"+ path:{path} shareName:{shareName}");
            var shareClass = new ManagementClass("win32_share");
            var parameters = shareClass.GetMethodParameters("Create");
            parameters["Description"] = "TED share (Example Maps Ltd.)";
            parameters["Name"] = shareName;
            parameters["Path"] = path;
            parameters["Type"] = 0;
            parameters["MaximumAllowed"] = null;
            parameters["Password"] = null;
            // The Everyone SID is resolved at run time and written out as bytes, since the
            // Win32_Trustee SID property takes the binary form.
            var everyoneSid = (SecurityIdentifier)new NTAccount(null, "EVERYONE").Translate(typeof(SecurityIdentifier));
            var everyoneSidBytes = new byte[everyoneSid.BinaryLength];
            everyoneSid.GetBinaryForm(everyoneSidBytes, 0);
            ManagementObject everyone = new ManagementClass("Win32_Trustee");
            everyone["Domain"] = null;
            everyone["Name"] = "EVERYONE";
            everyone["SID"] = everyoneSidBytes;
            ManagementObject fullAccess = new ManagementClass("Win32_Ace");
            fullAccess["AccessMask"] = 0x1FF1FF;
            // The inheritance flags make the single access entry apply to files and subfolders
            // inside the shared folder.
            fullAccess["AceFlags"] = AceFlags.ObjectInherit | AceFlags.ContainerInherit;
            fullAccess["AceType"] = AceType.AccessAllowed;
            fullAccess["Trustee"] = everyone;
            ManagementObject securityDescriptor = new ManagementClass("Win32_SecurityDescriptor");
            securityDescriptor["ControlFlags"] = 4; //SE_DACL_PRESENT 
            securityDescriptor["DACL"] = new object[] { fullAccess };
            parameters["Access"] = securityDescriptor;
            var outParams = shareClass.InvokeMethod("Create", parameters, null);
            // A missing result object or any non-zero ReturnValue throws, with the code or a dash
            // in the message.
            if ((outParams == null) || ((uint)outParams.Properties["ReturnValue"].Value != 0)) {
                throw new Exception($"Unable to share TED-directory! Error code={(outParams != null ? outParams.Properties["ReturnValue"].Value : "-")}");
            }
            _logger.Debug(".");
        }

        private static void DeleteShare(string shareName) {
            _logger.Debug("+");
            var shareClass = new ManagementClass("Win32_Share");
            // Unlike the lookups above, this enumerates shares of every type. Only the first name
            // match is deleted, and when nothing matches nothing happens.
            foreach (var share in shareClass.GetInstances().Cast<ManagementObject>()) {
                if (Convert.ToString(share["Name"]).Equals(shareName, StringComparison.InvariantCultureIgnoreCase)) {
                    var result = share.InvokeMethod("Delete", new object[] { });
                    if (Convert.ToInt32(result) != 0) {
                        throw new Exception($"Unable to unshare TED-directory! Error code={result}");
                    }
                    break;
                }
            }
            _logger.Debug(".");
        }
    }
}
