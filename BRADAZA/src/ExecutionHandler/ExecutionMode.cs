/*
 * Decides whether the process runs with identity: never on an OS version of 6.1 or lower, and
 * otherwise only when Utilities.GetCurrentPackageFullName returns anything other than 15700.
 */
using BRADAZA.Core.Helpers;

namespace BRADAZA.ExecutionHandler
{
    class ExecutionMode
    {
        internal static bool IsRunningWithIdentity()
        {
            if (isWindows7OrLower())
            {
                return false;
            }
            return Utilities.GetCurrentPackageFullName() != Utilities.APPMODEL_ERROR_NO_PACKAGE;
        }

        private static bool isWindows7OrLower()
        {
            int versionMajor = System.Environment.OSVersion.Version.Major;
            int versionMinor = System.Environment.OSVersion.Version.Minor;
            // Minor is divided by ten, so major 6 and minor 1 give 6.1 and count as lower; 10 and
            // 0 give 10.0.
            double version = versionMajor + (double)versionMinor / 10;
            return version <= 6.1;
        }
    }
}
