/*
 * Installs or removes the machine-level pieces that Bradaza.exe relies on, chosen by the first
 * command-line argument, where "--install" and "--uninstall" are the only values acted on. Install
 * runs its steps in a fixed order: app-data and log folders, firewall rules for Bradaza.exe, a
 * certificate in the local machine TrustedPeople store, an hourly upgrade task and a logon startup
 * task, the SQLite database with its tables, and last the WinDivert library extracted and put on
 * PATH. Each install step wraps its main work in a try/catch that logs through GlobalUtilities, so
 * a failing step does not stop the next one. Uninstall deletes the roaming app-data folder, the
 * Run registry value, three scheduled tasks, running Bradaza processes and the update folder, and
 * it swallows every error. Bradaza.exe, BradazaUpgrade.exe and the update folder are all located
 * in the parent of the folder that holds this assembly.
 */
using BRADAZA.Consts;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using WindowsFirewallHelper;

using SQLiteConnection = System.Data.SQLite.SQLiteConnection;
using SQLiteCommand = System.Data.SQLite.SQLiteCommand;

namespace BRADAZA.SetupDependences
{
    class Program
    {
        /// <summary>
        /// Run key under HKEY_CURRENT_USER, opened for writing only during uninstall to remove the
        /// value below.
        /// </summary>
        static readonly string subKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
        /// <summary>
        /// Name of the Run value that uninstall deletes; install here does not write it.
        /// </summary>
        static readonly string runValueName = "Ixtanix Bradaza";
        /// <summary>
        /// Task name used both to replace the upgrade task on install and to delete it on
        /// uninstall.
        /// </summary>
        static readonly string AutoUpdateSchedultTask = "Bradaza auto upgrade task";
        /// <summary>
        /// Only uninstall refers to this task, deleting it if it is found.
        /// </summary>
        static readonly string UpdateCleanTask = "Bradaza upgrade cleanup";

        /// <summary>
        /// Logon task that starts Bradaza.exe with highest privileges; install creates it only when
        /// it is missing.
        /// </summary>
        static readonly string ScheduleStartupAdminTask = "Bradaza auto startup";

        static readonly string SetupProjectName = "BRADAZA.SetupDependences";

        static readonly string MainProjectName = "BRADAZA";

        static readonly string BradazaSparsePackageProject = "BradazaSparsePackage";

        static void Main(string[] args)
        {
            // With no arguments the program exits without doing anything, and only args[0] is ever
            // examined.
            if (args == null || !args.Any())
            {
                return;
            }

            if (args[0] == "--install")
            {
                // CreateTempFoldersAndFiles runs first because it is the step that calls
                // CreateLogFile, before any later step writes its trace lines.
                CreateTempFoldersAndFiles();
                GrantSelfFirewallAccess();
                InstallCertificate();
                RegistAutoUpdateTask();
                RegistAutoStartup();
                CreateDatabaseFile();
                SetWinDivertDllFolder();
            }
            else if (args[0] == "--uninstall")
            {
                UnInstallAllDependency();
            }
        }

