using System;

namespace BRADAZA.Core.Dtos
{
    /// <summary>
    /// One antivirus product as reported by Windows Security Center.
    /// </summary>
    [Serializable]
    public class AntivirusInfoDto
    {
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public bool UpToDate { get; set; }
    }
}
