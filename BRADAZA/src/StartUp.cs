/*
 * Manages the app's Windows package identity and lists installed store apps. RegisterWithIdentity
 * checks whether the process already runs with identity; if not, it registers Bradaza.msix from the
 * app root as a sparse package whose external location is that root, trying up to three times.
 * RemoveSparsePackage removes the package named by Utilities.ApplicationIdentity. Both block the
 * calling thread on the WinRT deployment operation through a ManualResetEvent.
 * CollectWindowStoreApp goes through the packages PackageManager returns and keeps the
 * Store-signed, non-framework ones located under WindowsApps.
 */
using System;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Management.Deployment;
using Windows.Storage.Streams;
using System.Collections.Generic;
using BRADAZA.ExecutionHandler;
using BRADAZA.Core.Helpers;
using BRADAZA.Monitor.Common;
using NLog;
using System.Security.Policy;
using System.Threading;
using System.Windows;
using System.Text.RegularExpressions;

namespace BRADAZA
{
    public class StartUp
    {
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        // Collect Windows Store apps that have been installed
        internal static List<ApplicationInfoDto> CollectWindowStoreApp()
        {
            List<ApplicationInfoDto> allStoreApps = new List<ApplicationInfoDto>();

            PackageManager pkgMan = new PackageManager();
            IEnumerable<Package> pkgs = pkgMan.FindPackages();

            foreach (Package pkgItem in pkgs)
            {

                // Any exception while reading one package skips only that package, so one
                // unreadable entry cannot stop the scan.
                try
                {
                    string pathLocation = pkgItem.InstalledLocation.Path;
                    string pkgSignature = pkgItem.SignatureKind.ToString();
                    // All three tests must pass: the path contains WindowsApps, the signature kind
                    // is Store, and the package is not a framework.
                    if (pathLocation.Contains("WindowsApps") && pkgSignature == "Store" && !pkgItem.IsFramework)
                    {
                        // The version is parsed from the installed path rather than read from the
                        // package, so a path without a four-part version gives an empty string.
                        allStoreApps.Add(new ApplicationInfoDto
                        {
                            DisplayName = pkgItem.DisplayName,
                            Publisher = pkgItem.PublisherDisplayName,
                            InstallPath = pkgItem.InstalledPath,
                            Version = ExtractVersionFromPath(pkgItem.InstalledPath),
                            IconPath = pkgItem.Logo.LocalPath
                        });
                    }
                }
                catch
                {
                    // ignored
                }
            }

            return allStoreApps;
        }


        // Example installed path : C:\Program Files\WindowsApps\Microsoft.WindowsCalculator_11.2306.7.0_x64__8wekyb3d8bbwe
        private static string ExtractVersionFromPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            // Finds the first four-part number bounded by underscores. For the example path the
            // match is "_11.2306.7.0_", and removing the underscores leaves "11.2306.7.0".
            string pattern = @"_\d+\.\d+\.\d+\.\d+_";

            MatchCollection matches = Regex.Matches(path, pattern);

            foreach (Match match in matches)
            {
                if(match.Success && match.Groups.Count > 0)
                {
                    string version = match.Groups[0].Value ?? string.Empty;
                    return version.Replace("_",string.Empty);// version range x.x.x.x
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns true straight away when identity is present; otherwise it returns the outcome of
        /// the registration attempts.
        /// </summary>
        public static bool RegisterWithIdentity()
        {
            // Registering the package is needed only when the packageFullName is empty.
            // Note that the packageFullName will be not empty when the packages are deployed using VS, because VS has already registered the packages.
            // If the package has been registered, we don’t need to register it again when the user launches the sample application.
            if (!ExecutionMode.IsRunningWithIdentity())
            {
                logger.Info("[Identity Info] Application not running with Identity, start register it");
                string externalLocationPath = Utilities.GetRootPath();
                // The package file sits in the app root, and the same root is the external
                // location, so the sparse package's content resolves to files next to the
                // executable.
                string externalPackagePath = Utilities.GetRootPath() + "\\Bradaza.msix";
                return RegisterSparsePackage(externalLocationPath, externalPackagePath);
            }

            return true;
        }

        private static bool RegisterSparsePackage(string externalLocation, string sparsePkgPath)
        {
            bool IsAppRegistered = false;
            // Error, Canceled, an unknown status and exceptions all fall through to the next
            // attempt after a 500 ms pause. Only a Completed status sets the result and skips the
            // pause.
            for(int i = 1; i <= 3; i++)
            {
                try
                {
                    // Both paths must be absolute; a relative root throws UriFormatException,
                    // which counts as a failed attempt.
                    Uri externalLocationUri = new Uri(externalLocation);
                    Uri externalPackageUri = new Uri(sparsePkgPath);

                    // Register the package
                    PackageManager packageManager = new PackageManager();

                    // Declare the external location uri
                    var options = new AddPackageOptions();
                    options.ExternalLocationUri = externalLocationUri;

                    var deploymentOperation = packageManager.AddPackageByUriAsync(externalPackageUri, options);

                    using ManualResetEvent opCompletedEvent = new ManualResetEvent(false);
                    deploymentOperation.Completed = (depProgress, status) => { opCompletedEvent.Set(); };
                    // Blocks this thread until the operation's Completed handler signals. If the
                    // operation has already finished, WinRT calls the handler when it is assigned,
                    // so the wait still ends.
                    opCompletedEvent.WaitOne();

                    if (deploymentOperation.Status == AsyncStatus.Error)
                    {
                        DeploymentResult deploymentResult = deploymentOperation.GetResults();
                        logger.Error("[Identity Info] Register App Identity error: " + deploymentResult.ErrorText);
                    }
                    else if (deploymentOperation.Status == AsyncStatus.Canceled)
                    {
                        logger.Error(new Exception("Package Registration Canceled"), "Package Registration Canceled");
                    }
                    else if (deploymentOperation.Status == AsyncStatus.Completed)
                    {
                        IsAppRegistered = true;
                        logger.Info("[Identity Info] Register application identity successfull");
                        break;
                    }
                    else
                    {
                        logger.Error(new Exception("Installation status unknown"), "Installation status unknown");
                    }
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Add Bradaza.msix failed, error message: " + ex.Message);
                    IsAppRegistered = false;
                }

                Thread.Sleep(500);
            }
            return IsAppRegistered;
        }

        public static void RemoveSparsePackage()
        {
            try
            {
                // Get the Package Full Name (including version info)
                string packageFullName = Utilities.ApplicationIdentity();

                // Call RemovePackageAsync to remove the package
                var removeOperation = new PackageManager().RemovePackageAsync(packageFullName);

                // Synchronously wait for the removal to complete
                using ManualResetEvent opCompletedEvent = new ManualResetEvent(false);
                // Blocks until the removal finishes. Its status is never inspected, so only
                // exceptions reach the log.
                removeOperation.Completed = (depProgress, status) => { opCompletedEvent.Set(); };
                opCompletedEvent.WaitOne();
            }catch(Exception ex)
            {
                logger.Error(ex, $"RemoveSparsePackage occur an error");
            }
            
        }
    }
}
