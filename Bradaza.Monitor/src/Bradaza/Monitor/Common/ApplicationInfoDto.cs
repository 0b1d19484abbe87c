namespace BRADAZA.Monitor.Common
{
    /// <summary>
    /// An installed application as shown with its sessions: a Store package or the executable that
    /// owns a connection.
    /// </summary>
    public class ApplicationInfoDto
    {
        public string DisplayName { get; set; }
        public string Publisher { get; set; }
        public string InstallPath { get; set; }
        public string Version { get; set; }
        public string IconPath { get; set; }
        public string IconBase64 { get; set; }
    }
}
