/*
 * Runs the setup program's entry point in-process with "--install" or "--uninstall" and checks
 * what it leaves behind: the folders, the SQLite tables and columns, the extracted driver files,
 * the firewall rules and the log. Each test gets its own temporary root. The constructor points
 * the config and temp variables into that root, and Dispose puts all three saved variables back
 * and deletes the root. The firewall rules are real machine state and are inspected as such. The
 * uninstall test creates its folder inside the build output.
 */
using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BRADAZA.SetupDependences;
using WindowsFirewallHelper;
using Xunit;

namespace Bradaza.Tests.Setup
{
    // Runs the setup program's own entry, with the app-data folder (XDG_CONFIG_HOME) and the temp folder
    // (TMPDIR) pointed at a fresh folder; the config folder does not exist yet, as on an empty home folder.
    public class SetupProgramTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own root.
        /// </summary>
        readonly string _root = Directory.CreateTempSubdirectory("bradaza-setup").FullName;
        /// <summary>
        /// Vars is static, so it is already set when this instance initialiser reads it. PATH is
        /// saved too, so any change a run makes to it is undone.
        /// </summary>
        readonly string[] _saved = Vars.Select(Environment.GetEnvironmentVariable).ToArray();
        static readonly string[] Vars = { "XDG_CONFIG_HOME", "TMPDIR", "PATH" };

        public SetupProgramTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_root, "config"));
            Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Path.Combine(_root, "tmp")).FullName);
        }

        public void Dispose()
        {
            // Saved values may be null, and setting null removes the variable again.
            for (int i = 0; i < Vars.Length; i++) Environment.SetEnvironmentVariable(Vars[i], _saved[i]);
            Directory.Delete(_root, true);
        }

        string AppData => Path.Combine(_root, "config", "Ixtanix_Bradaza");

        /// <summary>
        /// The program gets a single argument; anything it throws arrives wrapped in a
        /// TargetInvocationException.
        /// </summary>
        static void Run(string arg) => typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { new[] { arg } });

        object Sql(string sql)
        {
            // Each call opens its own connection; a missing database file is created, which lets a
            // test seed an old database before installing.
            using var cnn = new SQLiteConnection($"URI=file:{Path.Combine(AppData, "BradazaDb.db")}");
            cnn.Open();
            using var cmd = new SQLiteCommand(sql, cnn);
            // Returns the first column of the first row; for statements without a result, such as
            // CREATE or INSERT, the value is null.
            return cmd.ExecuteScalar();
        }

        [Fact]
        public void Install_CreatesFoldersDatabaseWinDivertFilesAndFirewallRules()
        {
            // A rule left by an earlier install is replaced, whatever its letter case.
            FirewallManager.Instance.Rules.Add(FirewallManager.Instance.CreateApplicationRule(FirewallProfiles.Public, "BRADAZA", FirewallAction.Allow, "old.exe"));

            Run("--install");

            string logs = Path.Combine(AppData, "logs_temp");
            Assert.True(File.Exists(Path.Combine(logs, "sessions_logs", "session.log")));
            Assert.True(Directory.Exists(Path.Combine(logs, "logs")) && Directory.Exists(Path.Combine(logs, "troubleshot_tmps")));
            // Sorting in the subquery fixes the concatenated order, and internal tables such as
            // sqlite_sequence, created for AUTOINCREMENT, are left out.
            Assert.Equal("AppConfigs,BlockWebsiteTbl,ScanSession,ThreatDetected,WhiteList",
                Sql("SELECT group_concat(name) FROM (SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite%' ORDER BY name)"));
            // The driver files are expected under TMPDIR, which points at the root's tmp folder.
            foreach (string arch in new[] { "x64", "x86" })
                Assert.True(File.Exists(Path.Combine(_root, "tmp", "Ixtanix_Bradaza", "2.2.2", arch, "WinDivert.dll")));
            // The match ignores case so the old upper-case rule is caught; the two checks below
            // then confirm it is gone.
            var rules = FirewallManager.Instance.Rules.Where(r => r.Name.Equals("Bradaza", StringComparison.OrdinalIgnoreCase)).ToList();
            Assert.Equal(new[] { FirewallDirection.Inbound, FirewallDirection.Outbound }, rules.Select(r => r.Direction));
            Assert.All(rules, r => Assert.Equal("Bradaza", r.Name));
        }

        [Fact]
        public void Install_OnDatabaseWithoutResponseCode_KeepsRowsAndAddsTheColumn()
        {
            Directory.CreateDirectory(AppData);
            Sql("CREATE TABLE WhiteList (id INTEGER PRIMARY KEY AUTOINCREMENT, value TEXT, time INTEGER); INSERT INTO WhiteList (value, time) VALUES ('a.test', 1)");

            Run("--install");

            // SQLite returns counts as long, hence 1L.
            Assert.Equal(1L, Sql("SELECT count(*) FROM WhiteList WHERE value = 'a.test' AND responseCode IS NULL"));
        }

        [Fact]
        public void Install_FromAnotherFolder_FindsTheCertificateBesideTheProgram()
        {
            // The certificate is placed beside the program while the working directory moves to
            // the root, so a lookup relative to the working directory would not find it.
            string pfx = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "BradazaCert.pfx");
            using (var key = ECDsa.Create())
            using (var cert = new CertificateRequest("CN=Bradaza", key, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1)))
                File.WriteAllBytes(pfx, cert.Export(X509ContentType.Pfx, ""));
            string cwd = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(_root);
            // The finally block restores the directory and deletes the certificate even if the run
            // throws.
            try { Run("--install"); }
            finally { Directory.SetCurrentDirectory(cwd); File.Delete(pfx); }

            // The file is found; the step then fails at the machine store, read-only here.
            Assert.Contains("X509Store.Open", File.ReadAllText(Path.Combine(AppData, "install.log")));
        }

        [Fact]
        public void Uninstall_RemovesAppDataAndUpdateFolders()
        {
            // Parent of the program's folder, so "update" sits beside that folder.
            string update = Path.Combine(Directory.GetParent(Path.GetDirectoryName(typeof(Program).Assembly.Location)).FullName, "update");
            Directory.CreateDirectory(Path.Combine(AppData, "logs_temp"));
            Directory.CreateDirectory(update);

            Run("--uninstall");

            Assert.False(Directory.Exists(AppData));
            Assert.False(Directory.Exists(update));
        }
    }
}
