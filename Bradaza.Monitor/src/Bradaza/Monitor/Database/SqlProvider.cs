/*
 * Keeps the monitor's local state in one SQLite file under the app-data folder. WhiteList holds
 * realtime verdicts with an expiry in seconds, ScanSession holds one scan count per day string,
 * and AppConfigs holds key/value settings. ThreatDetected holds threat counts keyed by a formatted
 * time, and BlockWebsiteTbl holds serialized block responses per domain. Init must run before
 * anything else so that the file and tables exist. Day- and time-keyed rows are written by
 * checking for the key first and then inserting or updating, so each key keeps one row when
 * written through these methods.
 */
using BRADAZA.Core.Consts;
using BRADAZA.Core.Dtos;
using BRADAZA.Core.Dtos.ZstpDtos;
using BRADAZA.Core.Helpers;
using BRADAZA.Monitor.Proxy;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace BRADAZA.Monitor.Database
{
    /// <summary>
    /// Static SQLite access layer. Every method serializes on _lockObj and
    /// opens a fresh connection per call; failures are logged and swallowed, so callers get
    /// defaults (0, empty string, empty collections) instead of exceptions.
    /// </summary>
    public class SqlProvider
    {
        static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Monitor locks are reentrant, so methods that already hold this object can call
        /// CheckExistSessionBYDay or CheckExistThreat on the same thread without blocking.
        /// </summary>
        static object _lockObj = new object();
        private static string _sqlDbFilePath;
        /// <summary>
        /// Computed on first use and cached, so every connection and the existence check in Init
        /// use one path.
        /// </summary>
        private static string SqlDbFilePath
        {
            get
            {
                if (String.IsNullOrEmpty(_sqlDbFilePath))
                {
                    _sqlDbFilePath = Path.Combine(Consts.GlobalUtilities.GetAppDataPath(), "BradazaDb.db");
                }

                return _sqlDbFilePath;
            }
        }
        /// <summary>
        /// Connection string for every call; each method builds and disposes its own connection
        /// from it.
        /// </summary>
        private static string Connection => "URI=file:" + SqlDbFilePath;

        /// <summary>
        /// If Init fails, the error is only logged, and later calls then fail in their own try
        /// blocks and return their defaults.
        /// </summary>
        public static void Init()
        {
            try
            {
                if (!File.Exists(SqlDbFilePath))
                {
                    string databasePath = Consts.GlobalUtilities.GetAppDataPath();
                    if (!Directory.Exists(databasePath))
                    {
                        Directory.CreateDirectory(databasePath);
                    }

                    // CreateFile makes an empty file, which SQLite opens as an empty database for
                    // the schema step that follows.
                    SQLiteConnection.CreateFile(SqlDbFilePath);
                }

                CreateSchemaIfNotExists();
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Can not init SQL lite database: ");
            }

        }

        /// <summary>
        /// Each statement uses IF NOT EXISTS, so running this on every Init leaves existing tables
        /// and rows as they are.
        /// </summary>
        private static void CreateSchemaIfNotExists()
        {
            lock (_lockObj)
            {
                using (var connection = new SQLiteConnection(Connection))
                {
                    connection.Open();

                    using (var dbCmd = new SQLiteCommand(connection))
                    {
                        dbCmd.CommandText = "CREATE TABLE IF NOT EXISTS WhiteList (id INTEGER PRIMARY KEY AUTOINCREMENT, value TEXT, time INTEGER, responseCode INTEGER)";
                        dbCmd.ExecuteNonQuery();

                        dbCmd.CommandText = "CREATE TABLE IF NOT EXISTS ScanSession (id INTEGER PRIMARY KEY AUTOINCREMENT, value INTEGER, time TEXT)";
                        dbCmd.ExecuteNonQuery();

                        dbCmd.CommandText = "CREATE TABLE IF NOT EXISTS AppConfigs (key TEXT, value TEXT)";
                        dbCmd.ExecuteNonQuery();


                        dbCmd.CommandText = "CREATE TABLE IF NOT EXISTS ThreatDetected (id INTEGER PRIMARY KEY AUTOINCREMENT, value INTEGER, time TEXT)";
                        dbCmd.ExecuteNonQuery();

                        dbCmd.CommandText = "CREATE TABLE IF NOT EXISTS BlockWebsiteTbl (ip TEXT, response TEXT)";
                        dbCmd.ExecuteNonQuery();

                        // CREATE TABLE IF NOT EXISTS never changes an existing table, so a
                        // WhiteList that already exists without responseCode gets the column here
                        // from the column schema check.
                        var dbSchema = connection.GetSchema("Columns");
                        if (dbSchema.Select("COLUMN_NAME='responseCode' AND TABLE_NAME='WhiteList'").Length == 0)
                        {
                            dbCmd.CommandText = "ALTER TABLE WhiteList ADD COLUMN responseCode INTEGER";
                            dbCmd.ExecuteNonQuery();
                        }

                    }
                }
            }
        }

        /// <summary>
        /// With isClearOldData true, every row is deleted first, so the table ends holding only
        /// this item. The two statements run separately: if the insert throws, the delete has
        /// already taken effect and false is returned.
        /// </summary>
        public static bool InsertWhiteList(BaItemCache data, bool isClearOldData)
        {
            try
            {
                string query = $"INSERT INTO WhiteList(value, time, responseCode) VALUES(@value, @time, @responseCode)";
                string deleteQuery = @"delete from WhiteList";

                lock (_lockObj)
                {
                    using (var connection = new SQLiteConnection(Connection))
                    {
                        connection.Open();

                        using (var dbCmd = new SQLiteCommand(connection))
                        {
                            if (isClearOldData)
                            {
                                dbCmd.CommandText = deleteQuery;
                                dbCmd.ExecuteNonQuery();
                            }

                            dbCmd.CommandText = query;
                            dbCmd.Parameters.Clear();
                            // Parameters are bound by name, so their order here need not match the
                            // column order in the query.
                            dbCmd.Parameters.AddWithValue("@value", data.Value);
                            dbCmd.Parameters.AddWithValue("@responseCode", data.ZstpResponseCode);
                            dbCmd.Parameters.AddWithValue("@time", data.Timestamp);
                            dbCmd.Prepare();
                            dbCmd.ExecuteNonQuery();
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "[SQL Lite] Save white list failed");
            }

            return false;
        }

        /// <summary>
        /// Stores a realtime allow verdict for a domain until expiredAt, in seconds since 1970 like
        /// the timestamp DeleteBlockByPassList compares with.
        /// </summary>
        public static bool InsertWhiteList(string domain, DateTime expiredAt)
        {
            // For an expiredAt of Local or Unspecified kind the local offset is applied before
            // converting to Unix seconds; a Utc value uses offset zero. Other rows are kept
            // because isClearOldData is false.
            return InsertWhiteList(new BaItemCache(domain, new DateTimeOffset(expiredAt).ToUnixTimeSeconds(), (int)BradazaCode.ACL_PERMIT), false);
        }

        /// <summary>
        /// Sums the day counts whose date falls on or after the date seven days back in local time.
        /// </summary>
        public static int GetSessionScanLocal7Day()
        {
            int sessionNumber = 0;
            try
            {
                lock (_lockObj)
                {
                    using (var connection = new SQLiteConnection(Connection))
                    {
                        connection.Open();
                        using (var cmd = new SQLiteCommand(connection))
                        {
                            // Rows whose time text date() cannot parse give NULL and are left out
                            // of the comparison.
                            cmd.CommandText = "select sum(value) from ScanSession where date(time) >= DATE('now', 'localtime', '-7 days')";
                            var value = cmd.ExecuteScalar();
                            // With no matching rows, sum returns NULL, which arrives as DBNull
                            // rather than null; its text is empty, TryParse fails and 0 is
                            // returned. A sum too large for int also fails TryParse and gives 0.
                            if (value != null)
                            {
                                int.TryParse(value.ToString(), out sessionNumber);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex, "Get session scan 7 day from database occur error.");
            }

            return sessionNumber;
        }

        /// <summary>
        /// Matches today's date string exactly, in the same DATE_FORMAT that UpdateScanSession
        /// writes; no row gives null and so 0.
        /// </summary>
        public static int GetScanSessionCurrentDay()
        {
            int sessionNumber = 0;
            try
            {
                lock (_lockObj)
                {
                    using (var connection = new SQLiteConnection(Connection))
                    {
                        var dateNow = DateTime.Now.ToString(AppConsts.DATE_FORMAT);
                        connection.Open();
                        using (var cmd = new SQLiteCommand(connection))
                        {
                            cmd.CommandText = "select value from ScanSession where time = @dateNow LIMIT 1";
                            cmd.Parameters.AddWithValue("@dateNow", dateNow);
                            cmd.Prepare();
                            var value = cmd.ExecuteScalar();
                            if (value != null)
                            {
                                int.TryParse(value.ToString(), out sessionNumber);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                logger.Error(ex, "Get session of current day from database occur error.");
            }

            return sessionNumber;
        }

        /// <summary>
        /// Replaces today's count with value rather than adding to it, inserting the row if today
        /// has none yet.
        /// </summary>
        public static void UpdateScanSession(int value)
        {
            try
            {
                var dateNow = DateTime.Now.ToString(AppConsts.DATE_FORMAT);
                lock (_lockObj)
                {
                    using (var con = new SQLiteConnection(Connection))
                    {
                        con.Open();

                        using (var cmd = new SQLiteCommand(con))
                        {
                            // The check opens a second connection while this one is open, and it
                            // re-enters _lockObj on the same thread.
                            if (!CheckExistSessionBYDay())
                            {
                                cmd.CommandText = @"insert into ScanSession(value, time) values(@value, @time)";
                                cmd.Parameters.AddWithValue("@value", value);
                                cmd.Parameters.AddWithValue("@time", dateNow);
                                cmd.Prepare();
                                cmd.ExecuteNonQuery();
                            }
                            else
                            {
                                cmd.CommandText = @"update ScanSession
                                                set value = @value
                                                where time = @time";
                                cmd.Parameters.AddWithValue("@value", value);
                                cmd.Parameters.AddWithValue("@time", dateNow);
                                cmd.Prepare();
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Update Scan Session to database occur an error: ");
            }
        }

        /// <summary>
        /// Has no try block: an open or query failure propagates to the caller's catch, which logs
        /// it and skips the write.
        /// </summary>
        private static bool CheckExistSessionBYDay()
        {
            var dateNow = DateTime.Now.ToString(AppConsts.DATE_FORMAT);
            lock (_lockObj)
            {
                using (var con = new SQLiteConnection(Connection))
                {
                    con.Open();
                    using (var cmd = new SQLiteCommand(con))
                    {
                        cmd.CommandText = "SELECT 1 FROM ScanSession where time = @dateNow LIMIT 1";
                        cmd.Parameters.AddWithValue("@dateNow", dateNow);
                        cmd.Prepare();
                        var count = cmd.ExecuteScalar();
                        return count != null;
                    }
                }
            }
        }

        /// <summary>
        /// Runs synchronously on the caller's thread; the returned task is already complete when
        /// the caller gets it.
        /// </summary>
        public static async Task SaveConfigByKey(string key, string value)
        {
            try
            {
                string strUpdate = @"update AppConfigs set value = @value where key = @key";
                string strInsert = @"insert into AppConfigs(key, value) values(@key, @value)";
                string strSelect = @"select 1 from AppConfigs where key = @key LIMIT 1";
                // Like the other methods this runs under _lockObj, so two concurrent saves of a
                // new key cannot both insert.
                lock (_lockObj)
                using (var connection = new SQLiteConnection(Connection))
                {
                    connection.Open();
                    using (var cmd = new SQLiteCommand(connection))
                    {
                        // The command is reused: the existence check binds only @key, and the
                        // parameters are cleared and bound again once the text changes to the
                        // insert or update.
                        cmd.CommandText = strSelect;
                        cmd.Parameters.AddWithValue("@key", key);
                        cmd.Prepare();
                        // ExecuteScalar gives null when no row matches, which selects the insert;
                        // any existing row selects the update.
                        if (cmd.ExecuteScalar() == null)
                        {
                            cmd.CommandText = strInsert;
                        }
                        else
                        {
                            cmd.CommandText = strUpdate;
                        }

                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@key", key);
                        cmd.Parameters.AddWithValue("@value", value);
                        cmd.Prepare();
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"SaveConfigByKey: {key} occur an error");
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// A missing key, a NULL value (DBNull gives empty text) and a failed query all return an
        /// empty string. If duplicate keys exist, the first row returned wins.
        /// </summary>
        public static string GetConfigByKey(string key)
        {
            string outVal = string.Empty;
            try
            {
                lock (_lockObj)
                {
                    using (var connection = new SQLiteConnection(Connection))
                    {
                        connection.Open();

                        using (var cmd = new SQLiteCommand(connection))
                        {
                            cmd.CommandText = "select value from AppConfigs where key = @key";
                            cmd.Parameters.AddWithValue("@key", key);
                            cmd.Prepare();
                            var val = cmd.ExecuteScalar();
                            if (val != null)
                            {
                                outVal = val.ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"GetConfigByKey: {key} occur an error");
            }

            return outVal;
        }

        /// <summary>
        /// Maps each domain to the code and block target from its stored response. The first row
        /// the reader returns for a key wins, and rows with an empty domain are skipped.
        /// </summary>
        public static ConcurrentDictionary<string, (ushort, string)> GetBlockCache()
        {
            ConcurrentDictionary<string, (ushort, string)> outVal = new ConcurrentDictionary<string, (ushort, string)>();
            try
            {
                lock (_lockObj)
                {
                    using (var connection = new SQLiteConnection(Connection))
                    {
                        connection.Open();

                        using (var cmd = new SQLiteCommand(connection))
                        {
                            cmd.CommandText = "select ip, response from BlockWebsiteTbl";
                            cmd.Prepare();
                            using (var dataReader = cmd.ExecuteReader())
                            {
                                while (dataReader.Read())
                                {
                                    var ip = dataReader.GetString(0);
                                    if (!String.IsNullOrEmpty(ip) && !outVal.ContainsKey(ip))
                                    {
                                        // If a stored response fails to deserialize, the exception
                                        // ends the loop, and the rows read before it are still
                                        // returned after logging.
                                        var response = dataReader.GetString(1).DeSerializeObject<ZstpResponseDto>();
                                        outVal.TryAdd(ip, ((ushort)response.Code, response.CFBlockTarget));
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"GetBlockCache: occur an error");
            }

            return outVal;
        }

        /// <summary>
        /// Clears every block entry and returns true on success, false after logging a failure.
        /// </summary>
        public static bool DeleteBlockCache()
        {
            try
            {
                lock (_lockObj)
                {
                    using (var connection = new SQLiteConnection(Connection))
                    {
                        connection.Open();

                        using (var cmd = new SQLiteCommand(connection))
                        {
                            cmd.CommandText = "delete from BlockWebsiteTbl";
                            cmd.Prepare();
                            cmd.ExecuteNonQuery();
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"DeleteBlockCache:  occur an error");
            }

            return false;
        }

        /// <summary>
        /// Appends a row without checking for the domain, so duplicates can exist; GetBlockCache
        /// keeps only the first one it reads.
        /// </summary>
        public static bool AddBlockWebsiteCache(string wildcardDomain, ZstpResponseDto zstpResponse)
        {
            try
            {
                lock (_lockObj)
                {
                    using (var connection = new SQLiteConnection(Connection))
                    {
                        connection.Open();

                        using (var cmd = new SQLiteCommand(connection))
                        {
                            cmd.CommandText = "insert into BlockWebsiteTbl(ip, response) values(@ip, @response)";
                            cmd.Parameters.AddWithValue("@ip", wildcardDomain);
                            // Stored as serialized text, which GetBlockCache turns back into a
                            // ZstpResponseDto.
                            cmd.Parameters.AddWithValue("@response", zstpResponse.SerializeObject());
                            cmd.Prepare();
                            cmd.ExecuteNonQuery();
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "AddBlockWebsiteCache occur an error: ");
            }

            return false;
        }

        /// <summary>
        /// Stored as a response holding only the code and block target, as GetBlockCache reads it.
        /// </summary>
        public static bool AddBlockWebsiteCache(string wildcardDomain, ushort code, string blockTarget)
        {
            return AddBlockWebsiteCache(wildcardDomain, new ZstpResponseDto { Code = code, CFBlockTarget = blockTarget });
        }

        /// <summary>
        /// Deletes expired rows first and then reads all that remain, so callers see only unexpired
        /// entries. A failed delete is logged inside DeleteBlockByPassList and reading still goes
        /// on.
        /// </summary>
        public static async Task<List<BaItemCache>> GetAllowBlockListRealTime()
        {
            var outVal = new List<BaItemCache>();
            try
            {
                DeleteBlockByPassList(false);
                lock (_lockObj)
                {
                    using (var connection = new SQLiteConnection(Connection))
                    {
                        connection.Open();

                        using (var cmd = new SQLiteCommand(connection))
                        {
                            cmd.CommandText = "select value, time, responseCode from WhiteList";
                            using (var dataReader = cmd.ExecuteReader())
                            {
                                while (dataReader.Read())
                                {
                                    // Rows with an empty value are skipped and never reach the
                                    // result.
                                    if (!String.IsNullOrEmpty(dataReader.GetString(0)))
                                    {
                                        outVal.Add(new BaItemCache
                                        {
                                            Value = dataReader.GetString(0),
                                            Timestamp = dataReader.GetInt64(1),
                                            ZstpResponseCode = dataReader.GetInt32(2)
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"GetAllowBlockListRealTime occur an error");
            }

            // The list is already built; awaiting FromResult completes at once, so the whole
            // method runs synchronously.
            return await Task.FromResult(outVal);
        }

        /// <summary>
        /// The unexpired realtime allow verdicts, each with its domain and expiry time.
        /// </summary>
        public static async Task<List<BaItemCache>> GetByPassListRealTime()
        {
            var outVal = await GetAllowBlockListRealTime();
            foreach (var item in outVal)
            {
                item.Domain = item.Value;
                // Converts Unix seconds back to local time, the reverse of the conversion in
                // InsertWhiteList: a Timestamp of 3600 is one hour after the Unix epoch, shown in
                // local time.
                item.ExpiredAt = DateTimeOffset.FromUnixTimeSeconds(item.Timestamp).LocalDateTime;
            }

            return outVal;
        }

        /// <summary>
        /// The name the app and the cache call; sourceType true deletes every row.
        /// </summary>
        public static bool DeleteByPassList(bool sourceType = false)
        {
            return DeleteBlockByPassList(sourceType);
        }

        /// <summary>
        /// With isDeleteAll false, only rows whose time is below the current timestamp are removed;
        /// a row whose time equals that timestamp survives. With true, the WHERE clause is empty
        /// and every row is deleted.
        /// </summary>
        public static bool DeleteBlockByPassList(bool isDeleteAll = false)
        {
            try
            {
                // The timestamp is written into the SQL text rather than bound as a parameter.
                string query = isDeleteAll ? string.Empty : " where time < " + Utilities.GetCurrentTimeStamp();

                lock (_lockObj)
                {
                    using (var connection = new SQLiteConnection(Connection))
                    {
                        connection.Open();

                        using (var dbCmd = new SQLiteCommand(connection))
                        {
                            dbCmd.CommandText = @"delete from WhiteList" + query;
                            dbCmd.Prepare();
                            dbCmd.ExecuteNonQuery();
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "[SQL database] Delete white and block list failed");
            }

            return false;
        }

        /// <summary>
        /// Returns each threat row from the date seven days back onward, and totalThreat as the sum
        /// of their values.
        /// </summary>
        public static List<EventTrend> GetThreatLocal(out int totalThreat)
        {
            var outRes = new List<EventTrend>();
            // Set before the try block, so any failure leaves totalThreat at 0.
            totalThreat = 0;
            try
            {
                lock (_lockObj)
                {
                    using (var connection = new SQLiteConnection(Connection))
                    {
                        connection.Open();

                        using (var cmd = new SQLiteCommand(connection))
                        {
                            // DATE(...) yields a bare date string, while datetime(time) adds a
                            // time part; the longer string with the same prefix compares greater,
                            // so rows from midnight of that date are included.
                            cmd.CommandText = "select value, time from ThreatDetected where datetime(time) > DATE('now', 'localtime', '-7 days')";
                            cmd.Prepare();
                            using (var dataReader = cmd.ExecuteReader())
                            {
                                while (dataReader.Read())
                                {
                                    outRes.Add(new EventTrend
                                    {
                                        Value = dataReader.GetInt16(0),
                                        DateTime = dataReader.GetDateTime(1)
                                    });
                                }

                                // The sum runs only after every row has been read, so a read
                                // failure partway through leaves totalThreat at 0 even though
                                // outRes keeps the rows already read.
                                if (outRes.Any())
                                {
                                    for (int i = 0; i < outRes.Count; i++)
                                    {
                                        totalThreat += outRes[i].Value;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"GetThreatLocal occur an error");
            }

            return outRes;
        }

        /// <summary>
        /// Like UpdateScanSession, this overwrites the value for the current threat time key rather
        /// than adding to it.
        /// </summary>
        public static void SaveThreatCurrentDay(int value)
        {
            try
            {
                // The key must be formatted exactly as in CheckExistThreat, or the existence check
                // and the update would look for different rows.
                var dateNow = Utilities.GetThreatTime().ToString(AppConsts.DATE_TIME_FORMAT_HOURS);
                lock (_lockObj)
                {
                    using (var con = new SQLiteConnection(Connection))
                    {
                        con.Open();

                        using (var cmd = new SQLiteCommand(con))
                        {
                            if (!CheckExistThreat())
                            {
                                cmd.CommandText = @"insert into ThreatDetected(value, time) values(@value, @time)";
                                cmd.Parameters.AddWithValue("@value", value);
                                cmd.Parameters.AddWithValue("@time", dateNow);
                                cmd.Prepare();
                                cmd.ExecuteNonQuery();
                            }
                            else
                            {
                                cmd.CommandText = @"update ThreatDetected
                                                    set value = @value
                                                    where time = @time";
                                cmd.Parameters.AddWithValue("@value", value);
                                cmd.Parameters.AddWithValue("@time", dateNow);
                                cmd.Prepare();
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"SaveThreatCurrentDay occur an error: ");
            }
        }

        /// <summary>
        /// Has no try block, so failures propagate to SaveThreatCurrentDay's catch.
        /// </summary>
        private static bool CheckExistThreat()
        {
            var dateNow = Utilities.GetThreatTime().ToString(AppConsts.DATE_TIME_FORMAT_HOURS);
            lock (_lockObj)
            {
                using (var con = new SQLiteConnection(Connection))
                {
                    con.Open();
                    using (var cmd = new SQLiteCommand(con))
                    {
                        cmd.CommandText = "SELECT 1 FROM ThreatDetected where time = @dateNow LIMIT 1";
                        cmd.Parameters.AddWithValue("@dateNow", dateNow);
                        cmd.Prepare();
                        var count = cmd.ExecuteScalar();
                        return count != null;
                    }
                }
            }
        }
    }
}
