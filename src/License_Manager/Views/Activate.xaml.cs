/*
 * Runs a three-step wizard that activates a product key against an activation server, then
 * installs or exports the license it gets back. Next and Activate move between three grids by
 * checking which one is visible: choose the target computer, enter and check the key, then show
 * progress and results. A BackgroundWorker does the network work. It fetches the key's details,
 * checks license type, remaining quantity, expiry and existing licenses, posts a bulk activation
 * and stores licenseString, while its progress and completion handlers update the UI. Utils'
 * locking code is switched for the activation and set back in DoWork's finally block, and a
 * separate offline path writes a request file without contacting the server.
 */
using LicensingShared;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Xml.Linq;
using Xceed.Wpf.Toolkit;

namespace License_Manager.Views
{
    /// <summary>
    /// Interaction logic for Activate.xaml
    /// </summary>
    public partial class Activate : UserControl
    {
        /// <summary>
        /// Lets a host preset the product key; when it is non-empty at load time,
        /// UserControl_Loaded skips the computer choice and opens the key step with the key filled
        /// in.
        /// </summary>
        public static DependencyProperty activationCodeProperty = DependencyProperty.Register("activationCode", typeof(string), typeof(Activate));
        /// <summary>
        /// Set only by worker_DoWork from the activation reply; read by installLicense and by the
        /// save, email and copy buttons.
        /// </summary>
        public string licenseString { get; private set; }
        /// <summary>
        /// Copied from the main window at construction and sent when the target is this computer,
        /// though the worker then replaces it with a code recomputed for the server's selector.
        /// </summary>
        public string localLockCode { get; set; }
        /// <summary>
        /// Passed to the worker, which overwrites it with the selector the server returns before
        /// activating.
        /// </summary>
        public Utils.lockSelectors localLockSelector { get; set; }
        public string activationCode
        {
            get { return (string)GetValue(activationCodeProperty); }
            set { SetValue(activationCodeProperty, value); }
        }
        private BackgroundWorker workerActivate = new BackgroundWorker();
        /// <summary>
        /// Line items from the last successful activation, shown in the results grid grouped by
        /// product name.
        /// </summary>
        public List<lineItemDetails> activationDetails = new List<lineItemDetails>();

        public Activate()
        {
            Utils.LogMessage("Screen: Activate");
            InitializeComponent();
            // The cast needs the application's main window to be a MainWindow; the code and
            // selector are read once here, so later changes on the main window are not seen by
            // this control.
            localLockCode = ((MainWindow)System.Windows.Application.Current.MainWindow).lockCode;
            localLockSelector = ((MainWindow)System.Windows.Application.Current.MainWindow).validLockSelector;

            // Bindings in the view resolve against this control's own properties.
            this.DataContext = this;
            // The wizard starts on the connected-computer option.
            rbThisComputerConnected.IsChecked = true;

            // Required for the ReportProgress calls in worker_DoWork, which throw
            // InvalidOperationException without it.
            workerActivate.WorkerReportsProgress = true;
            workerActivate.DoWork += worker_DoWork;
            workerActivate.RunWorkerCompleted += worker_RunWorkerCompleted;
            workerActivate.ProgressChanged += work_ProgressChanged;
        }

