using BRADAZA.Core.Helpers;
using System.Collections.Generic;

namespace BRADAZA.Core.Consts
{
    /// <summary>
    /// Licence statuses as NormalizeText gives them: grey ones stop the protection, orange ones
    /// keep it running with a warning colour; any other status is active.
    /// </summary>
    public static class LicenseConst
    {
        public static readonly List<string> GetLicenseStatusGrey = new List<string> { "none", "expired", "deactivated" };

        public static readonly List<string> GetLicenseStatusOrange = new List<string> { "graceperiod" };

        public static bool IsLicenseActive(string licenseStatus)
        {
            return !string.IsNullOrEmpty(licenseStatus) && !GetLicenseStatusGrey.Contains(licenseStatus.NormalizeText());
        }
    }
}
