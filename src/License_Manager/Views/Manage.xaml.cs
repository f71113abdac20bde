/*
 * A WPF user control that lists the licenses on the local license server in a grid and lets the
 * user add, delete, update and copy them. Every action ends by calling getLicenses, which queries
 * the server through Utils, rebinds the grid, flags licenses with a cached pending update and
 * returns only those whose licenseInfoVendorGS flag is set. The static manageControl field holds
 * the most recently constructed instance, so other classes can force a refresh through
 * UpdateLicenseStatus. The grid selection decides which buttons are enabled and which object the
 * property grid shows, and unloading the control calls the licensing API cleanup.
 */
using Xceed.Wpf.Toolkit.PropertyGrid;

namespace License_Manager.Views
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO.Compression;
    using System.Linq;
    using System.ServiceProcess;
    using System.Windows;
    using System.Windows.Controls;
    using com.sntl.licensing;

    /// <summary>
    /// Interaction logic for Manage.xaml
    /// </summary>
    public partial class Manage : UserControl
    {
        /// <summary>Singleton instance used to refresh the license status</summary>
        public static Manage manageControl = null;

        /// <summary>
        /// Initializes a new instance of the <see cref="Manage"/> class.
        /// </summary>
        public Manage()
        {
            Utils.LogMessage("Screen: Manage");
            this.InitializeComponent();
            
            // Binding the control to itself makes XAML bindings resolve against this instance's
            // own members.
            this.DataContext = this;
            // The last instance constructed wins, so UpdateLicenseStatus refreshes only that one.
            manageControl = this;
        }

        /// <summary>
        /// The Ethernet and UUID selector flags are combined with a bitwise OR and cast to uint
        /// wherever the machine locking codes are logged.
        /// </summary>
        private static Utils.lockSelectors machineLockSelectors = Utils.lockSelectors.LOCK_ETHERNET | Utils.lockSelectors.LOCK_UUID;

        /// <summary>Called by other classes to tell the the Manage view to refresh the license status</summary>
        public static void UpdateLicenseStatus()
        {
            // Before any Manage has been constructed, this call does nothing.
            if (manageControl != null)
            {
                manageControl.getLicenses();
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The refresh runs first so that ItemsSource is populated before the loop below walks
            // it.
            getLicenses();
            Utils.LogLockingCodes((uint)machineLockSelectors, "Logging machine locking codes..");
            foreach (licenseInformation license in gridLicenses.ItemsSource)
            {
                // Names containing a hyphen are handled elsewhere in this class as components of
                // an aggregate license, so only standalone and parent licenses have their locking
                // codes logged.
                if (!license.featureName.Contains("-"))
                {
                    Utils.LogLockingCodes(license.lockingSelectors, "Logging license locking codes for " + license.featureName + "..");

                }
            }

        }

        /// <summary>
        /// Prompts the user for a license string to add to the server. Validates the string and calls install
        /// on the server to add the license
        /// </summary>
        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            Utils.LogLockingCodes((uint)machineLockSelectors, "Logging machine locking codes before adding license string..");
            AddLicenseStrings licStringForm = new AddLicenseStrings();
            licStringForm.ShowDialog();
            string licenseString = licStringForm.licStrings;
            // An empty dialog result (nothing entered) leaves the server untouched and skips the
            // refresh.
            if (!String.IsNullOrEmpty(licenseString))
            {
                string[] licStrings;
                // it contains many licenses split by newline, so split and add the distinct lines
                if (licenseString.Contains("*"))
                {
                    // Only input containing '*' is split; blank lines are dropped, while any other
                    // input is installed as one string.
                    licStrings = licenseString.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                }
                else
                {
                    licStrings = new string[] { licenseString };
                }

                ApplicationContext cs;
                try
                {
                    // One server context serves every string; if it cannot be created, the user
                    // sees an error, nothing is installed and the grid is not refreshed.
                    cs = Utils.InitializeContactServer(License_Manager.Properties.Settings.Default.licenseServerAddress);
                }
                catch
                {
                    Utils.DisplayErrorMessage("Could not initialize server to add licenses.  Please contact Northwind Labs for assistance.");
                    return;
                }

                // Collects one paragraph per failed string, each prefixed with the feature name
                // and "| ", so all failures are reported together.
                string failedLicensesMessage = "";
                foreach (string lic in licStrings)
                {
                    if (!String.IsNullOrEmpty(lic))
                    {
                        Utils.LogMessage("Add license: " + lic);
                        try
                        {
                            cs.install(lic);
                        }
                        catch (LicensingException ex)
                        {
                            // The feature name is derived only to label the failure message.
                            string featureName = GetFeatureNameOrDefault(lic);
                            // The known status codes checked here each get a fixed text; any other
                            // code falls back to the text from Utils.GetStatusMessage.
                            if (ex.getStatusCode() == 210092)
                            {
                                failedLicensesMessage += (featureName + "| The license string you entered is not valid. Please verify that you are entering a license string provided by Northwind Labs. For assistance, please visit our online support center and refer to Error Code 8002." + Environment.NewLine + Environment.NewLine);
                            }
                            else if (ex.getStatusCode() == 214109)
                            {
                                failedLicensesMessage += (featureName + "| This feature is expired and will not be added." + Environment.NewLine + Environment.NewLine);
                            }
                            else if (ex.getStatusCode() == 210093)
                            {
                                failedLicensesMessage += (featureName + "| Cannot add the feature because this feature has already been added to this server. For assistance, please visit our online support center and refer to Error Code 4003." + Environment.NewLine + Environment.NewLine);
                            }
                            else if (ex.getStatusCode() == 210150)
                            {
                                failedLicensesMessage += (featureName + "| Could not add feature to this server due to an invalid locking code. Please contact Northwind Labs support for assistance." + Environment.NewLine + Environment.NewLine);
                            }
                            else
                            {
                                failedLicensesMessage += (featureName + "| Could not add feature on this server due to error: " + Utils.GetStatusMessage(ex) + Environment.NewLine + Environment.NewLine);
                            }
                        }
                        catch
                        {
                            // Non-licensing exceptions are only logged and are not added to the
                            // failure message, so the user sees no error for them.
                            Utils.LogMessage("Could not add license on this server");
                        }
                    }
                }
                // The message is shown once after every string has been attempted, so one bad line
                // does not stop the others from installing.
                if (!String.IsNullOrWhiteSpace(failedLicensesMessage))
                {
                    Utils.DisplayErrorMessage("Unable to add the following license feature(s):" + Environment.NewLine + Environment.NewLine + failedLicensesMessage);
                }


                // The grid is refreshed whether or not any install failed.
                getLicenses();
            }
        }

        /// <summary>
        /// Returns the second space-separated token of a license string, or the trimmed string
        /// itself, cut to 20 characters plus "..." when it is longer.
        /// </summary>
        private string GetFeatureNameOrDefault(string licString)
        {
            licString = licString.Trim();
            int firstSpaceIndex = licString.IndexOf(' ');
            // With no space, both indexes are -1; with exactly one space, only the second is -1;
            // either way the fallback branch is taken.
            int secondSpaceIndex = licString.IndexOf(' ', firstSpaceIndex + 1);

            if (firstSpaceIndex >= 0 && secondSpaceIndex >= 0)
            {
                // Example: "ab FEAT_X 5" has spaces at 2 and 9, so Substring(3, 6) returns
                // "FEAT_X".
                return licString.Substring(firstSpaceIndex + 1, secondSpaceIndex - firstSpaceIndex - 1);

            }
            else
            {
                // Check if the moduleName is longer than 20 characters
                if (licString.Length > 20)
                {
                    // Example: a 25-character string with fewer than two spaces becomes its first
                    // 20 characters plus "...", 23 characters in all.
                    return licString.Substring(0, 20) + "...";
                }

                return licString;
            }
        }

        /// <summary>
        /// Prompts the user to confirm the operation of deleting the site license from the server
        /// Deletes the license on confirmation
        /// </summary>
        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            int numberOfLicensesSelected = gridLicenses.SelectedItems.Count;
  
            string promptMessage = "";
            DeletePrompt PromptForDelete;
            // With more than one row selected, the prompt shows only the count; otherwise it names
            // the single selected license.
            if (numberOfLicensesSelected > 1)
            {
                promptMessage = String.Format("Delete {0} license from server?", numberOfLicensesSelected.ToString());
            }
            else
            {
                licenseInformation lic = (licenseInformation)gridLicenses.SelectedItem;
                promptMessage = String.Format("Are you sure you want to permanently delete the license \"{0}\" from the license manager?", lic.featureName);
            }

            PromptForDelete = new DeletePrompt(promptMessage);
            Utils.LogMessage(promptMessage);

            // DeletePrompt returns a Windows Forms DialogResult; anything but OK cancels without
            // deleting or refreshing.
            if (PromptForDelete.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    foreach (licenseInformation license in gridLicenses.SelectedItems)
                    {
                        // If this check returns false, the handler returns at once: licenses
                        // earlier in the selection are already deleted, later ones are kept, and
                        // the grid is not refreshed.
                        if (!Utils.CheckForActiveClientsAndRestartService(license,
                    "Active users will not be able to acquire a license seat the next time they open the program unless you activate a replacement license.")) return;
                        Utils.DeleteLicenseHelper(license, true);
                    }
                }
                catch (LicensingException lex)
                {
                    // A LicensingException ends the loop at the failing license; the refresh below
                    // still runs.
                    Utils.DisplayErrorMessage(Utils.GetStatusMessage(lex));
                }
                getLicenses();
            }
        }

        /// <summary> 
        /// Checks for an updated license and installs it if one is found.
        /// </summary>
        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The button is not re-enabled in this method; gridLicenses_SelectionChanged sets
                // it again when the selection changes.
                this.btnUpdate.IsEnabled = false;
                // Only the single SelectedItem is updated, even when several rows are selected.
                licenseInformation license = (licenseInformation)this.gridLicenses.SelectedItem;

                // A license with no locking selectors skips the log step.
                if (license.lockingSelectors != 0)
                {
                    Utils.LogLockingCodes(license.lockingSelectors, "Logging license locking codes before updating..");
                }

                if (license.featureName.Contains("-"))
                {
                    // Get the parent licenseInformation for this aggregate license, so we have the
                    // parent's AID (which we need to get the license update).  Note that the AID 
                    // that the LMS returns for the aggregate is the parent's AID plus the 
                    // component's product ID.
                    foreach (licenseInformation lic in gridLicenses.ItemsSource)
                    {
                        // The first license in ItemsSource order whose name is a substring of the
                        // selected name becomes the one updated; for example, "ABC-2" matches
                        // "ABC".
                        if (license.featureName.Contains(lic.featureName))
                        {
                            license = lic;

                            break;
                        }
                    }
                }

                // NeedsUpdate decides whether anything is installed, and ActivationStatus chooses
                // where the new license string comes from.
                Utils.UpdateResults updateResults = Utils.IsUpdateAvailable(license);
              
                if (updateResults.NeedsUpdate)
                {
                    // Returning here, like every return inside this try, skips the refresh at the
                    // end of the method.
                    if (!Utils.CheckForActiveClientsAndRestartService(license,
                        "Active user seats will reappear in the Status list " +
                        "within five minutes.  This could result in a new user taking a seat before a previous " +
                        "user's seat reappears.")) return;

                    string licenseString = "";
                    // A revoked or rehosted license is removed; one still being revoked is left
                    // alone; a renewal is fetched from the server. Any other state leaves
                    // licenseString empty, which the check below reports as an error.
                    switch (updateResults.ActivationStatus)
                    {
                        case LicensingShared.SharedUtils.ActivationState.Revoke_Confirmed:
                        case LicensingShared.SharedUtils.ActivationState.Rehosted:
                            Utils.DisplayWarningMessage("This license has been deactivated from My Account or by Northwind Labs.  The license will be removed from the license manager.");
                            Utils.DeleteLicenseHelper(license, true);
                            // Components are found by name, so for feature "ABC" a row named
                            // "ABC-1" is deleted too.
                            foreach (licenseInformation lic in gridLicenses.ItemsSource)
                            {
                                if (lic.featureName.Contains(license.featureName + "-"))
                                {
                                    Utils.DeleteLicenseHelper(lic, true);
                                }
                            }
                            // Refreshing here is needed because the return skips the refresh at
                            // the end of the method.
                            getLicenses();
                            return;
                        case LicensingShared.SharedUtils.ActivationState.Revocation_In_Progress:
                        case LicensingShared.SharedUtils.ActivationState.Revoke_Confirmation_Pending:
                            Utils.DisplayWarningMessage("This license cannot be updated because it is in the process of being deactivated.  Please contact support@northwind.example for help in updating this license.");
                            return;
                        case LicensingShared.SharedUtils.ActivationState.Renew_Available:
                            //manually update from my account server for renewal licenses
                            LicensingShared.EMSsite emsSite = new LicensingShared.EMSsite();
                            // The renew endpoint is built from the selected license's aid.
                            UriBuilder uri = Utils.FormURI("ems/api/v5/activations/aId=" + license.aid + "/renew", "");

                            // The POST is sent with this license's product key, and all license
                            // keys returned for that key are joined into one string.
                            System.Xml.Linq.XDocument xMyAccountReply = emsSite.HttpPost(uri, license.productKey, "");
                            licenseString = LicensingShared.SharedXmlHelpers.GetAllLicenseKeys(xMyAccountReply, license.productKey);
                            break;
                    }

                    if (String.IsNullOrWhiteSpace(licenseString))
                    {
                        Utils.DisplayErrorMessage("Unable to get license string for " + license.featureName);
                        return;
                    }


                    string productKey = license.productKey; // we have a specific product key because the customer can request the same FO from different sites
                    string featureName = license.featureName;

                    // if this feauture has components we need to delete all the components and tbe parent license string
                    Utils.DeleteLicenseHelper(license, true);
                    // The old parent and component licenses are deleted before any new string is
                    // installed, so a failure while installing leaves the feature without its
                    // previous license.
                    foreach (licenseInformation lic in gridLicenses.ItemsSource)
                    {
                        if (lic.featureName.Contains(featureName + "-"))
                        {
                            Utils.DeleteLicenseHelper(lic, true);
                        }
                    }

                    // The serverlicensestring is more than one license string separated by \r\r\n
                    string[] licenses = licenseString.Split("\r\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                    // The split on "\r\r\n" characters splits on every CR and on every LF;
                    // dropping empty entries makes "A\r\r\nB" yield "A" and "B". These lists
                    // collect display names for the summary message.
                    List<string> licensesAdded = new List<string>();
                    List<string> licensesExpired = new List<string>();

                    foreach (string lic in licenses)
                    {
                        // The name defaults to the parent feature and is replaced by the second
                        // space-separated token when there is one, with no truncation.
                        string licenseName = featureName;

                        string[] licenseParts = lic.Split(' ');
                        if (licenseParts.Length > 1)
                        {
                            licenseName = licenseParts[1];
                        }
                        try
                        {
                            ApplicationContext licenseServer = Utils.InitializeContactServer(License_Manager.Properties.Settings.Default.licenseServerAddress);  // reconnect to the server after deleting licenses
                            licenseServer.install(lic + "\r\r\n"); //linux needs a blank line after the license

                            licensesAdded.Add(licenseName);
                            Utils.LogMessage(licenseName + " license feature added successfully.");
                        }
                        catch (LicensingException ex)
                        {
                            Utils.LogMessage(licenseName + " license feature not added due to: " + ex.Message);
                            // Expired strings are recorded and the loop continues; any other
                            // LicensingException is rethrown, which abandons the remaining strings
                            // and is reported by the outer catch.
                            if (ex.getStatusCode() == 214109)
                            {
                                licensesExpired.Add(licenseName);
                            }
                            else
                            {
                                throw ex;
                            }
                        }
                    }
                    // Clearing the cached update entry stops getLicenses from flagging this
                    // feature as having an update again.
                    Utils.removeFeatureFromLastCheckedLicenseUpdateAvailable(license.featureName);

                    var message = "";

                    // Expired features are listed before installed ones; if both lists are empty,
                    // no message is shown.
                    if (licensesExpired.Count > 0)
                    {
                        message = message + "The following features are expired and will be removed from the license manager: " + string.Join(", ", licensesExpired) + "\r\n\n";
                    }

                    if(licensesAdded.Count > 0)
                    {
                        message = message + "An updated license was found and installed for the following features: " + string.Join(", ", licensesAdded);
                    }

                    if (!string.IsNullOrEmpty(message))
                    {
                        Utils.DisplayInfoMessage(message);
                    }

                }
                else if (!string.IsNullOrEmpty(updateResults.ReasonForNoUpdate))
                {
                    // Warning and Error reasons are both shown as error dialogs; only Info uses
                    // the info dialog.
                    switch (updateResults.ReasonMessageType)
                    {
                        case Utils.MessageType.Info:
                            Utils.DisplayInfoMessage(updateResults.ReasonForNoUpdate);
                            break;
                        case Utils.MessageType.Warning:
                            Utils.DisplayErrorMessage(updateResults.ReasonForNoUpdate);
                            break;
                        case Utils.MessageType.Error:
                            Utils.DisplayErrorMessage(updateResults.ReasonForNoUpdate);
                            break;
                    }
                }

            }
            catch (LicensingException lex)
            {
                // Licensing failures are shown with their status text; after either catch the grid
                // is refreshed below.
                Utils.DisplayErrorMessage(Utils.GetStatusMessage(lex));
            }
            catch (Exception ex)
            {
                Utils.DisplayErrorMessage(ex.Message);
            }
            getLicenses();
        }

        /// <summary>
        /// Refreshes the list of licenses
        /// </summary>
        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // The vendor-filtered list returned by getLicenses is what gets passed on for the
            // update-status check.
            Utils.SetLicenseUpdateStatusesAsync(getLicenses());
        }

        /// <summary>
        /// Gets the list of licenses set on this server from the server and sets it as the ItemsSource on the datagrid
        /// </summary>
        private List<licenseInformation> getLicenses()
        {
            List<licenseInformation> licenses = null;
            // The property grid is cleared first so it never shows an object from the previous
            // list.
            licenseProperties.SelectedObject = null;

            try
            {
                licenses = Utils.getFeatures();
            }
            catch (LicensingException lex)
            {
                int statusCode = lex.getStatusCode();
                // do not display statuscodes 210003, 210004, and 210010 to the user because the LS is actively trying to connect
                if (statusCode != 210003 && statusCode != 210004 && statusCode != 210010)
                {
                    Utils.DisplayErrorMessage(Utils.GetStatusMessage(lex));
                }
            }

            if (licenses != null)
            {

                // The grid is bound to the full list; only the returned list is filtered by
                // vendor.
                gridLicenses.ItemsSource = licenses;
                gridLicenses.UnselectAll();

                List<licenseInformation> gsLicenses = new List<licenseInformation>();

                foreach (licenseInformation license in gridLicenses.ItemsSource)
                {
                    // add the license update information
                    if (Utils.getLastCheckedLicenseUpdateAvailable().Any(lic => lic.aid.Equals(license.aid)))
                    {
                        license.licenseUpdateAvailable = true;
                    }
                    // filter out licenses from other vendors to not confuse the customer
                    if (license.licenseInfoVendorGS)
                    {
                        // ScrollIntoView runs for each flagged license, so the last one in list
                        // order ends up in view.
                        gridLicenses.ScrollIntoView(license);
                        gsLicenses.Add(license);
                    }
                }
                // Add follows the main window's local-server validity, while Refresh is always
                // enabled after a successful fetch.
                btnAdd.IsEnabled = ((MainWindow)Application.Current.MainWindow).isLocalLicenseServerValid;
                btnRefresh.IsEnabled = true;
                return gsLicenses;
            }
            else
            {
                // On failure the button states are left as they were and an empty list is
                // returned.
                return new List<licenseInformation>();
            }
        }

        private void gridLicenses_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (gridLicenses.SelectedItems.Count > 0)
            {
                // Delete and Update depend on the local server being valid, while copying needs
                // only a selection.
                btnDelete.IsEnabled = ((MainWindow)Application.Current.MainWindow).isLocalLicenseServerValid;
                btnUpdate.IsEnabled = ((MainWindow)Application.Current.MainWindow).isLocalLicenseServerValid;
                copyToClipboard.IsEnabled = true;
                // With several rows selected, the property grid shows SelectedItem, the first one
                // selected.
                licenseProperties.SelectedObject = gridLicenses.SelectedItem;
            }
            else
            {
                // The property grid is not cleared here; getLicenses clears it on every refresh.
                btnDelete.IsEnabled = false;
                btnUpdate.IsEnabled = false;
                copyToClipboard.IsEnabled = false;
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Cleanup runs on every unload, while manageControl still points at this instance.
            LicensingAPI.cleanup();
        }

        private void onCopyToClipboard(object sender, RoutedEventArgs e)
        {
            String licenseProps = "";
            foreach (PropertyItem p in licenseProperties.Properties)
            {
                // Each property becomes a "Name: value" line in property grid order; a null value
                // leaves nothing after the colon.
                licenseProps += p.DisplayName + ": " + p.Value?.ToString() + "\r\n";
            }

            // With no properties the text stays empty and the clipboard is left unchanged.
            if (!String.IsNullOrEmpty(licenseProps))
            {
                Clipboard.SetText(licenseProps);   
            }
        }
    }
}