        private void rbThisComputerConnected_Checked(object sender, RoutedEventArgs e)
        {
            btnBack.IsEnabled = false;
            btnNext.IsEnabled = true;
            dpNotConnectedInfo.Visibility = Visibility.Collapsed;
            dpLockCode.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// With this choice Next is disabled, so the online activation cannot start, and the
        /// not-connected info panel is shown instead.
        /// </summary>
        private void rbThisComputerNotConnected_Checked(object sender, RoutedEventArgs e)
        {
            btnBack.IsEnabled = false;
            btnNext.IsEnabled = false;
            dpNotConnectedInfo.Visibility = Visibility.Visible;
            dpLockCode.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Shows and focuses the locking-code box; its length is checked when Next is pressed.
        /// </summary>
        private void rbAnotherComputer_Checked(object sender, RoutedEventArgs e)
        {
            btnBack.IsEnabled = false;
            btnNext.IsEnabled = true;
            dpNotConnectedInfo.Visibility = Visibility.Collapsed;
            dpLockCode.Visibility = Visibility.Visible;
            txtLockingCode.Focus();
        }

        private void btnPaste_Click(object sender, RoutedEventArgs e)
        {
            // Replaces whatever is in the locking-code box with the clipboard text.
            txtLockingCode.Text = Clipboard.GetText();
        }

        private void btnActivate_Click(object sender, RoutedEventArgs e)
        {
            // Runs the same step logic as Next, so it acts on whichever grid is visible.
            btnNext_Click(sender, e);
        }

        /// <summary>
        /// Each click advances one step, chosen by which of the three grids is visible; the checks
        /// run in order, so only the first visible grid decides.
        /// </summary>
        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            //stage 1 - choose computer
            if (gridActivate1.Visibility == Visibility.Visible)
            {
                // Only a code typed for another computer is checked; this computer's code comes
                // from the main window.
                if (rbAnotherComputer.IsChecked == true && !checkLockingCode())
                {
                    return;
                }
                gridActivate1.Visibility = Visibility.Collapsed;
                gridActivate2.Visibility = Visibility.Visible;
                // Relabelled because the next click starts the activation.
                btnNext.Content = "Activate";
                gridActivate3.Visibility = Visibility.Collapsed;
                btnBack.IsEnabled = true;
                txtActivationCode.Focus();
            }
            //stage 2 - activate
            else if (gridActivate2.Visibility == Visibility.Visible)
            {
                // Only a masked form of the key is written to the log.
                Utils.LogMessage("Activation code (product key): " + maskProductKey(txtActivationCode.Text.Trim()));
                // The key must pass a GUID check before any server call; on failure the user stays
                // on this step with the key box focused.
                if (!Utils.isValidGUID(txtActivationCode.Text.Trim()))
                {
                    Utils.DisplayWarningMessage("The product key you provided is not valid.  Please confirm you have the correct product key, and try again. " + Environment.NewLine + Environment.NewLine + 
                        "For assistance, visit our online support center and refer to Error Code 4001");
                    txtActivationCode.Focus();
                    return;
                }
                gridActivate1.Visibility = Visibility.Collapsed;
                gridActivate2.Visibility = Visibility.Collapsed;
                btnNext.Content = "Next";
                gridActivate3.Visibility = Visibility.Visible;
                btnBack.IsEnabled = false;
                btnNext.IsEnabled = true;
                // The label ends as Done, so the following click lands in the third branch and
                // returns to the status view.
                btnNext.Content = "Done";
                // Starts the background activation; its outcome arrives later in
                // worker_RunWorkerCompleted.
                activateProduct();
            }
            else if (gridActivate3.Visibility == Visibility.Visible)
            {
                ((MainWindow)System.Windows.Application.Current.MainWindow).setCurrentView(eViews.status);
            }
        }

        /// <summary>
        /// Steps one grid backward; from the first grid nothing happens.
        /// </summary>
        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            if (gridActivate2.Visibility == Visibility.Visible)
            {
                gridActivate3.Visibility = Visibility.Collapsed;
                gridActivate2.Visibility = Visibility.Collapsed;
                gridActivate1.Visibility = Visibility.Visible;
                btnBack.IsEnabled = false;
                btnNext.Content = "Next";
                btnNext.IsEnabled = true;
            }
            else if (gridActivate3.Visibility == Visibility.Visible)
            {
                // Returning from the results grid relabels the button Activate, so the key can be
                // sent again.
                gridActivate3.Visibility = Visibility.Collapsed;
                gridActivate2.Visibility = Visibility.Visible;
                gridActivate1.Visibility = Visibility.Collapsed;
                btnBack.IsEnabled = true;
                btnNext.Content = "Activate";
                btnNext.IsEnabled = true;
            }
        }

