using Microsoft.Win32;
using System;
using System.Configuration;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using License_Manager.Extensions;

namespace License_Manager.Views
{
    /// <summary>
    /// Interaction logic for Settings.xaml
    /// </summary>
    public partial class Settings : UserControl
    {
        public event EventHandler licenseServerChanged;
        public event EventHandler activationServerChanged;
        public event EventHandler logFilePathChanged;
        public event EventHandler lockSelectorChanged;
        public event EventHandler useEMSChanged;

        public bool isLicenseServerValid { get; private set; }
        public bool isActivationServerValid { get; private set; }
        public bool logFileExists { get; private set; }
        public bool useEMS { get; private set; }

        /// <summary>
        /// True while the controls are being filled from the settings, so their change handlers
        /// do not save or raise events.
        /// </summary>
        bool _loading = false;

        public Settings()
        {
            Utils.LogMessage("Screen: Settings");

            InitializeComponent();

            loadSettings();
        }

        private void loadSettings()
        {
            _loading = true;
            try
            {
                var settings = Properties.Settings.Default;

                // license server
                txtLicenseServer.Text = settings.licenseServerAddress;

                // locking criteria, one check box per selector
                wpLockSelectors.Children.Clear();
                foreach (Utils.lockSelectors selector in Enum.GetValues(typeof(Utils.lockSelectors)))
                {
                    var checkBox = new CheckBox
                    {
                        Content = selector.ToString(),
                        Tag = selector,
                        Margin = new Thickness(5),
                        IsChecked = (settings.lockSelector2 & (uint)selector) != 0
                    };
                    checkBox.Checked += chkLockSelector_Changed;
                    checkBox.Unchecked += chkLockSelector_Changed;
                    wpLockSelectors.Children.Add(checkBox);
                }

                // usage log file
                txtUsageLogFile.Text = settings.usageLogFile;
                logFileExists = File.Exists(settings.usageLogFile);

                // activation service
                useEMS = settings.useEMS;
                chkUseEMS.IsChecked = settings.useEMS;

                // start page
                cbDefaultView.ItemsSource = (EnumExt.EnumerationMember[])new EnumExt(typeof(eViews)).ProvideValue(null);
                eViews defaultView;
                if (Enum.TryParse(settings.defaultView, out defaultView))
                {
                    cbDefaultView.SelectedValue = defaultView;
                }
            }
            finally
            {
                _loading = false;
            }
        }

        #region License server
        private void btnApplyLicenseServer_Click(object sender, RoutedEventArgs e)
        {
            string address = (txtLicenseServer.Text ?? "").Trim();
            if (address.Length == 0)
            {
                return;
            }
            txtLicenseServer.Text = address;

            Utils.LogMessage("Settings: license server address set to " + address);
            Properties.Settings.Default.licenseServerAddress = address;
            Properties.Settings.Default.Save();

            isLicenseServerValid = Utils.licenseManagerRunning(address);

            lblLicenseServerStatus.Text = isLicenseServerValid
                ? "License server is running"
                : "Cannot reach the license server at " + address;

            licenseServerChanged?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        #region Locking criteria
        private void chkLockSelector_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading)
            {
                return;
            }

            uint lockSelector = 0;
            foreach (var child in wpLockSelectors.Children)
            {
                var checkBox = child as CheckBox;
                if (checkBox != null && checkBox.IsChecked == true)
                {
                    lockSelector |= (uint)(Utils.lockSelectors)checkBox.Tag;
                }
            }

            Utils.LogMessage("Settings: locking criteria set to " + lockSelector);
            Properties.Settings.Default.lockSelector2 = lockSelector;
            Properties.Settings.Default.Save();

            lockSelectorChanged?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        #region Usage log file
        private void btnBrowseLogFile_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "Log files (*.log)|*.log|All files (*.*)|*.*",
                CheckFileExists = true
            };
            if (openFileDialog.ShowDialog() == true)
            {
                txtUsageLogFile.Text = openFileDialog.FileName;
                applyLogFilePath();
            }
        }

        private void btnApplyLogFile_Click(object sender, RoutedEventArgs e)
        {
            applyLogFilePath();
        }

        private void txtUsageLogFile_LostFocus(object sender, RoutedEventArgs e)
        {
            // Only a changed path is applied, so moving focus to Browse or Apply does not save twice.
            if (txtUsageLogFile.Text.Trim() != (Properties.Settings.Default.usageLogFile ?? ""))
            {
                applyLogFilePath();
            }
        }

        private void applyLogFilePath()
        {
            if (_loading)
            {
                return;
            }

            string path = txtUsageLogFile.Text.Trim();

            Utils.LogMessage("Settings: usage log file set to " + path);
            Properties.Settings.Default.usageLogFile = path;
            Properties.Settings.Default.Save();

            logFileExists = File.Exists(path);
            logFilePathChanged?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        #region Activation service
        private void chkUseEMS_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading)
            {
                return;
            }

            useEMS = chkUseEMS.IsChecked == true;

            Utils.LogMessage("Settings: use activation service set to " + useEMS);
            Properties.Settings.Default.useEMS = useEMS;
            Properties.Settings.Default.Save();

            useEMSChanged?.Invoke(this, EventArgs.Empty);

            isActivationServerValid = useEMS && Utils.isValidActServer(ConfigurationManager.AppSettings["httpsPath"]);
            activationServerChanged?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        #region Start page
        private void cbDefaultView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading || cbDefaultView.SelectedValue == null)
            {
                return;
            }

            string defaultView = cbDefaultView.SelectedValue.ToString();

            Utils.LogMessage("Settings: start page set to " + defaultView);
            Properties.Settings.Default.defaultView = defaultView;
            Properties.Settings.Default.Save();
        }
        #endregion
    }
}