        static void CreateTempFoldersAndFiles()
        {
            try
            {
                // The app-data root is created before CreateLogFile is called, and the logs_temp
                // tree below is built inside it.
                string wApplicationDataPath = GlobalUtilities.GetAppDataPath();
                if (!Directory.Exists(wApplicationDataPath))
                {
                    Directory.CreateDirectory(wApplicationDataPath);
                }

                GlobalUtilities.CreateLogFile();
                GlobalUtilities.TraceLog_Install($"[Installer] 71: Create temp folder and files");

                // Resulting layout is logs_temp\sessions_logs\session.log, logs_temp\logs and
                // logs_temp\troubleshot_tmps, each created only when absent.
                string wLogsTempFolder = Path.Combine(GlobalUtilities.GetAppDataPath(), "logs_temp");
                string wSessionsLogsFolder = Path.Combine(wLogsTempFolder, "sessions_logs");
                string wSessionLog = Path.Combine(wSessionsLogsFolder, "session.log");
                if (!Directory.Exists(wLogsTempFolder))
                {
                    Directory.CreateDirectory(wLogsTempFolder);
                }
                if (!Directory.Exists(wSessionsLogsFolder))
                {
                    Directory.CreateDirectory(wSessionsLogsFolder);
                }
                if (!File.Exists(wSessionLog))
                {
                    // CreateText returns an open writer, and Close releases it at once, leaving an
                    // empty session.log that other code can open.
                    File.CreateText(wSessionLog).Close();
                }

                string wLogFolder = Path.Combine(wLogsTempFolder, "logs");
                string wTroubleshotFolder = Path.Combine(wLogsTempFolder, "troubleshot_tmps");
                if (!Directory.Exists(wLogFolder))
                {
                    Directory.CreateDirectory(wLogFolder);
                }
                if (!Directory.Exists(wTroubleshotFolder))
                {
                    Directory.CreateDirectory(wTroubleshotFolder);
                }
            }
            catch (Exception ex)
            {
                GlobalUtilities.TraceLog_Install($"[Installer][ERROR] 115: {ex.Message}");
            }
        }
        static void GrantSelfFirewallAccess()
        {
            GlobalUtilities.TraceLog_Install($"[Installer] 66: Grant bradaza firewall rules");
            try
            {
                // The rules are bound to Bradaza.exe in the parent folder, not to this setup
                // assembly.
                string applicationFileName = GetApplicationLocationPath();

                // Every rule named Bradaza, in any letter case, is removed first, so a repeated
                // install leaves one inbound and one outbound rule.
                List<IFirewallRule> existRules = FirewallManager.Instance.Rules
                    .Where(r => r.Name.Equals("Bradaza", StringComparison.OrdinalIgnoreCase))
                    .ToList();
                if (existRules != null)
                {
                    foreach (IFirewallRule rule in existRules)
                    {
                        FirewallManager.Instance.Rules.Remove(rule);
                    }
                }

                // Both rules share the name Bradaza, differ only in direction and cover the public,
                // domain and private profiles.
                IFirewallRule inboundRule = FirewallManager.Instance.CreateApplicationRule(FirewallProfiles.Public | FirewallProfiles.Domain | FirewallProfiles.Private, "Bradaza", FirewallAction.Allow, applicationFileName);
                // Direction is set on the new rule before it is added to the collection, so each
                // rule is added with its final direction.
                inboundRule.Direction = FirewallDirection.Inbound;
                FirewallManager.Instance.Rules.Add(inboundRule);

                IFirewallRule outboundRule = FirewallManager.Instance.CreateApplicationRule(FirewallProfiles.Public | FirewallProfiles.Domain | FirewallProfiles.Private, "Bradaza", FirewallAction.Allow, applicationFileName);
                outboundRule.Direction = FirewallDirection.Outbound;
                FirewallManager.Instance.Rules.Add(outboundRule);
            }
            catch (Exception ex)
            {
                GlobalUtilities.TraceLog_Install($"[Installer] ERROR 105: message: \n {ex.Message} \n Trace: \n {ex.StackTrace}");
            }
        }

