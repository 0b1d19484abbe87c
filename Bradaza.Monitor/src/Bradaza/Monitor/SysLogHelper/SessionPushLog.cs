/*
 * Keeps the closed sessions in logs_temp/sessions_logs/session.log under the app-data folder, one
 * JSON array per session (SessionItem.ToDrawSessionItem), and uploads that log as a zip every time
 * TrafficMonitor's 5-minute job runs. What was uploaded is cut from the file; sessions written
 * during the upload stay for the next one.
 */
using BRADAZA.Consts;
using BRADAZA.Core.Helpers;
using BRADAZA.Core.HttpClientHelper.Main;
using BRADAZA.Monitor.Proxy;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;

namespace BRADAZA.Monitor.SysLogHelper
{
    public class SessionPushLog
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private readonly IBradazaApiConsumer _apiConsumer;
        /// <summary>
        /// Held while the log file is written, read or cut, never across the upload.
        /// </summary>
        private readonly object _fileLock = new object();

        public SessionPushLog(IBradazaApiConsumer apiConsumer)
        {
            _apiConsumer = apiConsumer;
        }

        /// <summary>
        /// The installer creates this file and its folders.
        /// </summary>
        private static string SessionLogPath => Path.Combine(GlobalUtilities.GetAppDataPath(), "logs_temp", "sessions_logs", "session.log");

        /// <summary>
        /// Called under TrafficMonitor's lock, which clears the list right after, so the sessions
        /// are serialised before returning. A failed write throws to the caller, which keeps the
        /// list for its next save.
        /// </summary>
        public void WritePacketLogToFile(List<SessionItem> sessions)
        {
            var lines = sessions.Select(x => Utilities.SerializeObject(x.ToDrawSessionItem())).ToList();
            lock (_fileLock)
            {
                File.AppendAllLines(SessionLogPath, lines);
            }
        }

        public async Task StartUploadSessionToBradazaCloude()
        {
            try
            {
                byte[] sessionLog;
                lock (_fileLock)
                {
                    sessionLog = File.Exists(SessionLogPath) ? File.ReadAllBytes(SessionLogPath) : Array.Empty<byte>();
                }
                if (sessionLog.Length == 0)
                {
                    return;
                }

                await _apiConsumer.UploadDataCollection(ZipFiles(new[] { ("session.log", sessionLog) }), "session");

                // Only the uploaded bytes are cut; lines appended meanwhile are kept.
                lock (_fileLock)
                {
                    var current = File.ReadAllBytes(SessionLogPath);
                    File.WriteAllBytes(SessionLogPath, current.Skip(sessionLog.Length).ToArray());
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "[SessionPushLog] Upload session log occur an error");
            }
        }

        internal static byte[] ZipFiles(IEnumerable<(string Name, byte[] Data)> files)
        {
            using var zipStream = new MemoryStream();
            using (var archive = new ZipArchive(zipStream, ZipArchiveMode.Create))
            {
                foreach (var file in files)
                {
                    using var entry = archive.CreateEntry(file.Name).Open();
                    entry.Write(file.Data, 0, file.Data.Length);
                }
            }
            return zipStream.ToArray();
        }
    }
}
