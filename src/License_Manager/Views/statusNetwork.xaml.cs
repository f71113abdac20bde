using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;

using com.sntl.licensing;

namespace License_Manager.Views
{
    /// <summary>
    /// Interaction logic for statusNetwork.xaml
    /// </summary>
    public partial class statusNetwork : UserControl
    {
        /// <summary>
        /// Static, so the update check is shared by every instance and runs once per process, even
        /// if this screen is created again.
        /// </summary>
        private static bool checkedForLicenseUpdates;

        List<Int32> _licHandles = new List<int>();

        public statusNetwork()
        {
            Utils.LogMessage("Screen: Status (Network)");
            InitializeComponent();            
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            getLicenses(false);
        }

        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            getLicenses(false);
        }

        //Get license information and update UI
        private void getLicenses(bool maintainRequestErrors)
        {
            List<licenseInformation> features = null;

            try
            {
                features = Utils.getFeatures();
            }
            catch (LicensingException error)
            {
                int statusCode = error.getStatusCode();

                // These three status codes end the fetch without a message to the user. Any other
                // code is shown as an error.
                if ((statusCode != 210003)
                    && (statusCode != 210004)
                    && (statusCode != 210010))
                {
                    Utils.DisplayErrorMessage(Utils.GetStatusMessage(error));
                }
            }

            // The refresh builds new row objects, so request error flags from the old rows are
            // copied onto the new rows with the same feature name and version.
            if (maintainRequestErrors == true)
            {
                if (gridStatus.ItemsSource != null)
                {
                    foreach (licenseInformation feature in gridStatus.ItemsSource)
                    {
                        if (feature.errorRequesting == true)
                        {
                            licenseInformation currFeature = features.Find(i => (i.featureName == feature.featureName) && (i.featureVersion == feature.featureVersion));
                            currFeature.errorRequesting = feature.errorRequesting;
                            currFeature.errorRequestInfo = feature.errorRequestInfo;
                        }
                    }
                }
            }

            // When the fetch fails, features stays null, so the grid keeps its previous rows.
            if (features != null)
            {
                System.Windows.Data.ListCollectionView lcv = new System.Windows.Data.ListCollectionView(features);
                gridStatus.ItemsSource = lcv;
                // Selects the first row.
                gridStatus.SelectedIndex = 0;

                btnRefresh.IsEnabled = true;
            }

            // if we haven't checked for license updates yet in this session...
            if (checkedForLicenseUpdates == false && features != null)
            {
                // The flag below is set once a listing has been read, so the check is not
                // repeated in this session.
                Utils.SetLicenseUpdateStatusesAsync(features);

                // for performance reasons, only check for license updates the first time the tab gets activated because the person might not even look at this section
                checkedForLicenseUpdates = true;
            }
        }


        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Runs on every unload. The next load fetches the licences again.
            LicensingAPI.cleanup();
        }

     
        private void btnManageRedirect_Click(object sender, RoutedEventArgs e)
        {
            // The cast requires the application's main window to be a MainWindow.
            MainWindow mainWindow = (MainWindow)Application.Current.MainWindow;
            mainWindow.setCurrentView(eViews.manage);
        }
    }
}
