/*
 * Static helpers shared by the windows and by background tasks. Every license server call opens
 * its own SDK context for the configured address and disposes it at once, so no connection is kept
 * between calls. Two locks guard the shared state: logLock serializes appends to the log file, and
 * updateLock guards the list of licenses found to need an update. A background check fills that
 * list through IsUpdateAvailable, which first logs in with the product key and then reads the
 * activation state; afterwards it posts a refresh of the Manage view to the UI thread. Failures
 * are mostly logged and turned into false, null or a reason text instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows.Forms;
using ApplicationContext = com.sntl.licensing.ApplicationContext;
using System.Xml.Linq;
using com.sntl.licensing;
using License_Manager.Properties;
using LicensingShared;

namespace License_Manager
{
    /// <summary>
    /// Shared helpers of the program: logging and messages, the license server (through the
    /// Sentinel RMS SDK), locking codes, the license file and the activation service.
    /// </summary>
    public static class Utils
    {
        /// <summary>Locking criteria bits, as SharedUtils names them.</summary>
        [Flags]
        public enum lockSelectors : uint
        {
            /// <summary>
            /// Each value is a single bit, so criteria are combined with |: LOCK_DISKID |
            /// LOCK_HOSTNAME is 4 + 8 = 12, and that uint goes to SharedUtils as is.
            /// </summary>
            LOCK_IDPROM = 1,
            LOCK_IP = 2,
            LOCK_DISKID = 4,
            LOCK_HOSTNAME = 8,
            LOCK_ETHERNET = 16,
            LOCK_CID_KEY = 128,
            LOCK_CUSTOM = 256,
            LOCK_CUSTOMEX = 1024,
            LOCK_HARD_DISK_SERIAL = 2048,
            LOCK_CPU_INFO = 4096,
            LOCK_UUID = 8192
        }

        /// <summary>
        /// Severity that IsUpdateAvailable attaches to ReasonForNoUpdate.
        /// </summary>
        public enum MessageType { Info, Warning, Error }

        /// <summary>
        /// The defaults mean no update, state None and an empty Info reason; IsUpdateAvailable
        /// changes only the fields its path needs.
        /// </summary>
        public class UpdateResults
        {
            public bool NeedsUpdate { get; set; }
            public SharedUtils.ActivationState ActivationStatus { get; set; } = SharedUtils.ActivationState.None;
            public string ReasonForNoUpdate { get; set; } = "";
            public MessageType ReasonMessageType { get; set; } = MessageType.Info;
        }

        /// <summary>Windows service of the license server, restarted to free seats in use.</summary>
        const string licenseServerServiceName = "SentinelRMS";
        /// <summary>
        /// Held around each append, so lines from the UI thread and from background tasks never
        /// interleave in the file.
        /// </summary>
        static readonly object logLock = new object();
        static readonly object updateLock = new object();
        /// <summary>
        /// Swapped whole by SetLicenseUpdateStatusesAsync and edited in place by
        /// removeFeatureFromLastCheckedLicenseUpdateAvailable, both under updateLock.
        /// </summary>
        static List<licenseInformation> lastCheckedLicenseUpdateAvailable = new List<licenseInformation>();

        #region logging and messages
        /// <summary>
        /// The per-user application data folder joined to the folder name held in the resources.
        /// </summary>
        public static string GetLogDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), Resources.logDirectory);
        }

        /// <summary>
        /// Creating the directory on every call brings back a log folder deleted while the program
        /// runs; any IO error is swallowed.
        /// </summary>
        public static void LogMessage(string message)
        {
            try
            {
                lock (logLock)
                {
                    Directory.CreateDirectory(GetLogDirectory());
                    File.AppendAllText(Path.Combine(GetLogDirectory(), "LicenseAdminLog.txt"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
                }
            }
            catch
            {
                // Logging must never stop the program.
            }
        }

        /// <summary>
        /// Each one logs the message with its kind and then shows a modal box, which blocks the
        /// calling thread until the user dismisses it.
        /// </summary>
        public static void DisplayErrorMessage(string message) => ShowMessage("Error", message, MessageBoxIcon.Error);
        public static void DisplayWarningMessage(string message) => ShowMessage("Warning", message, MessageBoxIcon.Warning);
        public static void DisplayInfoMessage(string message) => ShowMessage("Info", message, MessageBoxIcon.Information);

        static void ShowMessage(string kind, string message, MessageBoxIcon icon)
        {
            LogMessage(kind + ": " + message);
            MessageBox.Show(message, Resources.messageBoxCaption, MessageBoxButtons.OK, icon);
        }

        /// <summary>
        /// An SDK status of 5 with message "X" becomes "X (status code 5)".
        /// </summary>
        public static string GetStatusMessage(LicensingException ex)
        {
            return ex.Message + " (status code " + ex.getStatusCode() + ")";
        }

        /// <summary>
        /// A two-digit day, the month's abbreviated name in the current culture and a four-digit
        /// year, such as "05 Mar" followed by the year.
        /// </summary>
        public static string ConvertFromDateTimeToFormattedString(DateTime date)
        {
            return date.ToString("dd MMM yyyy", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Accepts every format Guid.TryParse takes, with or without braces and hyphens; null or
        /// empty gives false.
        /// </summary>
        public static bool isValidGUID(string text)
        {
            return Guid.TryParse(text, out _);
        }
        #endregion

        #region license server
        /// <summary>
        /// The attribute object is disposed once the context is built, so the address is only read
        /// at construction; the caller owns the returned context and must dispose it.
        /// </summary>
        public static ApplicationContext InitializeContactServer(string address)
        {
            using (var attributes = new com.sntl.licensing.Attribute())
            {
                attributes.set(LicensingConstants.SNTL_ATTR_APPCONTEXT_CONTACT_SERVER, address);
                return new ApplicationContext(attributes);
            }
        }

        /// <summary>The features of the license server at licenseServerAddress.</summary>
        public static List<licenseInformation> getFeatures()
        {
            using (var context = InitializeContactServer(Settings.Default.licenseServerAddress))
            {
                // An empty scope asks for all features; a reply that is not well-formed XML throws
                // XmlException, which is not caught here.
                var reply = XElement.Parse(context.getInfo("<sentinelScope></sentinelScope>", LicensingConstants.SNTL_QUERY_FEATURE_INFO_LATEST));
                // Each <feature> at any depth becomes one entry; a reply without features gives an
                // empty list.
                return reply.Descendants("feature").Select(feature => new licenseInformation(feature)).ToList();
            }
        }

        /// <summary>
        /// Only LicensingException counts as "not running"; a reply without a version or a
        /// malformed one still throws to the caller.
        /// </summary>
        public static bool licenseManagerRunning(string address)
        {
            try
            {
                GetServerVersion(address);
                return true;
            }
            catch (LicensingException ex)
            {
                LogMessage("License server " + address + " is not available: " + GetStatusMessage(ex));
                return false;
            }
        }

        static Version GetServerVersion(string address)
        {
            using (var context = InitializeContactServer(address))
            {
                var reply = XElement.Parse(context.getInfo("<sentinelScope></sentinelScope>", LicensingConstants.SNTL_QUERY_SERVER_INFO_LATEST));
                // Takes the first <version> element; none throws InvalidOperationException, and
                // text such as "x" throws FormatException.
                return Version.Parse(reply.Descendants("version").First().Value);
            }
        }

        /// <summary>The version of the license manager at licenseServerAddress, or null when unknown.</summary>
        public static Version GetLicManagerVersion()
        {
            // Catches every exception, so the caller only sees null; LicManUpdateDialog then shows
            // "unknown".
            try
            {
                return GetServerVersion(Settings.Default.licenseServerAddress);
            }
            catch (Exception ex)
            {
                LogMessage("Unable to get the license manager version: " + ex.Message);
                return null;
            }
        }

        /// <summary>The RMS version this program is built with; the license manager must not be older.</summary>
        public static Version GetLicAdminRMSVersion()
        {
            // The assembly version of the SDK library that holds ApplicationContext, not this
            // program's version.
            return typeof(ApplicationContext).Assembly.GetName().Version;
        }

        public static string GetGoogleAnalyticsLicAdminVersion()
        {
            return "LicAdmin" + Assembly.GetExecutingAssembly().GetName().Version;
        }

        /// <summary>
        /// Uninstalls the license. When the delete fails (other than "already deleted") and
        /// saveHashOnFailure is set, the license hash is kept in hashesToDelete for MainWindow's
        /// retry; otherwise the failure is thrown.
        /// </summary>
        public static void DeleteLicenseHelper(licenseInformation license, bool saveHashOnFailure)
        {
            LogMessage("Attempting to delete license: " + license.featureName + ", " + license.featureVersion);
            try
            {
                using (var context = InitializeContactServer(Settings.Default.licenseServerAddress))
                {
                    // The license string is escaped because it becomes XML text inside the
                    // request; the hash is inserted unescaped.
                    context.uninstall("<uninstallData><licenseHash>" + license.licenseHash + "</licenseHash><license>" +
                        System.Security.SecurityElement.Escape(license.licenseString) + "</license></uninstallData>");
                }
                LogMessage("License deleted successfully.");
            }
            catch (LicensingException ex)
            {
                // This status is taken as "already deleted" and ends the call as a success,
                // without touching hashesToDelete.
                if (ex.getStatusCode() == 210140)
                {
                    LogMessage("License has already been deleted: " + GetStatusMessage(ex));
                    return;
                }
                // A bare throw keeps the SDK exception's stack; a license without a hash has
                // nothing to queue, so it also rethrows.
                if (!saveHashOnFailure || string.IsNullOrEmpty(license.licenseHash))
                    throw;
                // Empty entries are dropped and a hash already queued is not added twice: "a;b"
                // plus "c" becomes "a;b;c", plus "a" stays "a;b".
                var hashes = Settings.Default.hashesToDelete.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                if (!hashes.Contains(license.licenseHash))
                    hashes.Add(license.licenseHash);
                Settings.Default.hashesToDelete = string.Join(";", hashes);
                Settings.Default.Save();
                LogMessage("Deleting license (" + license.licenseHash + ") failed, will try again later. Reason: " + GetStatusMessage(ex));
            }
        }

        /// <summary>
        /// With seats in use, asks whether to restart the license server's service to free them
        /// (Yes restarts and goes on, No stops); with none in use, goes on.
        /// </summary>
        public static bool CheckForActiveClientsAndRestartService(licenseInformation feature, string message)
        {
            // Zero or a negative count goes on without a prompt or a restart.
            if (feature.licensesInUse <= 0)
                return true;
            string question = feature.licensesInUse + " user(s) are using " + feature.featureName + ". " + message +
                Environment.NewLine + Environment.NewLine + "Do you want to restart the license server and continue?";
            LogMessage(question);
            // Only Yes goes on; closing the box counts as No.
            if (MessageBox.Show(question, Resources.messageBoxCaption, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                LogMessage("User cancelled.");
                return false;
            }
            try
            {
                // Stops and then starts the service, waiting up to 30 seconds for each state; a
                // timeout or a missing service is only logged, and the method still returns true.
                using (var service = new ServiceController(licenseServerServiceName))
                {
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                }
                LogMessage("License server restarted.");
            }
            catch (Exception ex)
            {
                LogMessage("Unable to restart the license server: " + ex.Message);
            }
            return true;
        }
        #endregion

        #region locking codes
        /// <summary>This machine's locking code for the criteria, in groups of four (19 characters).</summary>
        public static string getSpacedOutLockingCode(lockSelectors selector)
        {
            // The selector bits pass to SharedUtils unchanged, with null as its second argument;
            // an SDK failure comes out as LicensingException.
            string code = SharedUtils.GetLockingCode((uint)selector, null);
            // Cuts the code into groups of four, with a shorter last group: 16 characters give
            // (16+3)/4 = 4 groups, 10 characters give 3 groups of 4, 4 and 2.
            return string.Join(" ", Enumerable.Range(0, (code.Length + 3) / 4).Select(i => code.Substring(i * 4, Math.Min(4, code.Length - i * 4))));
        }

        public static void LogLockingCodes(uint selectors, string message)
        {
            LogMessage(message + Environment.NewLine + SharedUtils.GetLockingCodeMakeup(selectors, null));
        }

        /// <summary>
        /// Shows the locking code for the criteria in MainWindow (lockCode and validLockSelector),
        /// on the UI thread. An unchanged selector is recomputed only with forceChange.
        /// </summary>
        public static void setLockingCode(lockSelectors selector, bool forceChange = false)
        {
            // Invoke runs the delegate on the UI thread and blocks the caller until it ends; with
            // no WPF application nothing happens.
            System.Windows.Application.Current?.Dispatcher.Invoke(new Action(() =>
            {
                var main = System.Windows.Application.Current.MainWindow as MainWindow;
                // Skips the recomputation when the window already shows a code for this selector;
                // forceChange overrides that.
                if (main == null || (!forceChange && main.validLockSelector == selector && !string.IsNullOrEmpty(main.lockCode)))
                    return;
                try
                {
                    main.lockCode = getSpacedOutLockingCode(selector);
                    main.validLockSelector = selector;
                }
                catch (LicensingException ex)
                {
                    LogMessage("Unable to get the locking code for " + selector + ": " + GetStatusMessage(ex));
                    // validLockSelector keeps its old value, and the error text replaces the code
                    // shown.
                    main.lockCode = "Locking code not available for the chosen criteria";
                }
            }));
        }
        #endregion

        #region license file
        /// <summary>The license server's license file; the LSERVRC environment variable names another.</summary>
        public static string GetLicenseFilePath()
        {
            // The variable's value is used as the full path; otherwise the path is built under
            // Common Program Files (x86) with the file name from the settings.
            return Environment.GetEnvironmentVariable("LSERVRC") ??
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86),
                    "SafeNet Sentinel", "Sentinel RMS License Manager", "WinNT", Settings.Default.licenseFileName);
        }

        /// <summary>
        /// Reads the license file: a license string a line, the feature as its second word and its
        /// version as the third, the activation id as the word that is a GUID, the product key
        /// after ##PKID=. The strings are grouped by activation id.
        /// </summary>
        public static void getAIDListFromLicenseFile(ref List<IGrouping<string, licStringInformation>> aIds, ref List<licStringInformation> licDetails)
        {
            licDetails = new List<licStringInformation>();
            // ReadAllLines throws when the file is missing, and that is not caught; every line is
            // trimmed before parsing.
            foreach (string line in File.ReadAllLines(GetLicenseFilePath()).Select(l => l.Trim()))
            {
                // Blank lines and lines starting with '#' are not licenses.
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                int pkIndex = line.IndexOf("##PKID=");
                // Only the text before ##PKID= is split, so the key never counts as a word; for "X
                // feat 1.0 <guid> ##PKID=K" the feature is "feat", the version "1.0", the AID the
                // GUID and the PKID "K".
                string[] words = (pkIndex >= 0 ? line.Substring(0, pkIndex) : line).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                licDetails.Add(new licStringInformation
                {
                    licString = line,
                    featureName = words.Length > 1 ? words[1] : "",
                    featureVersion = words.Length > 2 ? words[2] : "",
                    AID = words.FirstOrDefault(isValidGUID) ?? "",
                    PKID = pkIndex >= 0 ? line.Substring(pkIndex + 7).Trim() : ""
                });
            }
            // Strings with no GUID word have AID "" and all fall into one group with that key.
            aIds = licDetails.GroupBy(lic => lic.AID).ToList();
        }
        #endregion

        #region activation service
        public static UriBuilder FormURI(string path, string query)
        {
            // The base comes from the httpsPath app setting; the given path and query replace any
            // the base had.
            return new UriBuilder(ConfigurationManager.AppSettings["httpsPath"]) { Path = path, Query = query };
        }

        /// <summary>Checks the product key with the activation service (its Basic authentication).</summary>
        public static Tuple<bool, string> LoginByPkId(string productKey)
        {
            try
            {
                // The reply is discarded, since only success matters; the key names the resource
                // and is also passed for authentication.
                new EMSsite().HttpGet(FormURI("ems/api/v5/productKeys/" + productKey, ""), productKey);
                return Tuple.Create(true, "");
            }
            catch (EMSsite.HttpEx ex)
            {
                LogMessage("Product key login failed: " + ex.Message);
                // The reason shows the exception code both as a number and by its name.
                return Tuple.Create(false, "The activation server did not accept the product key (" + (int)ex.ExceptionCode + " " + ex.ExceptionCode + ").");
            }
            catch (Exception ex)
            {
                LogMessage("Product key login failed: " + ex);
                return Tuple.Create(false, "Cannot communicate with the activation server: " + ex.GetBaseException().Message);
            }
        }

        public static bool GetConnectivityToEMS()
        {
            // The check's message is logged in every case, and only its Status flag is returned.
            var status = SharedUtils.DoInternetCheck(FormURI("ems", ""));
            LogMessage(status.Message);
            return status.Status;
        }

        /// <summary>True when the activation service at httpsPath answers with success.</summary>
        public static bool isValidActServer(string httpsPath)
        {
            try
            {
                // The request runs on the thread pool and is awaited synchronously there, so
                // blocking does not need the caller's synchronization context; a timeout after 10
                // seconds ends up in the catch and gives false.
                using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                using (var response = Task.Run(() => client.GetAsync(httpsPath)).GetAwaiter().GetResult())
                {
                    LogMessage("Activation server " + httpsPath + ": " + (int)response.StatusCode + " " + response.ReasonPhrase);
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                LogMessage("Activation server " + httpsPath + " not reachable: " + ex.GetBaseException().Message);
                return false;
            }
        }

        /// <summary>
        /// Asks the activation service for the state of the license's activation. The states that
        /// Manage's Update handles need an update; the others give the reason why not.
        /// </summary>
        public static UpdateResults IsUpdateAvailable(licenseInformation license)
        {
            var results = new UpdateResults();
            // Both a product key and an activation id are needed; lacking either gives an Info
            // reason with no server call.
            if (string.IsNullOrWhiteSpace(license.productKey) || string.IsNullOrWhiteSpace(license.aid))
            {
                results.ReasonForNoUpdate = "The license " + license.featureName + " was not activated through the activation server, so it cannot be updated.";
                return results;
            }
            // A failed login hands its reason through as an Error, and the activation state is
            // never read.
            var login = LoginByPkId(license.productKey);
            if (!login.Item1)
            {
                results.ReasonForNoUpdate = login.Item2;
                results.ReasonMessageType = MessageType.Error;
                return results;
            }
            try
            {
                var reply = new EMSsite().HttpGet(FormURI("ems/api/v5/activations/aId=" + license.aid, ""), license.productKey);
                // Takes the first <state> element; a null reply or a missing element passes null
                // to StringToActivationState.
                results.ActivationStatus = SharedUtils.StringToActivationState(reply?.Descendants("state").FirstOrDefault()?.Value);
            }
            catch (Exception ex)
            {
                results.ReasonForNoUpdate = "Unable to check for a license update: " + ex.GetBaseException().Message;
                results.ReasonMessageType = MessageType.Error;
                return results;
            }
            // Five states need an update, Expired gives a Warning, None gives an Error and any
            // other state gives an Info reason.
            switch (results.ActivationStatus)
            {
                case SharedUtils.ActivationState.Renew_Available:
                case SharedUtils.ActivationState.Revoke_Confirmed:
                case SharedUtils.ActivationState.Rehosted:
                case SharedUtils.ActivationState.Revocation_In_Progress:
                case SharedUtils.ActivationState.Revoke_Confirmation_Pending:
                    results.NeedsUpdate = true;
                    break;
                case SharedUtils.ActivationState.Expired:
                    results.ReasonForNoUpdate = "The license " + license.featureName + " has expired.  Please renew your license or purchase a new one.";
                    results.ReasonMessageType = MessageType.Warning;
                    break;
                case SharedUtils.ActivationState.None:
                    results.ReasonForNoUpdate = "The activation server did not give the state of the license " + license.featureName + ".";
                    results.ReasonMessageType = MessageType.Error;
                    break;
                default:
                    results.ReasonForNoUpdate = "No update is available for " + license.featureName + ".";
                    break;
            }
            return results;
        }

        /// <summary>
        /// Checks the licenses for updates in the background, keeps those that need one, and then
        /// refreshes the Manage view.
        /// </summary>
        public static Task SetLicenseUpdateStatusesAsync(List<licenseInformation> features)
        {
            // A null list returns an already completed task and leaves the stored list as it was.
            if (features == null)
                return Task.FromResult(0);
            // Features whose name contains '-' are never checked; the filter runs before the task
            // starts, on the caller's thread.
            var licenses = features.Where(license => !license.featureName.Contains("-")).ToList();
            return Task.Run(() =>
            {
                // Checks one license after another, each with its own server round trips; a failed
                // check gives NeedsUpdate false and the license is left out.
                var available = licenses.Where(license => IsUpdateAvailable(license).NeedsUpdate).ToList();
                // The list is replaced whole, so a license that no longer needs an update drops
                // out.
                lock (updateLock)
                    lastCheckedLicenseUpdateAvailable = available;
                LogMessage("License updates available: " + string.Join(", ", available.Select(license => license.featureName)));
                try
                {
                    // BeginInvoke only queues the refresh, so an exception inside it is raised on
                    // the UI thread and not caught here.
                    RefreshManageView();
                }
                catch (Exception ex)
                {
                    LogMessage("Unable to refresh the license list: " + ex.Message);
                }
            });
        }

        static void RefreshManageView()
        {
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(Views.Manage.UpdateLicenseStatus));
        }

        /// <summary>
        /// Returns the same task as SetLicenseUpdateStatusesAsync, so the list and the refresh are
        /// done once it completes.
        /// </summary>
        public static Task DoLicenseUpdatesAsync(List<licenseInformation> features)
        {
            return SetLicenseUpdateStatusesAsync(features);
        }

        /// <summary>
        /// Returns a copy, so callers can iterate it while a background check replaces the stored
        /// list.
        /// </summary>
        public static List<licenseInformation> getLastCheckedLicenseUpdateAvailable()
        {
            lock (updateLock)
                return lastCheckedLicenseUpdateAvailable.ToList();
        }

        /// <summary>
        /// Removes every entry with that feature name, in place, under the same lock.
        /// </summary>
        public static void removeFeatureFromLastCheckedLicenseUpdateAvailable(string featureName)
        {
            lock (updateLock)
                lastCheckedLicenseUpdateAvailable.RemoveAll(license => license.featureName == featureName);
        }

        /// <summary>
        /// The program's update check in the background: after the delay, tests and logs the
        /// connection to the activation service when asked.
        /// </summary>
        public static Task CheckForUpdateAsync(bool testWebConnectivity, int checkForUpdateDelaySeconds = 0)
        {
            // The delay runs on the thread pool so the caller is not blocked; the default of 0
            // seconds starts at once, and the connection result is only logged.
            return Task.Run(async () =>
            {
                await Task.Delay(TimeSpan.FromSeconds(checkForUpdateDelaySeconds));
                LogMessage("Checking for updates, version " + Assembly.GetExecutingAssembly().GetName().Version);
                if (testWebConnectivity)
                    GetConnectivityToEMS();
            });
        }
        #endregion
    }
}