        static void CreateDatabaseFile()
        {
            GlobalUtilities.TraceLog_Install($"[Installer] Create database file");
            // Gives three attempts: the post-decrement test passes for 3, 2 and 1 and fails at 0.
            int retryCount = 3;
            while (retryCount-- > 0)
            {
                try
                {
                    string applicationDataPath = GlobalUtilities.GetAppDataPath();
                    string dbFile = Path.Combine(applicationDataPath, "BradazaDb.db");
                    // An existing database file is kept, and only the schema step below is run
                    // against it.
                    if (!File.Exists(dbFile))
                    {
                        if (!Directory.Exists(applicationDataPath))
                        {
                            Directory.CreateDirectory(applicationDataPath);
                        }
                        SQLiteConnection.CreateFile(dbFile);
                    }

                    // Schema creation sits inside the retry, so a failure there also triggers the
                    // one-second wait and another attempt.
                    CreateSchemaIfNotExists(dbFile);
                }
                catch (Exception ex)
                {
                    GlobalUtilities.TraceLog_Install($"[Installer] ERROR 135: message: \n {ex.Message} \n Trace: \n {ex.StackTrace}");
                    // The wait also happens after the third failure, just before the loop ends.
                    Thread.Sleep(1000);
                    continue;
                }

                // Reached only when no exception was thrown, ending the retries after the first
                // success.
                break;
            }
        }

