/*
 * Records an upgrade action code, the current version and an optional last-update time.
 */
using System;

namespace BRADAZA.Core.Dtos.Authent
{
    public class UpgradeLogDto
    {
        public int UpgradeAction { get; set; }
        public Nullable<DateTime> LastUpdateTime { get; set; }

        public string CurrentVersion { get; set; }
    }
}
