/*
 * Runs a wizard that deactivates licenses, either online from this computer or offline through an
 * exchange of ticket files. Each long step runs on its own BackgroundWorker. A loader builds
 * activationDetails rows from the local license file and, when online, from the activation server.
 * A revoke worker marks an activation for revocation on the server, then uninstalls its license
 * strings locally. Three offline workers request a permission ticket, uninstall by that ticket to
 * get a revocation ticket, and upload a revocation receipt. Button handlers choose a worker from
 * _step and the checked radio buttons; completion handlers update the UI and keep received tickets
 * for Save.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using com.sntl.licensing;
using System.Xml.Linq;
using System.Xml;
using System.ComponentModel;
using System.Windows.Data;
using LicensingShared;

namespace License_Manager.Views
{
    /// <summary>
    /// Interaction logic for Revoke.xaml
    /// </summary>
    public partial class Revoke : UserControl
    {
        /// <summary>
        /// Wizard position that btnNext_Click switches on and btnBack_Click steps down. It starts
        /// at 2 because UserControl_Loaded already loads the online product list, so the first Next
        /// deactivates the selected row. Going Back from 2 returns to the option page at step 1.
        /// </summary>
        int _step = 2;
        /// <summary>
        /// Permission ticket XML kept by workerGetPermissionTicket_RunWorkerCompleted, so
        /// btnSave_Click can write it when "request permission ticket" is checked. Empty until a
        /// ticket arrives, and Save writes nothing for empty data.
        /// </summary>
        string _permTicketXML = "";
        /// <summary>
        /// Revocation ticket XML kept by workerRevokeByPermissionTicket_RunWorkerCompleted for
        /// btnSave_Click. Empty until the uninstall by permission ticket succeeds.
        /// </summary>
        string _revTicketXML = "";

        /// <summary>
        /// One worker per long operation, created with the control and wired in the constructor.
        /// Each RunWorkerAsync call sets e.Argument for the matching DoWork handler.
        /// </summary>
        BackgroundWorker workerGetActDetails = new BackgroundWorker();
        BackgroundWorker workerRevoke = new BackgroundWorker();
        BackgroundWorker workerGetPermissionTicket = new BackgroundWorker();
        BackgroundWorker workerRevokeByPermissionTicket = new BackgroundWorker();
        BackgroundWorker workerUploadRevocationReceipt = new BackgroundWorker();

        public Revoke()
        {
            // Logged each time the control is created, so the log shows when the deactivate screen
            // was opened.
            Utils.LogMessage("Screen: Deactivate");

            InitializeComponent();

            //Deactivation
            workerGetActDetails.WorkerReportsProgress = true;
            // ReportProgress throws InvalidOperationException unless WorkerReportsProgress is
            // true, so every worker that calls it needs this flag.
            workerRevoke.WorkerReportsProgress = true;
            workerGetPermissionTicket.WorkerReportsProgress = true;
            workerRevokeByPermissionTicket.WorkerReportsProgress = true;
            workerUploadRevocationReceipt.WorkerReportsProgress = true;

            //Deactivation
            workerGetActDetails.DoWork += new DoWorkEventHandler(workerGetActDetails_DoWork);
            workerGetActDetails.RunWorkerCompleted += new RunWorkerCompletedEventHandler(workerGetActDetails_RunWorkerCompleted);
            // The loader and the three offline workers share worker_ProgressChanged, which drives
            // pbStatus and lblStatus.
            workerGetActDetails.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);

            workerRevoke.DoWork += new DoWorkEventHandler(workerRevoke_DoWork);
            workerRevoke.RunWorkerCompleted += new RunWorkerCompletedEventHandler(workerRevoke_RunWorkerCompleted);
            // The revoke worker has its own progress handler, which writes to the revoke panel's
            // bar and label instead of the shared status row.
            workerRevoke.ProgressChanged += new ProgressChangedEventHandler(workerRevoke_ProgressChanged);

            workerGetPermissionTicket.DoWork += new DoWorkEventHandler(workerGetPermissionTicket_DoWork);
            workerGetPermissionTicket.RunWorkerCompleted += new RunWorkerCompletedEventHandler(workerGetPermissionTicket_RunWorkerCompleted);
            workerGetPermissionTicket.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);

            workerRevokeByPermissionTicket.DoWork += new DoWorkEventHandler(workerRevokeByPermissionTicket_DoWork);
            workerRevokeByPermissionTicket.RunWorkerCompleted += new RunWorkerCompletedEventHandler(workerRevokeByPermissionTicket_RunWorkerCompleted);
            workerRevokeByPermissionTicket.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);

            workerUploadRevocationReceipt.DoWork += new DoWorkEventHandler(workerUploadRevocationReceipt_DoWork);
            workerUploadRevocationReceipt.RunWorkerCompleted += new RunWorkerCompletedEventHandler(workerUploadRevocationReceipt_RunWorkerCompleted);
            workerUploadRevocationReceipt.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);

            // Starts the wizard on the "this computer is connected" option.
            rbThisComputerConnected.IsChecked = true;
        }

        #region Background Workers

        /// <summary>
        /// Builds the rows for gridProducts and returns them as a List&lt;activationDetails&gt; in
        /// e.Result. The argument is true for online and false for offline. Online, each license
        /// with a PKID is logged in, its activation is looked up on the server, and only unique
        /// Activated rows are kept. Offline, one row is made per activation id group of the license
        /// file, with no server call.
        /// </summary>
        private void workerGetActDetails_DoWork(object sender, DoWorkEventArgs e)
        {
            bool isConnectedToInternet = (bool)e.Argument;

            workerGetActDetails.ReportProgress(0, "Getting product details...");
            List<IGrouping<string, licStringInformation>> aIds = null;
            List<licStringInformation> licDetails = null;
            try
            {
                // Fills both lists from the local license file: aIds groups license strings by
                // activation id, and licDetails holds every string.
                Utils.getAIDListFromLicenseFile(ref aIds, ref licDetails);
            }
            catch (Exception ex)
            {
                Utils.DisplayErrorMessage(ex.Message);
                // The exception becomes e.Error, so the completion handler also shows this message
                // in lblRevocationStatus.
                throw new LicenseAdminException(ex.Message);
            }

            int i = 0;
            List<activationDetails> actDetails = new List<activationDetails>();
            if (isConnectedToInternet)
            {
                workerGetActDetails.ReportProgress(20, "Connecting with activation server...");

                try
                {
                    if (!Utils.GetConnectivityToEMS())
                    {
                        Utils.DisplayWarningMessage("Cannot communicate with the activation server. Please check your internet connection and try again. For assistance, please visit our online support center and refer to Error Code 4006.");
                        // Returns without setting e.Result, so the completion handler sees null
                        // and leaves the grid empty with Next disabled.
                        return;
                    }
                    int requestCount = 0;
                    // The warning below is shown when any login failed, or when no license had a
                    // PKID.
                    var loginReturnVal = Tuple.Create(false, "");
                    bool anyLoginFailed = false;
                    if (licDetails != null)
                    {
                        foreach (var licStrInfo in licDetails)
                        {
                            if (!string.IsNullOrWhiteSpace(licStrInfo.PKID))
                            {
                                // Item1 is the login result. Because loginReturnVal is overwritten
                                // on each call, only anyLoginFailed remembers an earlier failure.
                                loginReturnVal = Utils.LoginByPkId(licStrInfo.PKID);
                                anyLoginFailed |= !loginReturnVal.Item1;
                                if (loginReturnVal.Item1)
                                {
                                    Utils.LogMessage("Getting activation details for " + licStrInfo.featureName);
                                    LicensingShared.EMSsite emsSite = new LicensingShared.EMSsite();
                                    // ++requestCount runs before the integer math, so the last license
                                    // reports exactly 100. With 3 licenses the bar shows 53, 76,
                                    // 100.
                                    workerGetActDetails.ReportProgress(30 + (70 * ++requestCount / licDetails.Count), "Getting activation details...");
                                    try
                                    {
                                        // We need to look up the PKID from the AID to use for revocation
                                        var response = emsSite.HttpGet(Utils.FormURI("ems/api/v5/activations/aId=" + licStrInfo.AID, ""), licStrInfo.PKID);
                                        // process the response to get the useful info
                                        var state = response.Descendants("state").FirstOrDefault()?.Value;
                                        // When activationDate is missing, Convert.ToDateTime(null)
                                        // gives DateTime.MinValue. When the text can't be parsed,
                                        // the FormatException goes to the catch below, and only
                                        // this license is skipped.
                                        var actDate = response.Descendants("activationDate").FirstOrDefault()?.Value;
                                        activationDetails activation = new activationDetails
                                        {
                                            AID = licStrInfo.AID,
                                            PKID = response.Descendants("pkId").FirstOrDefault()?.Value,
                                            productName = response.Descendants("product").Descendants("name").FirstOrDefault()?.Value,
                                            productVersion = response.Descendants("product").Descendants("version").FirstOrDefault()?.Value,
                                            actDate = Utils.ConvertFromDateTimeToFormattedString(Convert.ToDateTime(actDate)),
                                            state = SharedUtils.StringToActivationState(state),
                                            licDetails = licDetails.Where(elem => elem.AID == licStrInfo.AID).ToList(),
                                        };
                                        // Each license string with a PKID adds a row, so an
                                        // activation with two feature strings is added twice. The
                                        // GroupBy below keeps one of them.
                                        actDetails.Add(activation);
                                    }
                                    catch
                                    {
                                        Utils.DisplayErrorMessage("Cannot get activation details for " + licStrInfo.featureName + " using the activation: " + licStrInfo.AID + ".");
                                    }
                                }
                            }
                        }
                        // loginReturnVal.Item1 is still false here when no license had a PKID, so
                        // that case warns too.
                        if (!loginReturnVal.Item1 || anyLoginFailed)
                        {
                            Utils.DisplayWarningMessage("One or more of your licenses were activated by a different activation server and will not appear in the list of licenses available for deactivation.");
                        }
                        // Rows whose state is Renew_Available only trigger this warning. The
                        // Activated filter on the next line removes them.
                        var updateNeeded = actDetails.Where(elem => elem.state == SharedUtils.ActivationState.Renew_Available).ToList();
                        if (updateNeeded.Count > 0)
                        {
                            Utils.DisplayWarningMessage("One or more of your licenses require an update and will not appear in the list of licenses available for deactivation. Please select the Manage tab and update all licenses.");
                        }
                        actDetails = actDetails.Where(elem => elem.state == SharedUtils.ActivationState.Activated).ToList();
                        // Keeps the first row for each AID. For example, rows A, A, B become A, B.
                        // Each row's licDetails already holds every string of its AID, so nothing
                        // is lost.
                        actDetails = actDetails.GroupBy(elem => elem.AID).Select(group => group.First()).ToList();
                    }
                }
                catch (Exception ex)
                {
                    Utils.DisplayErrorMessage("Unable to get activation details due to error: " + ex.Message);
                    // Rethrowing makes the exception e.Error, so the completion handler shows its
                    // message as well.
                    throw ex;
                }
            }
            else
            {
                foreach (var grp in aIds)
                {
                    // Integer math: 45 / aIds.Count is truncated before it is multiplied by i.
                    // With 3 groups the step is 15, so the bar shows 55, 70, 85, then 100 from the
                    // final report. The counter shows i before it is incremented, so "(0/3)" comes
                    // first.
                    workerGetActDetails.ReportProgress(55 + (45 / aIds.Count * i), string.Format("Getting activation details ({0}/{1})...", i, aIds.Count));

                    // Offline there is no server data, so the AID also serves as the product name
                    // and every group counts as Activated. PKID, version and date stay unset.
                    var activation = new activationDetails()
                    {
                        AID = grp.Key,
                        productName = grp.Key,
                        state = SharedUtils.ActivationState.Activated,
                        licDetails = licDetails.Where(elem => elem.AID == grp.Key).ToList()
                    };
                    actDetails.Add(activation);
                    i++;
                }
            }
            workerGetActDetails.ReportProgress(100, "Done.");
            e.Result = actDetails;
        }

        /// <summary>
        /// BackgroundWorker raises ProgressChanged on the thread that started it, here the UI
        /// thread, so controls can be set directly. Every ReportProgress call in this class passes
        /// a string as UserState.
        /// </summary>
        void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            pbStatus.Value = e.ProgressPercentage;
            lblStatus.Content = e.UserState.ToString();
        }

        /// <summary>
        /// Shows the loaded rows through a filtered ListCollectionView. Next stays disabled until
        /// onGridProductsSelectionChanged sees a selection. On error the message goes to
        /// lblRevocationStatus, and the status panel stays visible because of the early return.
        /// </summary>
        void workerGetActDetails_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            btnNext.IsEnabled = false;
            if (e.Error != null)
            {
                lblRevocationStatus.Content = e.Error.Message;
                return;
            }
            else
            {
                if (e.Result != null)
                {
                    if (((List<activationDetails>)e.Result).Count > 0)
                    {
                        // Wrapping the same list lets workerRevoke_DoWork change a row's state and
                        // then lets Refresh() hide it, since the filter only passes Activated
                        // rows.
                        ListCollectionView collectionView = new ListCollectionView((List<activationDetails>)e.Result);
                        collectionView.Filter = new Predicate<object>(filterRevocatedActivations);
                        // This assignment replaces the filter set on the line above. A row shows
                        // only if it is Activated and one of its license strings contains the
                        // marker text.
                        collectionView.Filter = item => filterRevocatedActivations(item) && filterNonGSActivations(item);
                        this.gridProducts.ItemsSource = collectionView;
                        // Clears the selection so that Next and Copy act only on a row the user
                        // picks.
                        gridProducts.SelectedItem = null;
                        if (rbThisComputerConnected.IsChecked.GetValueOrDefault())
                        {
                            btnNext.Content = "Deactivate";
                            dpSaveData.Visibility = Visibility.Collapsed;
                            pbFeatureDetails.Visibility = Visibility.Visible;
                        }
                        if (rbThisComputerNotConnected.IsChecked.GetValueOrDefault())
                        {
                            // Offline rows only carry the AID, so the grid's third column is
                            // hidden and the user is offered Save or Copy of the activation id.
                            gridProducts.Columns[2].Visibility = Visibility.Hidden;
                            lblSaveInstruction.Content = "Save Activation ID:";
                            dpSaveData.Visibility = Visibility.Visible;
                            btnCopy.Visibility = Visibility.Visible;
                            btnNext.IsEnabled = false;
                        }
                    }
                }
            }

            spRevocationStatus.Visibility = Visibility.Collapsed;
            dpRevocationDetails.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Starts the same deactivation as Next at step 2, from the revoke button. Unlike Next, it
        /// leaves btnNext's state and _step unchanged.
        /// </summary>
        private void btnRevoke_Click(object sender, RoutedEventArgs e)
        {
            spRevoke.Visibility = Visibility.Visible;
            pbFeatureDetails.Visibility = Visibility.Hidden;
            var selectedClient = (activationDetails)gridProducts.SelectedItem;
            // RunWorkerAsync throws InvalidOperationException if workerRevoke is still busy.
            workerRevoke.RunWorkerAsync(selectedClient);
        }

        /// <summary>
        /// Keeps only rows in the Activated state. After a revoke sets a row to Revoke_Confirmed,
        /// Refresh() removes it from the grid.
        /// </summary>
        private bool filterRevocatedActivations(object filter)
        {
            var ad = filter as activationDetails;
            // The as-cast gives null for any item that is not activationDetails, and reading its
            // state would then throw.
            return ad.state == SharedUtils.ActivationState.Activated;
        }

        /// <summary>
        /// Returns true when at least one license string of the row contains the marker text. A row
        /// with no matching string, or a null item, is filtered out.
        /// </summary>
        private bool filterNonGSActivations(object filter)
        {
            bool isGSActivations = false;
            var ad = filter as activationDetails;
            if (ad != null)
            {
                foreach (var lic in ad.licDetails)
                {
                    if (lic.licString.Contains("DrameLia_LLC"))
                    {
                        isGSActivations = true;
                    }
                }
            }
            return isGSActivations;
        }

        /// <summary>
        /// Deactivates one activation online: check each feature for users, mark the AID for
        /// revocation on the activation server, then uninstall each license string from the local
        /// license service. The row's state moves from Activated to Revoke_Confirmation_Pending and
        /// then to Revoke_Confirmed. If a delete throws, the row stays at
        /// Revoke_Confirmation_Pending.
        /// </summary>
        private void workerRevoke_DoWork(object sender, DoWorkEventArgs e)
        {
            var activation = (activationDetails)e.Argument;
            ApplicationContext appContext = Utils.InitializeContactServer(Properties.Settings.Default.licenseServerAddress);

            try
            {
                foreach (var licInfo in activation.licDetails)
                {
                    // 1. Query sentinel license service (so we can check for in-use licenses)
                    string xmlRequest = "<sentinelScope><feature index=\"0\"><name>" + licInfo.featureName + "</name><version>" + licInfo.featureVersion + "</version></feature></sentinelScope>";
                    // Asks the license service for the latest information on this feature name and
                    // version, parsed into a licenseInformation that the in-use check below reads.
                    var feature = new licenseInformation(XElement.Parse(appContext.getInfo(xmlRequest, LicensingConstants.SNTL_QUERY_FEATURE_INFO_LATEST)));

                    Utils.LogMessage("Attempting to revoke " + feature.featureName + ", " + feature.featureVersion);

                    // 2. Warn of in-use licenses
                    if (!Utils.CheckForActiveClientsAndRestartService(feature, "Active users will not be able to acquire a license seat the next time they open the program unless you activate a replacement license."))
                    {
                        // The in-use check returned false, so no license is marked or deleted for
                        // this or any later feature.
                        throw new LicenseAdminException("Unable to deactivate license.");
                    }

                    // 3. Refresh so we get a "fresh" view of the licenses after removing the medium if necessary
                    appContext = Utils.InitializeContactServer(Properties.Settings.Default.licenseServerAddress);
                }

                // 4. Contact EMS and mark AID for revocation
                EMSsite emsSite = new EMSsite();
                // The PKID from the server lookup authenticates the request. Offline-built rows
                // have no PKID.
                emsSite.HttpPost(Utils.FormURI("ems/api/v5/activations/aId=" + activation.AID + "/markRevoke", ""), activation.PKID, "");
                activation.state = SharedUtils.ActivationState.Revoke_Confirmation_Pending;

                // 5. Remove License(s)
                foreach (var licInfo in activation.licDetails)
                {
                    // Runs only after the server accepted markRevoke. If that post throws, nothing
                    // is uninstalled locally.
                    DeleteLicenseHelper(licInfo);
                }
                activation.state = SharedUtils.ActivationState.Revoke_Confirmed;
            }
            catch (LicensingException ex)
            {
                // Licensing API errors are turned into a readable status text through
                // Utils.GetStatusMessage. The completion handler shows it in lblRevocationStatus.
                throw new LicenseAdminException("Unable to deactivate license due to error: " + Utils.GetStatusMessage(ex));
            }
            catch (Exception ex)
            {
                Utils.DisplayErrorMessage(ex.Message);
                throw ex;
            }
            finally
            {
                // Runs on success and on failure, after every use of the licensing API contexts
                // created in this method.
                LicensingAPI.cleanup();
            }
        }

        private void workerRevoke_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            pbRevoke.Value = e.ProgressPercentage;
            lblRevocationStatus.Content = e.UserState.ToString();
        }

        /// <summary>
        /// On error the message is shown and the revoke panel stays visible. On success the view is
        /// refreshed, which drops the now Revoke_Confirmed row, and the product list is shown
        /// again.
        /// </summary>
        private void workerRevoke_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                lblRevocationStatus.Content = e.Error.Message;
                return;
            }
            else
            {

                ((ListCollectionView)gridProducts.ItemsSource).Refresh();
                Utils.DisplayInfoMessage("The license was successfully deactivated");
            }

            spRevoke.Visibility = Visibility.Collapsed;
            pbFeatureDetails.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The argument is the activation id. The reply of the activation server is returned as
        /// the permission ticket through e.Result.
        /// </summary>
        private void workerGetPermissionTicket_DoWork(object sender, DoWorkEventArgs e)
        {
            // The activation id was checked by Utils.isValidGUID before this worker was started.
            string aid = (string)e.Argument;
            // DoWork runs on a worker thread, so the activation code box is read on the UI thread.
            // With an activation server user name the box is hidden and empty; EMSsite then sends
            // no auth header.
            string productKey = Dispatcher.Invoke(() => txtEID.Text);

            workerGetPermissionTicket.ReportProgress(20, "Requesting permission ticket...");
            // The response is parsed XML. Its full text, serialized by ToString, is the ticket
            // that is saved as a .pt file.
            var response = new EMSsite().HttpPost(Utils.FormURI("ems/api/v5/activations/aId=" + aid + "/generatePermissionTickets", ""), productKey, "");
            if (response == null)
            {
                throw new LicenseAdminException("No permission ticket was returned.");
            }
            workerGetPermissionTicket.ReportProgress(100, "Done.");
            e.Result = response.ToString();
        }

        /// <summary>
        /// On success, keeps the ticket for Save and shows the Save row. On error, only Back is
        /// enabled again, since Next was disabled when the worker started.
        /// </summary>
        private void workerGetPermissionTicket_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                lblStatus.Content = e.Error.Message;
                btnBack.IsEnabled = true;
                return;
            }
            _permTicketXML = (string)e.Result;
            showSaveRow("Save permission ticket:");
            lblStatus.Content = "Permission ticket received.";
        }

        /// <summary>
        /// The argument is the permission ticket XML. The license service uninstalls the licenses
        /// it names and returns the revocation ticket XML through e.Result.
        /// </summary>
        private void workerRevokeByPermissionTicket_DoWork(object sender, DoWorkEventArgs e)
        {
            workerRevokeByPermissionTicket.ReportProgress(20, "Revoking licenses...");
            try
            {
                // Creates a fresh context for the uninstall call. The finally below runs
                // LicensingAPI.cleanup after it, whether it succeeds or fails.
                ApplicationContext appContext = Utils.InitializeContactServer(Properties.Settings.Default.licenseServerAddress);
                e.Result = appContext.uninstall((string)e.Argument);
            }
            catch (LicensingException ex)
            {
                // Wraps the licensing error with its status text. Any other exception passes
                // through unchanged to e.Error.
                throw new LicenseAdminException("Unable to revoke licenses due to error: " + Utils.GetStatusMessage(ex));
            }
            finally
            {
                LicensingAPI.cleanup();
            }
            // Reached only when uninstall returned, so "Done." is never reported after a failure.
            workerRevokeByPermissionTicket.ReportProgress(100, "Done.");
        }

        private void workerRevokeByPermissionTicket_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                lblStatus.Content = e.Error.Message;
                btnBack.IsEnabled = true;
                return;
            }
            // Stores the returned revocation ticket. btnSave_Click writes it as a .rt file while
            // "revoke by permission ticket" is checked.
            _revTicketXML = (string)e.Result;
            showSaveRow("Save revocation ticket:");
        }

        /// <summary>
        /// Offers Save for a received ticket. Back collapses dpActivationDetails, so it is shown
        /// again with the Save row.
        /// </summary>
        private void showSaveRow(string instruction)
        {
            lblSaveInstruction.Content = instruction;
            dpActivationDetails.Visibility = Visibility.Visible;
            dpSaveData.Visibility = Visibility.Visible;
            // Copy is hidden because btnCopy_Click copies the selected row's AID, not a ticket.
            btnCopy.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The argument is the revocation receipt XML. It is escaped because it is placed as text
        /// inside the XML body sent to the activation server.
        /// </summary>
        private void workerUploadRevocationReceipt_DoWork(object sender, DoWorkEventArgs e)
        {
            workerUploadRevocationReceipt.ReportProgress(20, "Uploading revocation receipt...");
            // The escaped receipt is placed into the shared request format string. For example, a
            // "<" in the receipt is sent as "&lt;".
            string body = string.Format(SharedUtils.submitRevokeProofsXMLformatString, System.Security.SecurityElement.Escape((string)e.Argument));
            // Sends an empty string as the key argument, unlike the calls above that pass a PKID
            // or an activation code.
            new EMSsite().HttpPost(Utils.FormURI("ems/api/v5/revocations", ""), "", body);
            workerUploadRevocationReceipt.ReportProgress(100, "Done.");
        }

        /// <summary>
        /// On error, shows the message and enables Back so the user can pick another file. On
        /// success, it confirms in both the status label and a message box.
        /// </summary>
        private void workerUploadRevocationReceipt_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                lblStatus.Content = e.Error.Message;
                btnBack.IsEnabled = true;
                return;
            }
            lblStatus.Content = "Revocation receipt uploaded.";
            Utils.DisplayInfoMessage("The revocation receipt was uploaded.");
        }

        #endregion Background Workers

        #region Events

        /// <summary>
        /// Runs the action for the current _step and then always increments it. At step 1 the
        /// checked options choose the action. At step 2 the selected row is deactivated online.
        /// Step 3 has no action.
        /// </summary>
        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            switch (_step)
            {
                //After Step 1
                case 1:
                    spRevocationStatus.Visibility = Visibility.Visible;
                    dpRevocationDetails.Visibility = Visibility.Collapsed;

                    //1: This computer / This computer is connected
                    if (rbThisComputerConnected.IsChecked.GetValueOrDefault() && gridRevoke1.Visibility == Visibility.Visible)
                    {
                        gridRevoke1.Visibility = Visibility.Collapsed;
                        dpStatus.Visibility = Visibility.Visible;
                        dpActivationDetails.Visibility = Visibility.Visible;
                        lblTitle.Content = "Select a product to deactivate";
                        btnNext.IsEnabled = false;
                        // true selects the online path in workerGetActDetails_DoWork.
                        workerGetActDetails.RunWorkerAsync(true);
                        btnBack.IsEnabled = true;
                    }
                    //2: This computer / This computer is not connected / Select product
                    if (rbThisComputerNotConnected.IsChecked.GetValueOrDefault())
                    {
                        if (rbSelectProduct.IsChecked.GetValueOrDefault())
                        {
                            gridRevoke1.Visibility = Visibility.Collapsed;
                            dpStatus.Visibility = Visibility.Visible;
                            dpActivationDetails.Visibility = Visibility.Visible;
                            lblTitle.Content = "Select a product/activation and take note of the activation id";
                            // false skips the server and lists one row per activation id from the
                            // license file, so the id can be saved or copied.
                            workerGetActDetails.RunWorkerAsync(false);
                            btnBack.IsEnabled = true;
                        }
                        //3: Request Permission Ticket
                        if (rbRequestPermTicket.IsChecked.GetValueOrDefault())
                        {
                            Utils.LogMessage("Activation code: " + (txtEID.Text.Length > 0 ? "(entered)" : "(none)"));
                            Utils.LogMessage("Activation id: " + txtAID.Text);
                            // The activation code is required only when no activation server user
                            // name is set. With a user name, dpEID is hidden and the code is not
                            // checked.
                            if (!activationServerUserPassPresent() && !Utils.isValidGUID(txtEID.Text))
                            {
                                Utils.DisplayWarningMessage("Please enter a valid product activation code");
                                txtEID.Focus();
                                return;
                            }
                            if (!Utils.isValidGUID(txtAID.Text))
                            {
                                Utils.DisplayWarningMessage("Please enter a valid activation id");
                                txtAID.Focus();
                                return;
                            }

                            gridRevoke1.Visibility = Visibility.Collapsed;
                            dpStatus.Visibility = Visibility.Visible;
                            lblTitle.Content = "Requesting permission ticket";
                            workerGetPermissionTicket.RunWorkerAsync(txtAID.Text);
                            btnBack.IsEnabled = true;
                            btnNext.IsEnabled = false;
                        }
                        //4: Revoke Licenses by Permission Ticket
                        if (rbRevokeByPermTicket.IsChecked.GetValueOrDefault())
                        {
                            XmlDocument permTicket = new XmlDocument();
                            // With no resolver, Load does not fetch external DTDs or entities that
                            // the file names. Load still parses the file on the UI thread before
                            // any panel changes.
                            permTicket.XmlResolver = null;
                            permTicket.Load(txtPermissionTicketFile.Text);

                            gridRevoke1.Visibility = Visibility.Collapsed;
                            dpStatus.Visibility = Visibility.Visible;
                            lblTitle.Content = "Revoking licenses";
                            // The worker receives the parsed document written back out as a
                            // string, not the file path.
                            workerRevokeByPermissionTicket.RunWorkerAsync(permTicket.OuterXml);
                            btnBack.IsEnabled = true;
                            btnNext.IsEnabled = false;
                        }
                        //5: Upload Revocation Receipt
                        if (rbUploadRevocationReceipt.IsChecked.GetValueOrDefault())
                        {
                            XmlDocument revTicket = new XmlDocument();
                            revTicket.XmlResolver = null;
                            revTicket.Load(txtRevocationReceiptFile.Text);

                            gridRevoke1.Visibility = Visibility.Collapsed;
                            dpStatus.Visibility = Visibility.Visible;
                            lblTitle.Content = "Uploading revocation receipt";
                            workerUploadRevocationReceipt.RunWorkerAsync(revTicket.OuterXml);
                            btnBack.IsEnabled = true;
                            btnNext.IsEnabled = false;
                        }
                    }

                    break;
                //After Step 2
                case 2:
                    // Uses the row chosen in the online list. btnNext is enabled only while a row
                    // is selected, so the worker gets a non-null row.
                    spRevoke.Visibility = Visibility.Visible;
                    pbFeatureDetails.Visibility = Visibility.Hidden;
                    var selectedClient = (activationDetails)gridProducts.SelectedItem;
                    btnNext.IsEnabled = false;
                    workerRevoke.RunWorkerAsync(selectedClient);
                    break;
                //After Step 3
                case 3:
                    break;
            }
            _step++;
        }

        /// <summary>
        /// Undoes the panel changes of the step just run and then decrements _step. From 2 it
        /// returns to the option page. From 3 it hides the revoke panel and shows the product list
        /// again.
        /// </summary>
        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            btnNext.Content = "Next";
            //After Step 2
            if (_step == 2)
            {
                dpActivationDetails.Visibility = Visibility.Collapsed;
                dpStatus.Visibility = Visibility.Collapsed;
                dpSaveData.Visibility = Visibility.Collapsed;
                gridRevoke1.Visibility = Visibility.Visible;
                btnBack.IsEnabled = false;
                btnNext.IsEnabled = true;
            }
            //After Step 3
            if (_step == 3)
            {
                spRevoke.Visibility = Visibility.Collapsed;
                pbFeatureDetails.Visibility = Visibility.Visible;
                btnNext.IsEnabled = false;
                btnBack.IsEnabled = true;
            }
            _step--;
        }

        /// <summary>
        /// Online needs no further input, so Next is enabled at once and the offline options are
        /// hidden.
        /// </summary>
        private void rbThisComputerConnected_Checked(object sender, RoutedEventArgs e)
        {
            btnBack.IsEnabled = false;
            btnNext.IsEnabled = true;
            spDisconnectedOptions.Visibility = Visibility.Collapsed;
        }

        private void rbThisComputerNotConnected_Checked(object sender, RoutedEventArgs e)
        {
            btnBack.IsEnabled = false;
            spDisconnectedOptions.Visibility = Visibility.Visible;
            // Defaults the offline choice to listing products. Checking it also runs
            // rbSelectProduct_Checked, which hides the input panels and enables Next.
            rbSelectProduct.IsChecked = true;
            btnNext.IsEnabled = true;
        }

        private void btnSelectPermissionTicket_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog
            {
                CheckFileExists = true,
                CheckPathExists = true,
                DefaultExt = "",
                Multiselect = false,
                Title = "Please select a permission ticket",
                Filter = "Permission tickets (*.pt)|*.pt"
            };
            // ShowDialog returns a nullable bool, so a cancelled dialog (false or null) clears the
            // path. The TextChanged handler then disables Next.
            if (ofd.ShowDialog() == true)
            {
                txtPermissionTicketFile.Text = ofd.FileName;
            }
            else
            {
                txtPermissionTicketFile.Text = "";
            }
        }

        private void btnSelectRevocationReceipt_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog
            {
                CheckFileExists = true,
                CheckPathExists = true,
                DefaultExt = "",
                Multiselect = false,
                Title = "Please select a revocation receipt",
                Filter = "Revocation tickets (*.rt)|*.rt"
            };
            // As with the permission ticket, cancelling clears the path, so Next can't start an
            // upload without a chosen file.
            if (ofd.ShowDialog() == true)
            {
                txtRevocationReceiptFile.Text = ofd.FileName;
            }
            else
            {
                txtRevocationReceiptFile.Text = "";
            }
        }

        /// <summary>
        /// Next is enabled only while a permission ticket path is filled in. The file itself is
        /// read when Next is clicked.
        /// </summary>
        private void txtPermissionTicketFile_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tb = (TextBox)sender;
            if (tb.Text.Length > 0)
            {
                btnNext.IsEnabled = true;
            }
            else
            {
                btnNext.IsEnabled = false;
            }
        }

        private void txtRevocationReceiptFile_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tb = (TextBox)sender;
            if (tb.Text.Length > 0)
            {
                btnNext.IsEnabled = true;
            }
            else
            {
                btnNext.IsEnabled = false;
            }
        }

        /// <summary>
        /// Needs both the activation code and the activation id. When an activation server user
        /// name is set, txtAID_TextChanged enables Next from the id alone.
        /// </summary>
        private void txtEID_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txtEID.Text.Length > 0 && txtAID.Text.Length > 0)
            {
                btnNext.IsEnabled = true;
            }
            else
            {
                btnNext.IsEnabled = false;
            }
        }

        private void txtAID_TextChanged(object sender, TextChangedEventArgs e)
        {
            // When a user name is configured the code box is hidden, so a non-empty id is enough.
            // Otherwise both boxes must be non-empty.
            if ((txtAID.Text.Length > 0 && activationServerUserPassPresent()) || (txtAID.Text.Length > 0 && txtEID.Text.Length > 0))
            {
                btnNext.IsEnabled = true;
            }
            else
            {
                btnNext.IsEnabled = false;
            }
        }

        private void btnPasteEID_Click(object sender, RoutedEventArgs e)
        {
            // Setting Text raises txtEID_TextChanged, which updates btnNext.
            txtEID.Text = Clipboard.GetText();

        }

        private void btnPasteAID_Click(object sender, RoutedEventArgs e)
        {
            txtAID.Text = Clipboard.GetText();
        }

        /// <summary>
        /// Listing products needs no typed input, so all input panels are hidden and Next is
        /// enabled.
        /// </summary>
        private void rbSelectProduct_Checked(object sender, RoutedEventArgs e)
        {
            dpRevokeLicensesByPermTicket.Visibility = Visibility.Collapsed;
            dpAID.Visibility = Visibility.Collapsed;
            dpEID.Visibility = Visibility.Collapsed;
            dpRevocationReceipt.Visibility = Visibility.Collapsed;
            btnNext.IsEnabled = true;
        }

        private void rbRevokeByPermTicket_Checked(object sender, RoutedEventArgs e)
        {
            dpRevokeLicensesByPermTicket.Visibility = Visibility.Visible;
            dpAID.Visibility = Visibility.Collapsed;
            dpEID.Visibility = Visibility.Collapsed;
            dpRevocationReceipt.Visibility = Visibility.Collapsed;
            btnNext.IsEnabled = false;
            // Clearing the path raises TextChanged, which keeps Next disabled until a file is
            // chosen.
            txtPermissionTicketFile.Text = "";
        }

        private void rbRequestPermTicket_Checked(object sender, RoutedEventArgs e)
        {
            dpRevokeLicensesByPermTicket.Visibility = Visibility.Collapsed;
            dpAID.Visibility = Visibility.Visible;
            // With an activation server user name set, the activation code box is not shown and
            // not required.
            if (activationServerUserPassPresent())
            {
              dpEID.Visibility = Visibility.Collapsed;
            }
            else
            {
              dpEID.Visibility = Visibility.Visible;
            }

            dpRevocationReceipt.Visibility = Visibility.Collapsed;
            btnNext.IsEnabled = false;
            // Both boxes start empty for each new request, so Next stays disabled until the
            // required fields are filled.
            txtAID.Text = "";
            txtEID.Text = "";
        }

        private void rbUploadRevocationReceipt_Checked(object sender, RoutedEventArgs e)
        {
            dpRevokeLicensesByPermTicket.Visibility = Visibility.Collapsed;
            dpAID.Visibility = Visibility.Collapsed;
            dpEID.Visibility = Visibility.Collapsed;
            dpRevocationReceipt.Visibility = Visibility.Visible;
            btnNext.IsEnabled = false;
            txtRevocationReceiptFile.Text = "";
        }

        /// <summary>
        /// true when Properties.Settings has a non-empty actServerUserName. This decides whether
        /// the activation code box is shown and validated.
        /// </summary>
        private bool activationServerUserPassPresent()
        {
            return !string.IsNullOrEmpty(Properties.Settings.Default.actServerUserName);
        }

        /// <summary>
        /// Writes the data that belongs to the checked offline option to a file the user picks. The
        /// default name is the date in yyyyMMdd, the machine name and a suffix. Options are checked
        /// in order, so a later checked option overrides an earlier one, and empty data opens no
        /// dialog.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            string data = "";
            string fileName = "";
            string fileFilter = "";

            //Request Activation ID
            if (rbSelectProduct.IsChecked.GetValueOrDefault())
            {
                // With no row selected there is nothing to save.
                data = (gridProducts.SelectedItem as activationDetails)?.AID ?? "";
                fileName = string.Format("{0}_{1}_ActivationID.txt", DateTime.Now.ToString("yyyyMMdd"), Environment.MachineName);
                fileFilter = "Text files|*.txt";
            }

            //Request Permission Ticket
            if (rbRequestPermTicket.IsChecked.GetValueOrDefault())
            {
                data = _permTicketXML;
                fileName = string.Format("{0}_{1}_PermissionTicket.pt", DateTime.Now.ToString("yyyyMMdd"), Environment.MachineName);
                fileFilter = "Permission tickets (*.pt)|*.pt";
            }

            //Revoke Licenses by Permission Ticket
            if (rbRevokeByPermTicket.IsChecked.GetValueOrDefault())
            {
                data = _revTicketXML;
                fileName = string.Format("{0}_{1}_RevocationTicket.rt", DateTime.Now.ToString("yyyyMMdd"), Environment.MachineName);
                fileFilter = "Revocation tickets (*.rt)|*.rt";
            }

            if (data.Length > 0)
            {
                var saveFileDialog = new SaveFileDialog
                {
                    FileName = fileName,
                    Filter = fileFilter
                };
                if (saveFileDialog.ShowDialog() == true)
                {
                    // Overwrites the chosen file with the text as it is, whether that is an AID or
                    // a ticket's XML.
                    System.IO.File.WriteAllText(saveFileDialog.FileName, data);
                }
            }
        }

        private void btnCopy_Click(object sender, RoutedEventArgs e)
        {
            // The pattern match skips a null selection, so Copy does nothing when no row is
            // selected.
            if (gridProducts.SelectedItem is activationDetails selected)
                Clipboard.SetText(selected.AID);
        }

        private void onGridProductsSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Next is enabled only while a row is selected, which lets step 2 cast SelectedItem
            // without a null check.
            btnNext.IsEnabled = gridProducts.SelectedItem != null;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            lblTitle.Content = "Select a product to deactivate";
            btnNext.IsEnabled = false;
            btnBack.IsEnabled = false;
            // Loads the online list at once, to match the initial _step of 2, so the first screen
            // is product selection for this computer.
            workerGetActDetails.RunWorkerAsync(true);
        }
        #endregion Events

        /// <summary>
        /// Uninstalls one license string from the license service, using a new context for each
        /// call. Exceptions from connecting or uninstalling are not caught here; they pass to
        /// workerRevoke_DoWork's handlers.
        /// </summary>
        private void DeleteLicenseHelper(licStringInformation licStringInfo)
        {
            /*
             * This block of code contacts the license service and tells it to
             * remove the license.
             */
            Utils.LogMessage("Attempting to delete license: " + licStringInfo.featureName + ", " + licStringInfo.featureVersion);

            ApplicationContext appContext = Utils.InitializeContactServer(Properties.Settings.Default.licenseServerAddress);
            // The license string is inserted as it is into the uninstallData request, the form
            // that appContext.uninstall accepts here.
            var xmlRequest = "<uninstallData><license>" + licStringInfo.licString + "</license></uninstallData>";
            appContext.uninstall(xmlRequest);

            Utils.LogMessage("License deleted successfully.");
        }
    }
}
