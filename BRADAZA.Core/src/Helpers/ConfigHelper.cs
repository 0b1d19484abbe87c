using BRADAZA.Consts;
using BRADAZA.Core.Dtos.Authent;
using BRADAZA.Core.Dtos.Authentication;
using Newtonsoft.Json;
using NLog;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Management;

namespace BRADAZA.Core.Helpers
{
    /// <summary>
    /// Settings from the running program's config file, and the state kept in the app-data
    /// folder: the stored login (JSON) and the device UUID.
    /// </summary>
    public static class ConfigHelper
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private const string LOGIN_FILE = "login.json";
        private const string DEVICE_UUID_FILE = "device.uuid";
        private static readonly object _fileLock = new object();

        public static string GetByKey(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }

        /// <summary>
        /// Keeps the licence status with the stored login, so it is known at the next start.
        /// </summary>
        public static void SaveLicenseStatus(string licenseStatus)
        {
            var loginInfo = GetStoreLoginInfo();
            if (loginInfo != null)
            {
                loginInfo.LicenseStatus = licenseStatus;
                SaveLoginInfo(loginInfo);
            }
        }

        /// <summary>
        /// A random id made at the first call and kept in the app-data folder.
        /// </summary>
        public static string GetDeviceUUId()
        {
            var path = Path.Combine(GlobalUtilities.GetAppDataPath(), DEVICE_UUID_FILE);
            lock (_fileLock)
            {
                if (File.Exists(path))
                {
                    var uuid = File.ReadAllText(path).Trim();
                    if (!string.IsNullOrEmpty(uuid)) return uuid;
                }
                Directory.CreateDirectory(GlobalUtilities.GetAppDataPath());
                var newUuid = Guid.NewGuid().ToString();
                File.WriteAllText(path, newUuid);
                return newUuid;
            }
        }

        /// <summary>
        /// Device fields for the login and refresh bodies. The model, firewall and antivirus
        /// statuses come from WMI and COM; where those are missing the fields stay empty.
        /// </summary>
        public static WinDeviceInfoDto GetWinDeviceInfo()
        {
            var deviceInfo = new WinDeviceInfoDto
            {
                DeviceName = Environment.MachineName,
                DisplayName = Environment.MachineName,
                Version = Environment.OSVersion.Version.ToString()
            };
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Model FROM Win32_ComputerSystem"))
                {
                    foreach (ManagementObject queryObj in searcher.Get())
                    {
                        deviceInfo.Model = queryObj["Model"]?.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "[Device info] Get device model failed");
            }
            try
            {
                var fwMgr = (NetFwTypeLib.INetFwMgr)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwMgr", true));
                deviceInfo.FirewallStatus = fwMgr.LocalPolicy.CurrentProfile.FirewallEnabled.ToString();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "[Device info] Get firewall status failed");
            }
            try
            {
                var antivirus = AntivirusStatusHelper.GetAntivirusStatus().FirstOrDefault();
                if (antivirus != null)
                {
                    deviceInfo.AntiVirusName = antivirus.Name;
                    deviceInfo.AntiVirusStatus = antivirus.Enabled.ToString();
                    deviceInfo.AntiVirusUpToDate = antivirus.UpToDate.ToString();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "[Device info] Get antivirus status failed");
            }
            return deviceInfo;
        }

        public static void SaveLoginInfo(LoginTokenStore loginInfo)
        {
            lock (_fileLock)
            {
                Directory.CreateDirectory(GlobalUtilities.GetAppDataPath());
                File.WriteAllText(Path.Combine(GlobalUtilities.GetAppDataPath(), LOGIN_FILE), JsonConvert.SerializeObject(loginInfo));
            }
        }

        /// <summary>
        /// Null when nobody is signed in, or when the stored login can't be read.
        /// </summary>
        public static LoginTokenStore GetStoreLoginInfo()
        {
            try
            {
                var path = Path.Combine(GlobalUtilities.GetAppDataPath(), LOGIN_FILE);
                lock (_fileLock)
                {
                    return File.Exists(path) ? JsonConvert.DeserializeObject<LoginTokenStore>(File.ReadAllText(path)) : null;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "[Config] Read stored login failed");
                return null;
            }
        }

        public static void RemoveLoginConfig()
        {
            lock (_fileLock)
            {
                Directory.CreateDirectory(GlobalUtilities.GetAppDataPath());
                File.Delete(Path.Combine(GlobalUtilities.GetAppDataPath(), LOGIN_FILE));
            }
        }
    }
}
