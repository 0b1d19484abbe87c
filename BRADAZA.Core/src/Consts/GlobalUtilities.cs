using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace BRADAZA.Consts
{
    /// <summary>
    /// Helpers shared by the app, the monitor and the installer: the app-data folder, the install
    /// log, blocking waits on async work and byte array joins.
    /// </summary>
    public static class GlobalUtilities
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        private const string APP_DATA_FOLDER = "Ixtanix_Bradaza";
        private const string INSTALL_LOG_FILE = "install.log";
        private static readonly object _installLogLock = new object();

        /// <summary>
        /// Runs the task on the thread pool and waits for it, so a caller on the UI thread does not
        /// deadlock on its own synchronisation context.
        /// </summary>
        public static T RunSync<T>(Func<Task<T>> func)
        {
            return Task.Run(func).GetAwaiter().GetResult();
        }

        public static void RunSync(Func<Task> func)
        {
            Task.Run(func).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Folder of the database, the logs and the stored login; the uninstaller deletes it.
        /// </summary>
        public static string GetAppDataPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), APP_DATA_FOLDER);
        }

        public static void CreateLogFile()
        {
            var logFile = Path.Combine(GetAppDataPath(), INSTALL_LOG_FILE);
            if (!File.Exists(logFile))
            {
                File.CreateText(logFile).Close();
            }
        }

        /// <summary>
        /// Appends a timestamped line to the install log; a failed write is only reported to NLog.
        /// </summary>
        public static void TraceLog_Install(string message)
        {
            try
            {
                lock (_installLogLock)
                {
                    File.AppendAllText(Path.Combine(GetAppDataPath(), INSTALL_LOG_FILE),
                        DateTime.Now.ToString(Core.Consts.AppConsts.DATE_TIME_FORMAT_HOURS) + " " + message + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "[Installer] Write install log failed: " + message);
            }
        }

        public static void OpenUrlBrowser(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Open url in browser failed: " + url);
            }
        }

        public static byte[] CombineBytes(params byte[][] arrays)
        {
            var length = 0;
            foreach (var array in arrays)
            {
                length += array.Length;
            }
            var result = new byte[length];
            var offset = 0;
            foreach (var array in arrays)
            {
                Buffer.BlockCopy(array, 0, result, offset, array.Length);
                offset += array.Length;
            }
            return result;
        }

        public static byte[] CopyByteArray(byte[] source, int offset, int count)
        {
            var result = new byte[count];
            Buffer.BlockCopy(source, offset, result, 0, count);
            return result;
        }
    }
}
