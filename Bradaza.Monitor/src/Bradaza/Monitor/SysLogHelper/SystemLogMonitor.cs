/*
 * Sends the error logs every time HomeControl's 20-minute job runs. Under the app-data folder,
 * logs_temp/logs holds the system event logs and logs_temp/troubleshot_tmps the troubleshooting
 * files; both are sent as feedback (the file contents as JSON) and removed once sent. The app's
 * own NLog log files are sent as an "error" data collection, each time only what was written
 * since the previous scan.
 */
using BRADAZA.Consts;
using BRADAZA.Core.Helpers;
using BRADAZA.Core.HttpClientHelper.Main;
using NLog;
using NLog.Targets;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace BRADAZA.Monitor.SysLogHelper
{
    public class SystemLogMonitor
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IBradazaApiConsumer _apiConsumer;
        /// <summary>
        /// Bytes of each NLog log file already sent; a file shorter than that was rolled over and
        /// is sent from its start.
        /// </summary>
        private readonly Dictionary<string, long> _errorLogSent = new Dictionary<string, long>();

        public SystemLogMonitor(IBradazaApiConsumer apiConsumer)
        {
            _apiConsumer = apiConsumer;
        }

        public async Task ScanSystemErrorLog()
        {
            var logsTempFolder = Path.Combine(GlobalUtilities.GetAppDataPath(), "logs_temp");
            await UploadLogFolder(Path.Combine(logsTempFolder, "logs"), "sys_event_logs");
            await UploadLogFolder(Path.Combine(logsTempFolder, "troubleshot_tmps"), "sys_troubleshot_logs");
            await UploadErrorLog();
        }

        private async Task UploadLogFolder(string folder, string dataType)
        {
            try
            {
                var files = Directory.Exists(folder) ? Directory.GetFiles(folder) : Array.Empty<string>();
                if (files.Length == 0)
                {
                    return;
                }
                var json = Utilities.SerializeObject(files.ToDictionary(x => Path.GetFileName(x), x => File.ReadAllText(x)));
                // These types carry no dump: the API sends a placeholder in its place.
                await _apiConsumer.FeedbackData(Encoding.UTF8.GetBytes(json), null, dataType);
                foreach (var file in files)
                {
                    File.Delete(file);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"[SystemLogMonitor] Upload {dataType} occur an error");
            }
        }

        private async Task UploadErrorLog()
        {
            try
            {
                var logFiles = (LogManager.Configuration?.AllTargets.OfType<FileTarget>() ?? Enumerable.Empty<FileTarget>())
                    .Select(x => Path.GetFullPath(x.FileName.Render(LogEventInfo.CreateNullEvent())))
                    .Distinct()
                    .Where(File.Exists);
                var newParts = new List<(string Name, byte[] Data)>();
                var sentLengths = new Dictionary<string, long>();
                foreach (var logFile in logFiles)
                {
                    // NLog may hold the file open while writing.
                    using var stream = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    var sent = _errorLogSent.TryGetValue(logFile, out var length) && length <= stream.Length ? length : 0;
                    if (stream.Length == sent)
                    {
                        continue;
                    }
                    stream.Position = sent;
                    var data = new byte[stream.Length - sent];
                    stream.ReadExactly(data);
                    newParts.Add((Path.GetFileName(logFile), data));
                    sentLengths[logFile] = sent + data.Length;
                }
                if (newParts.Count == 0)
                {
                    return;
                }
                await _apiConsumer.UploadDataCollection(SessionPushLog.ZipFiles(newParts), "error");
                foreach (var item in sentLengths)
                {
                    _errorLogSent[item.Key] = item.Value;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "[SystemLogMonitor] Upload error log occur an error");
            }
        }
    }
}
