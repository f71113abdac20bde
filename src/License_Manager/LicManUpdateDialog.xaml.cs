/*
 * Tells the user the license manager needs an update, showing the version read from the configured
 * license server next to the required one (the licensing SDK's own version); both are logged once
 * when the window is built, and OK just closes it.
 */
using System;
using System.Windows;

namespace License_Manager
{
    /// <summary>
    /// Interaction logic for LicManUpdateDialog.xaml
    /// </summary>
    public partial class LicManUpdateDialog : Window
    {
        public LicManUpdateDialog()
        {
            InitializeComponent();

            Title = Properties.Resources.messageBoxCaption;

            Version licManagerVersion = Utils.GetLicManagerVersion();
            Version requiredVersion = Utils.GetLicAdminRMSVersion();
            // A version that could not be read shows as "unknown", in the label and in the log
            // line alike.
            lblLicManagerVersion.Text = licManagerVersion != null ? licManagerVersion.ToString() : "unknown";
            lblRequiredVersion.Text = requiredVersion != null ? requiredVersion.ToString() : "unknown";

            Utils.LogMessage("License manager update needed, installed version " + lblLicManagerVersion.Text + ", required version " + lblRequiredVersion.Text);
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