        //returns true if the locking code is 19 characters; false otherwise
        private bool checkLockingCode()
        {
            // Length is measured after trimming, so surrounding spaces don't count; an empty box
            // or a 20-character entry fails.
            if (txtLockingCode.Text.Trim().Length != 19)
            {
                Utils.DisplayWarningMessage("Please enter a valid locking code");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Keeps the first eight characters for logs, e.g. "abcdef12-3456-7890-abcd-ef1234567890"
        /// becomes "abcdef12..."; null, empty and keys of eight characters or fewer come back
        /// unchanged.
        /// </summary>
        private static string maskProductKey(string productKey)
        {
            if (string.IsNullOrEmpty(productKey) || productKey.Length <= 8)
            {
                return productKey;
            }
            return productKey.Substring(0, 8) + "...";
        }

        private void activateProduct()
        {
            // Clears any message left by an earlier offline request.
            lblOfflineActivateStatus.Text = "";

            // The typed code is taken untrimmed for another computer; for this computer the stored
            // code is only a starting value that the worker recomputes.
            string activationLockingCode = rbAnotherComputer.IsChecked == true ? txtLockingCode.Text : localLockCode;
            var activationLockSelector = localLockSelector;

            // Control values are captured here and handed to the worker as its argument; the last
            // flag tells DoWork whether the target is this computer.
            var parameters = new activationParameters(activationLockSelector, activationLockingCode, txtActivationCode.Text, !(bool)rbAnotherComputer.IsChecked);
            workerActivate.RunWorkerAsync(parameters);
        }

        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            activationParameters param = (activationParameters)e.Argument;

            // The values 10, 20, 50, 70 and 100 drive pbActivation through work_ProgressChanged.
            workerActivate.ReportProgress(10, "Connecting with activation server...");
            try
            {
                // The trimmed product key is used for login, the product key lookup and the
                // activation request.
                string productKey = param.activationCode.Trim();
                // Login returns a success flag and a message; a failure becomes an exception and
                // ends the activation through the catch below.
                var logInRes = Utils.LoginByPkId(productKey);
                if (!logInRes.Item1) throw new LicenseAdminException(logInRes.Item2);
                var emsSite = new EMSsite();

                //get total license count and info for validating locking code
                workerActivate.ReportProgress(20, "Getting product details...");
                // Fetches the product key's record as XML; a null reply counts as failure.
                var uri = Utils.FormURI(string.Format("ems/api/v5/productKeys/{0}", productKey), "");
                var pkRes = emsSite.HttpGet(uri, productKey);
                if (pkRes == null)
                {
                    throw new LicenseAdminException("Failed to retrieve product from activation server");
                }
                // Every LICENSE_TYPE attribute anywhere in the reply must hold "0"; a missing
                // value element also differs from "0" and aborts the activation.
                var liTypes = from a in pkRes.Descendants("attribute") where (string)a.Element("name") == "LICENSE_TYPE" select a;
                foreach (XElement type in liTypes)
                {
                    //license type = 0 indicates concurrent use license.  1 indicates single user license
                    if (type.Element("value")?.Value != "0")
                    {
                        throw new LicenseAdminException("The product key you entered is for a single-user license. To continue using the License Administrator, please enter a product key for a concurrent use license. " 
                            + Environment.NewLine + Environment.NewLine + "For assistance, please visit our online support center and refer to Error Code 7001");
                    }
                }
                // Only the first availableQuantity element is read; e.g. "0" or a blank value
                // aborts while "3" passes, and non-numeric text makes int.Parse throw into the
                // outer catch.
                var avList = pkRes.Descendants("availableQuantity");
                var availableCount = avList?.FirstOrDefault()?.Value;
                if (string.IsNullOrWhiteSpace(availableCount) || int.Parse(availableCount) < 1)
                {
                    throw new LicenseAdminException("This product key has already been activated the maximum number of times allowed. " 
                        + Environment.NewLine + Environment.NewLine + "If you have previously deactivated this product key, and believe you should not have received this message, please visit our online " +
                        "support center and refer to Error Code 4005.");
                }
                // The locking criteria arrive as hex text, e.g. "1A" becomes selector value 26.
                string hexStr = SharedXmlHelpers.GetLockingCriteria(pkRes);
                if (string.IsNullOrWhiteSpace(hexStr))
                {
                    throw new LicenseAdminException("Unable to get locking criteria from activation server.");
                }
                Utils.lockSelectors selector = (Utils.lockSelectors)Convert.ToUInt32(hexStr, 16);
                Utils.LogLockingCodes((uint)selector, "Logging license locking codes before activation..");
                // Switches Utils' locking code to this selector; the finally block sets it back
                // from settings even after an error or a cancel.
                Utils.setLockingCode(selector, true);
                // The code for this computer is recomputed for this selector; a code typed for
                // another computer is kept.
                if (param.thisComputer)
                    param.lockingCode = Utils.getSpacedOutLockingCode(selector);
                // The activation is sent with the server's selector, not the main window's.
                param.lockSelector = selector;

                //Check to see if license already exists
                var productNameXList = pkRes.Descendants("product");
                // Name and version come from the first product element and label every line item
                // collected below.
                var productName = productNameXList?.FirstOrDefault()?.Descendants("name")?.FirstOrDefault()?.Value;
                var productVersionXList = pkRes.Descendants("product");
                var productVersion = productVersionXList?.FirstOrDefault()?.Descendants("version")?.FirstOrDefault()?.Value;
                var lineItems = pkRes.Descendants("itemProductFeature");
                // Ends holding the name and version of the last dated feature without a dash, e.g.
                // name Suite and version 5 give "Suite 5"; it is passed with the license keys to
                // GetLicenseKeyFeatureFirst.
                string addDiffFeatureStr = "";

                List<lineItemDetails> activationDet = new List<lineItemDetails>();

                // Items lacking a name or END_DATE are skipped. An expired item with a dash only
                // warns and is left out, an expired one without a dash aborts, and unexpired items
                // of either kind are kept for display.
                foreach (var lineItem in lineItems)
                {
                    var name = lineItem.Descendants("name")?.FirstOrDefault()?.Value;
                    var version = lineItem.Descendants("version")?.FirstOrDefault()?.Value;
                    var endDate = lineItem.Descendants("attribute")?.Where(a => (string)a.Element("name") == "END_DATE")?.FirstOrDefault()?.Element("value")?.Value;
                
                    if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(endDate))
                    {
                        if(!name.Contains("-"))
                        {
                            addDiffFeatureStr = name + " " + version;
                        }

                        // Convert.ToDateTime parses with the current culture, and text it cannot
                        // parse throws into the outer catch; an end date equal to today still
                        // counts as valid.
                        DateTime expirationDate = Convert.ToDateTime(endDate);
                        if(expirationDate < DateTime.Today)
                        {
                            if (name.Contains("-"))
                            {
                                Utils.DisplayWarningMessage("The maintenance for this license will not be added because it expired on " + Utils.ConvertFromDateTimeToFormattedString(expirationDate)
                                    + ". You can continue using the license without maintenance, however upgrades and priority support will not be available. " + Environment.NewLine + Environment.NewLine +
                                    "For more information, please visit our online support center and refer to Status Code 2008.");
                            }else
                            {
                                throw new LicenseAdminException("This license has expired on " + Utils.ConvertFromDateTimeToFormattedString(expirationDate) + ".  Please renew your license or purchase a new one. "
                                    + Environment.NewLine + Environment.NewLine + "For more information, visit our online support center and refer to Error Code 2004.");
                            }
                        }
                        else
                        {
                            //Need to store productName, productVersion, featureName, featureVersion in license management DGV for display
                            activationDet.Add(new lineItemDetails(productName, productVersion, name, version));
                        }
                    }
                }

                // Both lists stay null if reading the local license file throws, because the
                // exception is swallowed; the replacement check below is then skipped.
                List<IGrouping<string, licStringInformation>> activationNumberList = null;
                List<licStringInformation> installedActivationList = null;
                try
                {
                    Utils.getAIDListFromLicenseFile(ref activationNumberList, ref installedActivationList);
                }catch
                {

                }
                if(installedActivationList != null)
                {
                    // Only kept features without a dash are compared by name with the installed
                    // ones; each match asks the user, and a No ends the whole activation.
                    foreach (var newFeature in activationDet)
                    {
                        if (!newFeature.featureName.Contains("-"))
                        {
                            if (installedActivationList.Exists(existingFeature => existingFeature.featureName == newFeature.featureName))
                            {
                                string message = "An activated " + newFeature.featureName + " license is already present on this server.  This activation will not add seats to the existing license, it will replace the current license.  " +
                                    "If you are intending to add license seats, contact Fabrikam Tools at support@fabrikam.example." + Environment.NewLine + Environment.NewLine + "Are you sure you want to replace the current license with a new license?";

                                Utils.LogMessage(message);

                                // Yes moves on to the next feature, and the new license will
                                // replace the existing one.
                                var dialogResult = System.Windows.Forms.MessageBox.Show(message, License_Manager.Properties.Resources.messageBoxCaption, System.Windows.Forms.MessageBoxButtons.YesNo);
                                if (dialogResult == System.Windows.Forms.DialogResult.No)
                                {
                                    Utils.LogMessage("User cancelled activating " + newFeature.featureName);
                                    workerActivate.ReportProgress(100, "Activation cancelled.");
                                    // Returning here leaves e.Result null, so the completion
                                    // handler lists no line items; the finally block still
                                    // restores the locking code.
                                    return;
                                }
                            }
                        }
                    }
                }
                
                //do activation
                workerActivate.ReportProgress(50, "Starting activation...");
                // The request XML gets the key, the selector in uppercase hex (26 gives "1A"), the
                // locking code and this machine's host name, which is used even when the code came
                // from another computer.
                string bulkActXML = string.Format(SharedUtils.activationXMLformatString, productKey, ((uint)param.lockSelector).ToString("X"), param.lockingCode,
                    System.Net.Dns.GetHostName());
                uri = Utils.FormURI("ems/api/v5/activations/bulkActivate", "");
                // A null reply means the activation failed.
                var bulkActRes = emsSite.HttpPost(uri, productKey, bulkActXML);
                if (bulkActRes == null)
                {
                    throw new LicenseAdminException("Activation failed.");
                }

                //retrieve activation
                workerActivate.ReportProgress(70, "Adding license...");
                // Collects the license keys in the reply for this product key, then passes them
                // with addDiffFeatureStr to GetLicenseKeyFeatureFirst; a blank result is treated
                // as an error.
                licenseString = SharedXmlHelpers.GetAllLicenseKeys(bulkActRes, productKey);
                licenseString = SharedUtils.GetLicenseKeyFeatureFirst(licenseString, addDiffFeatureStr);
                if (string.IsNullOrWhiteSpace(licenseString))
                {
                    throw new LicenseAdminException("Unable to get license string from activation.");
                }

                workerActivate.ReportProgress(100, "Activation is complete.");
                // The kept line items go to the completion handler as the result.
                e.Result = activationDet;
            }
            catch (Exception exception)
            {
                // Shows the reason, then rethrows so the worker completes with e.Error and the
                // status label shows the same message.
                Utils.DisplayWarningMessage("Activation cannot be completed.  " + exception.Message);
                throw;
            }
            finally
            {
                //reset since we changed locking code to get a new license...
                Utils.setLockingCode((Utils.lockSelectors)Properties.Settings.Default.lockSelector2,true);
            }
        }

