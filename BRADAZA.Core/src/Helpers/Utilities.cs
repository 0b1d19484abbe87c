using BRADAZA.Core.Consts;
using Newtonsoft.Json;
using NLog;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace BRADAZA.Core.Helpers
{
    /// <summary>
    /// Small helpers for JSON, text, time stamps, the package identity and the byte layout of the
    /// policy server's frames (big-endian).
    /// </summary>
    public static class Utilities
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Returned by GetCurrentPackageFullName when the process has no package identity.
        /// </summary>
        public const int APPMODEL_ERROR_NO_PACKAGE = 15700;

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder packageFullName);

        public static bool IsNetworkAvailable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        public static string SerializeObject(this object data)
        {
            return JsonConvert.SerializeObject(data);
        }

        public static T DeSerializeObject<T>(this string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }

        /// <summary>
        /// Lower case without white space, so "Grace Period" gives "graceperiod".
        /// </summary>
        public static string NormalizeText(this string text)
        {
            return new string((text ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();
        }

        public static int GetCurrentPackageFullName()
        {
            return GetPackageFullName(out _);
        }

        public static string GetRootPath()
        {
            return AppContext.BaseDirectory.TrimEnd('\\', '/');
        }

        /// <summary>
        /// Full name of the package the process runs in; empty when it has none.
        /// </summary>
        public static string ApplicationIdentity()
        {
            GetPackageFullName(out var packageFullName);
            return packageFullName;
        }

        private static int GetPackageFullName(out string packageFullName)
        {
            packageFullName = string.Empty;
            try
            {
                int length = 0;
                var result = GetCurrentPackageFullName(ref length, null);
                if (result == APPMODEL_ERROR_NO_PACKAGE)
                {
                    return result;
                }
                var name = new StringBuilder(length);
                result = GetCurrentPackageFullName(ref length, name);
                packageFullName = name.ToString();
                return result;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "[Identity Info] Get package full name failed");
                return APPMODEL_ERROR_NO_PACKAGE;
            }
        }

        /// <summary>
        /// Kills the other processes of this program, then this one when isKillCurrent is set.
        /// </summary>
        public static void KillAllProcess(bool isKillCurrent, int currentProcessId)
        {
            var current = Process.GetProcessById(currentProcessId);
            foreach (var process in Process.GetProcessesByName(current.ProcessName).Where(p => p.Id != currentProcessId))
            {
                process.Kill();
            }
            if (isKillCurrent)
            {
                current.Kill();
            }
        }

        /// <summary>
        /// Start of the threat chart bucket holding now, e.g. today 08:00 at 09:30.
        /// </summary>
        public static DateTime GetThreatTime()
        {
            var now = DateTime.Now;
            return now.Date.AddHours(AppConsts.THREAT_CHART_TIME_POINT.Where(h => h <= now.Hour).Max());
        }

        /// <summary>
        /// Seconds since 1970 (UTC).
        /// </summary>
        public static long GetCurrentTimeStamp()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        public static long GetTimeMiliseconds(DateTime dateTime)
        {
            return new DateTimeOffset(dateTime).ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Lower-case hex, as the API's sha256 lists hold it.
        /// </summary>
        public static string EncryptSHA256(string text)
        {
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty))).ToLowerInvariant();
        }

        public static byte[] GetByte(ushort value)
        {
            return new[] { (byte)(value >> 8), (byte)value };
        }

        public static int GetNumberFromBigByteOrder(byte[] bytes)
        {
            int value = 0;
            foreach (var b in bytes)
            {
                value = (value << 8) | b;
            }
            return value;
        }

        /// <summary>
        /// A new random passphrase for one policy request.
        /// </summary>
        public static string GenSessionKey()
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            return RandomNumberGenerator.GetString(chars, 32);
        }

        public static int GetZstpRequestId()
        {
            return RandomNumberGenerator.GetInt32(1, int.MaxValue);
        }

        public static string Base64Encode(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }
    }
}