        static void CreateSchemaIfNotExists(string sqlDbFilePath)
        {
            GlobalUtilities.TraceLog_Install($"[Installer] INFO 131: Create db schema");

            // Create schema if database is not exist
            using (SQLiteConnection cnn = new SQLiteConnection($"URI=file:{sqlDbFilePath}"))
            {
                // Opening the connection is what creates the file if it is missing.
                cnn.Open();

                using (var cmd = new SQLiteCommand(cnn))
                {
                    // IF NOT EXISTS leaves an existing table untouched, so an existing WhiteList
                    // keeps whatever columns it already has.
                    cmd.CommandText = @"CREATE TABLE IF NOT EXISTS WhiteList (id INTEGER PRIMARY KEY AUTOINCREMENT, value TEXT, time INTEGER, responseCode INTEGER)";
                    cmd.Prepare();
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = @"CREATE TABLE IF NOT EXISTS ScanSession (id INTEGER PRIMARY KEY AUTOINCREMENT, value INTEGER, time TEXT)";
                    cmd.Prepare();
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = @"CREATE TABLE IF NOT EXISTS AppConfigs (key TEXT, value TEXT)";
                    cmd.Prepare();
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = @"CREATE TABLE IF NOT EXISTS ThreatDetected (id INTEGER PRIMARY KEY AUTOINCREMENT, value INTEGER, time TEXT)";
                    cmd.Prepare();
                    cmd.ExecuteNonQuery();

                    // BlockWebsiteTbl and AppConfigs have no primary key, so these statements do
                    // not stop duplicate rows.
                    cmd.CommandText = @"CREATE TABLE IF NOT EXISTS BlockWebsiteTbl (ip TEXT, response TEXT)";
                    cmd.Prepare();
                    cmd.ExecuteNonQuery();

                    // GetSchema("Columns") lists the columns of every table, and the filter picks
                    // responseCode in WhiteList only.
                    var columns = cnn.GetSchema("Columns");
                    var responseCodeColumnExisted = columns.Select("COLUMN_NAME='responseCode' AND TABLE_NAME='WhiteList'");
                    // Only an existing WhiteList table without responseCode gets the column added;
                    // a table just created above already has it, so the ALTER is skipped.
                    if (responseCodeColumnExisted.Length == 0)
                    {
                        cmd.CommandText = @"ALTER TABLE WhiteList ADD COLUMN responseCode INTEGER";
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        static void SetWinDivertDllFolder()
        {
            try
            {
                // Set Windivert DLL file to PATH
                GlobalUtilities.TraceLog_Install($"[Installer] Set Windivert DLL file to PATH");
                // The library is unpacked under the user temp folder, in Ixtanix_Bradaza and then
                // the 2.2.2 subfolder.
                string WinDivertRootFolder = Path.Combine(Path.GetTempPath(), "Ixtanix_Bradaza", "2.2.2");
                // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one, so the folder
                // follows this process's bitness, for example x64 when run as 64-bit.
                string windivertArch = IntPtr.Size == 8 ? "x64" : "x86";
                string windivertArchFolder = Path.Combine(WinDivertRootFolder, windivertArch);
                // Extraction is skipped once WinDivert.dll exists in the chosen architecture
                // folder, and the archive is unpacked into the root folder, not the architecture
                // folder.
                if (!File.Exists(windivertArchFolder + "/WinDivert.dll"))
                {
                    // The zip comes from the embedded resource bytes, so no separate archive file
                    // is needed on disk.
                    using (MemoryStream zipStream = new MemoryStream(Resource.WinDivertLib))
                    {
                        using (ZipArchive zip = new ZipArchive(zipStream))
                        {
                            zip.ExtractToDirectory(WinDivertRootFolder);
                        }
                    }
                }
                // Set Dll folder to Environment variable
                string path = Environment.GetEnvironmentVariable("PATH") ?? "";
                // Ordinal search for the folder followed by a semicolon; when it is found, PATH is
                // left unchanged.
                if (path.IndexOf(windivertArchFolder + ";", StringComparison.Ordinal) == -1)
                {
                    // The folder is put in front so it is searched before the existing entries,
                    // and this two-argument overload sets PATH for the current process.
                    Environment.SetEnvironmentVariable("PATH", windivertArchFolder + ";" + path);
                }
            }
            catch (Exception ex)
            {
                GlobalUtilities.TraceLog_Install($"[Installer] ERROR 312: message: \n {ex.Message} \n Trace: \n {ex.StackTrace}");
            }
        }

        static void RegistAutoStartup()
        {
            try
            {
                GlobalUtilities.TraceLog_Install($"[Installer] Regist auto startup");
                using (TaskService ts = new TaskService())
                {
                    // searchAllFolders finds the task even outside the root folder, and any match
                    // means the whole creation is skipped.
                    var taskFound = ts.FindTask(ScheduleStartupAdminTask, searchAllFolders: true);
                    if (taskFound == null)
                    {
                        var task = ts.NewTask();
                        // These two settings let the task start and keep running on battery power.
                        task.Settings.DisallowStartIfOnBatteries = false;
                        task.Settings.StopIfGoingOnBatteries = false;
                        // Highest run level makes Task Scheduler start Bradaza.exe with the user's
                        // highest available privileges.
                        task.Principal.RunLevel = TaskRunLevel.Highest;

                        var trigger = task.Triggers.AddNew(TaskTriggerType.Logon);
                        // The logon trigger only becomes active one minute after install, so a
                        // logon before then does not start the task.
                        trigger.StartBoundary = DateTime.Now.AddMinutes(1);

                        string applicationFileName = GetApplicationLocationPath();
                        // Bradaza.exe is started with the "--no-startup-window" argument.
                        task.Actions.Add(new ExecAction(applicationFileName, "--no-startup-window", null));
                        // Registered in the root folder, the same folder that uninstall deletes it
                        // from.
                        ts.RootFolder.RegisterTaskDefinition(ScheduleStartupAdminTask, task);
                    }
                }
            }
            catch (Exception ex)
            {
                GlobalUtilities.TraceLog_Install($"[Installer] ERROR 361: message: \n {ex.Message} \n Trace: \n {ex.StackTrace}");
            }
        }

        /// <summary>
        /// Bradaza.exe is expected one folder above the folder holding this assembly. For example, an
        /// assembly in C:\App\Setup gives C:\App\Bradaza.exe. BradazaUpgrade.exe and the update folder
        /// are resolved from the same parent.
        /// </summary>
        static string GetApplicationLocationPath()
        {
            // Should use the real .exe file instead of .appref-ms
            return Path.Combine(Directory.GetParent(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).FullName, "Bradaza.exe");
        }

        static void RegistAutoUpdateTask()
        {
            try
            {
                GlobalUtilities.TraceLog_Install($"[Installer] Regist auto upgrade task");

                string taskName = AutoUpdateSchedultTask;
                
                using (TaskService ts = new TaskService())
                {
                    // Unlike the startup task, this task is deleted and registered again on every
                    // install, so its settings always match this method.
                    var taskFound = ts.FindTask(taskName, searchAllFolders: true);
                    if (taskFound != null)
                    {
                        // Delete old task
                        ts.RootFolder.DeleteTask(taskName, exceptionOnNotExists: true);
                    }

                    var task = ts.NewTask();
                    task.Settings.DisallowStartIfOnBatteries = false;
                    task.Settings.StopIfGoingOnBatteries = false;
                    // StartWhenAvailable lets a run missed while the machine was off start as soon
                    // as it can.
                    task.Settings.StartWhenAvailable = true;
                    task.RegistrationInfo.Description = "Bradaza auto upgrade task";
                    task.Principal.RunLevel = TaskRunLevel.Highest;

                    // Auto check update daily
                    var trigger = new DailyTrigger(daysInterval: 1);
                    CultureInfo provider = new CultureInfo("en-US");
                    // Formatting with seconds and parsing back drops the fractional part; for
                    // example 14:03:27.450 plus five minutes becomes a start of 14:08:27.
                    DateTime startDateTime = Convert.ToDateTime(DateTime.Now.AddMinutes(5).ToString("MM/dd/yyyy HH:mm:ss", provider), provider);
                    trigger.StartBoundary = startDateTime;

                    // Hourly check update
                    trigger.Repetition.Interval = TimeSpan.FromMinutes(60);

                    // The single daily trigger repeats every 60 minutes from its start time,
                    // giving an hourly upgrade check.
                    task.Triggers.Add(trigger);

                    // BradazaUpgrade.exe is taken from the same parent folder as Bradaza.exe and
                    // run with "--upgrade".
                    string updateApplicationFileName = Path.Combine(Directory.GetParent(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).FullName, "BradazaUpgrade.exe");
                    task.Actions.Add(new ExecAction(updateApplicationFileName, "--upgrade", null));

                    ts.RootFolder.RegisterTaskDefinition(taskName, task);
                }
            }
            catch (Exception ex)
            {
                GlobalUtilities.TraceLog_Install($"[Installer] ERROR 421: message: \n {ex.Message} \n Trace: \n {ex.StackTrace}");
            }
        }

        static void InstallCertificate()
        {
            GlobalUtilities.TraceLog_Install($"[Installer] 312: Install package certificate");

            try
            {
                // The certificate sits in the same folder as this assembly, while Bradaza.exe is
                // one folder up.
                string wCertificateFileName = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "BradazaCert.pfx");
                // Writing to the local machine store needs administrator rights, and a denied open
                // or add is logged by the catch below.
                using (X509Store store = new X509Store(StoreName.TrustedPeople, StoreLocation.LocalMachine))
                {
                    // The file sits beside this assembly and is opened with an empty password. Trust
                    // needs only the public certificate, so any private key is loaded ephemerally
                    // and never written to a key store.
                    X509Certificate2 cert = new X509Certificate2(wCertificateFileName, "",
                        X509KeyStorageFlags.EphemeralKeySet);

                    store.Open(OpenFlags.ReadWrite);
                    // RawData holds only the encoded public certificate, so the copy added to the
                    // store has no private key attached.
                    store.Add(new X509Certificate2(cert.RawData));
                }
            }
            catch (Exception ex)
            {
                GlobalUtilities.TraceLog_Install($"[Installer] ERROR 457: message: \n {ex.Message} \n Trace: \n {ex.StackTrace}");
            }
        }

        static void CopyFilesRecursively(string sourcePath, string targetPath)
        {
            //Now Create all of the directories
            foreach (string dirPath in Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories))
            {
                // Folders are made first so that every File.Copy below has its target directory;
                // Replace swaps every occurrence of sourcePath, for example C:\a\x becoming D:\b\x
                // for source C:\a and target D:\b.
                Directory.CreateDirectory(dirPath.Replace(sourcePath, targetPath));
            }

            //Copy all the files & Replaces any files with the same name
            foreach (string newPath in Directory.GetFiles(sourcePath, "*.*", SearchOption.AllDirectories))
            {
                // Skip AppxManifest.xml in upgrade case
                if (newPath.Contains("AppxManifest.xml"))
                {
                    // The test is a substring match on the full path, so any path containing that
                    // name, even in a folder name, is skipped.
                    continue;
                }

                // The third argument overwrites any file already at the target.
                File.Copy(newPath, newPath.Replace(sourcePath, targetPath), true);
            }
        }

        static void UnInstallAllDependency()
        {
            // Remove registry
            try
            {
                // The folder removed is Ixtanix_Bradaza under the roaming ApplicationData folder.
                string appDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ixtanix_Bradaza");
                if (Directory.Exists(appDataPath))
                {
                    // A file still held by the running app does not skip the Run value below.
                    try
                    {
                        Directory.Delete(appDataPath, recursive: true);
                    }
                    catch { }
                }

                // The key is opened writable, and any error here, including a key that cannot be
                // opened, ends up in the outer empty catch.
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(subKey, true))
                {
                    // throwOnMissingValue false makes a missing value a no-op.
                    rk.DeleteValue(runValueName, throwOnMissingValue: false);
                    rk.Flush();
                }
            }
            catch { }

            // Remove auto STARTUP AS ADMIN TASK
            try
            {
                // Both tasks are looked up by name across all folders but deleted from the root
                // folder, and each is deleted only if it was found.
                using (TaskService ts = new TaskService())
                {
                    var taskFound = ts.FindTask(ScheduleStartupAdminTask, searchAllFolders: true);
                    if (taskFound != null)
                    {
                        // Delete task
                        ts.RootFolder.DeleteTask(ScheduleStartupAdminTask, exceptionOnNotExists: true);
                    }

                    taskFound = ts.FindTask(AutoUpdateSchedultTask, searchAllFolders: true);
                    if (taskFound != null)
                    {
                        // Delete task
                        ts.RootFolder.DeleteTask(AutoUpdateSchedultTask, exceptionOnNotExists: true);
                    }
                }
            }
            catch { }

            // Remove Upgrade Clean task
            try
            {
                // A separate try and TaskService keep a failure in the block above from skipping
                // this deletion.
                using (TaskService ts = new TaskService())
                {
                    var taskFound = ts.FindTask(UpdateCleanTask, searchAllFolders: true);
                    if (taskFound != null)
                    {
                        // Delete task
                        ts.RootFolder.DeleteTask(UpdateCleanTask, exceptionOnNotExists: true);
                    }
                }
            }
            catch { }

            // Processes are killed before the update folder is deleted so that their files are not
            // in use. A process that has exited or denies access does not stop the others.
            try
            {
                // Kill all process before remove bradaza
                // Kill self-update application
                foreach (var processName in (new string[] { "BradazaUpgrade", "Bradaza", "BradazaSetup" }))
                {
                    // Names are given without the .exe extension, and every running instance of
                    // each name is killed.
                    foreach (Process applicationProcess in Process.GetProcessesByName(processName))
                    {
                        try
                        {
                            // A per-process catch lets a process that already exited or refuses
                            // access be skipped while the loop goes on.
                            applicationProcess.Kill();
                        }
                        catch { }
                    }
                }
            }
            catch { }

            // Remove update folder
            string updateFolder = Path.Combine(Directory.GetParent(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).FullName, "update");
            try
            {
                var retryRemoveFolder = 0;
                // Up to three attempts, with a one-second pause after each failure so that
                // just-killed processes can release their files; a successful delete breaks out at
                // once.
                while (retryRemoveFolder++ < 3)
                {
                    try
                    {
                        Directory.Delete(updateFolder, recursive: true);
                        break;
                    }
                    catch { }

                    // Sleep for 1 second
                    Thread.Sleep(1 * 1000);
                }
            }
            catch { }
        }
    }
}