        /// <summary>
        /// Runs on the UI thread; every ReportProgress call in DoWork passes a message string as
        /// UserState.
        /// </summary>
        private void work_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            pbActivation.Value = e.ProgressPercentage;
            lblActivationStatus.Text = e.UserState.ToString();
        }

        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // On error only the message is shown. On success the license is installed for the
            // connected-computer option, and the line items are then listed; Back is enabled
            // either way.
            if (e.Error != null)
            {
                lblActivationStatus.Text = e.Error.Message;
            }else
            {
                try
                {
                    //only install if we are activating locally
                    if (rbThisComputerConnected.IsChecked == true)
                    {
                        // For another computer the license is only kept in licenseString, for
                        // saving, emailing or copying.
                        installLicense();
                    }
                }catch (com.sntl.licensing.LicensingException licExp)
                {
                    // Licensing errors are sorted by status code: one shows gridStandAlone, one is
                    // only logged, and the rest are shown to the user.
                    if(licExp.getStatusCode() == 210102)
                    {
                        gridStandAlone.Visibility = Visibility.Visible;
                    }
                    else if(licExp.getStatusCode() == 214109)
                    {
                        Utils.LogMessage("Unable to install license due to error: " + Utils.GetStatusMessage(licExp));
                    }
                    else
                    {
                        Utils.DisplayErrorMessage(Utils.GetStatusMessage(licExp));
                    }
                }
                catch(Exception installExp)
                {
                    Utils.DisplayErrorMessage("Unable to install license due to error: " + installExp.Message);
                }
                // Runs even after an install failure, so the activated items still appear; the
                // result is null after a cancel.
                activationDetails = (List<lineItemDetails>)e.Result;
                if (activationDetails != null)
                {
                    CollectionView itemsView = new ListCollectionView(activationDetails);
                    // Groups the rows by each item's productName.
                    itemsView.GroupDescriptions.Add(new PropertyGroupDescription("productName"));
                    gridActivatedLicense.ItemsSource = itemsView;
                    gridActivatedLicense.UnselectAll();

                    activatedLicenses.Visibility = Visibility.Visible;
                }
            }
            btnBack.IsEnabled = true;
        }

        private void btnSaveLicenseFile_Click(object sender, RoutedEventArgs e)
        {
            // Writes the license text to a file the user picks, with the default name taken from
            // settings.
            if (licenseString.Length > 0)
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog() { FileName = Properties.Settings.Default.licenseFileName };
                if (saveFileDialog.ShowDialog() == true)
                {
                    System.IO.File.WriteAllText(saveFileDialog.FileName, licenseString);
                }
            }
        }

        private void btnEmailLicenseFile_Click(object sender, RoutedEventArgs e)
        {
            // Opens the default mail handler with no recipient and the escaped license text as the
            // body.
            Process.Start("mailto: ?subject=License string&body=" + Uri.EscapeDataString(licenseString));
        }

        private void btnCopyLicenseFile_Click(object sender, RoutedEventArgs e)
        {
            // Copies the license text to the clipboard.
            Clipboard.SetText(licenseString);
        }

        /// <summary>
        /// Installs each license line through a contact server on localhost; an install error stops
        /// the remaining lines and is handled by the catches in worker_RunWorkerCompleted.
        /// </summary>
        private void installLicense()
        {
            if(licenseString == null)
            {
                return;
            }
            //split licenseString since we can have multiple licenses
            if (licenseString.Length > 0)
            {
                var contactServer = Utils.InitializeContactServer("localhost");
                // Licenses are separated by newlines and empty entries dropped, e.g. "A", a blank
                // line and "B" give two installs.
                string[] licenseStringArr = licenseString.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                foreach(var license in licenseStringArr)
                {
                    if (!String.IsNullOrEmpty(license))
                    {
                        Utils.LogMessage("Activate license: " + license);
                        contactServer.install(license);
                    }
                }
            }else
            {
                Utils.DisplayErrorMessage("License string is not available");
            }
        }

        /// <summary>
        /// A preset activationCode sends the wizard straight to the key step with Back enabled.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (!String.IsNullOrEmpty(activationCode))
            {
                gridActivate1.Visibility = Visibility.Collapsed;
                gridActivate2.Visibility = Visibility.Visible;
                gridActivate3.Visibility = Visibility.Collapsed;
                btnNext.Content = "Next";
                btnBack.IsEnabled = true;
                txtActivationCode.Text = activationCode;
                txtActivationCode.Focus();
            }
        }

        /// <summary>
        /// Offline path: checks the key like the second step, then writes a request file to a
        /// folder the user picks, without any activation.
        /// </summary>
        private void btnOfflineActivate_Click(object sender, RoutedEventArgs e)
        {
            lblOfflineActivateStatus.Text = "";
            btnNext.IsEnabled = true;
            Utils.LogMessage("Offline activation code (product key): " + maskProductKey(txtActivationCode.Text.Trim()));
            if (!Utils.isValidGUID(txtActivationCode.Text.Trim()))
            {
                Utils.DisplayWarningMessage("The product key you provided is not valid.  Please confirm you have the correct product key, and try again. " + Environment.NewLine + Environment.NewLine +
                    "For assistance, visit our online support center and refer to Error Code 4001.");
                txtActivationCode.Focus();
                return;
            }

            //save activation request to a txt file
            var folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            folderBrowserDialog.Description = "Choose a location to save the activation request file to";
            // Cancelling the folder choice leaves the screen as it is, except that Next was
            // re-enabled above.
            if (folderBrowserDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            // The file is named from the message box caption plus " Offline Activation
            // Request.txt" inside the chosen folder; WriteAllText overwrites an existing file.
            string newFileLocation = System.IO.Path.Combine(folderBrowserDialog.SelectedPath,License_Manager.Properties.Resources.messageBoxCaption + " Offline Activation Request.txt");
            if (String.IsNullOrEmpty(newFileLocation))
            {
                return;
            }
            // The request holds the key's first eight characters, which the GUID check guarantees
            // exist, the machine name, five locking-code lines for different criteria, an internet
            // check result and the assembly version.
            System.IO.File.WriteAllText(newFileLocation, "This is an offline activation request file for the " + License_Manager.Properties.Resources.messageBoxCaption + "." + Environment.NewLine
                                            + "Please email this file or the information below to support@fabrikam.example." + Environment.NewLine
                                            + "Our support team will then email you a license file that you will use to complete the offline activation of your software." + Environment.NewLine
                                            + Environment.NewLine
                                            + "Product key: " + txtActivationCode.Text.Trim().Substring(0, 8) + " " + Environment.NewLine
                                            + "PC hostname: " + System.Environment.MachineName + Environment.NewLine
                                            + "Client 1 Info (Locking Codes):" + Environment.NewLine
                                            + SharedUtils.GetFormattedLockingCode(15775u, 12304, "MAC Address + CPU Info String + UUID") + Environment.NewLine
                                            + SharedUtils.GetFormattedLockingCode(15775u, 12288, "CPU Info String + UUID") + Environment.NewLine
                                            + SharedUtils.GetFormattedLockingCode(15775u, 8208, "MAC Address + UUID") + Environment.NewLine
                                            + SharedUtils.GetFormattedLockingCode(15775u, 4112, "MAC Address + CPU Info String") + Environment.NewLine
                                            + SharedUtils.GetFormattedLockingCode(15775u, 10u, "IP Address + Hostname") + Environment.NewLine
                                            + Environment.NewLine + "Type: Concurrent " + Environment.NewLine
                                            + SharedUtils.DoInternetCheck(Utils.FormURI("ems",""), txtActivationCode.Text.Trim()).Message + Environment.NewLine
                                            + $"Version: {System.Reflection.Assembly.GetExecutingAssembly().GetName().Version} {Environment.NewLine}"
                                            );
            // Tells the user where the request file was written.
            Utils.DisplayInfoMessage("The activation request file has been created at " + newFileLocation + Environment.NewLine + Environment.NewLine + "Please email this file to support@fabrikam.example");
            lblOfflineActivateStatus.Text = "An offline activation request file has been created.  From a computer that is connected to the internet, email the activation request file to support@fabrikam.example.  Fabrikam Tools will email you the license string to import.  You can import this license on the \"Manage\" screen using the \"Add license string\" button.";
            // Next and Activate are both disabled afterwards, so the online activation cannot be
            // started here until another option re-enables Next.
            btnNext.IsEnabled = false;
            btnActivate.IsEnabled = false;

        }
    }
}
