/*
 * Runs the main window of the license administration tool, keeping server-status flags, the lock
 * code and the current view as dependency properties that the window's bindings read. Setting
 * currentView swaps a newly built page into contentPage. Startup runs in order: the constructor
 * upgrades settings, hooks up the two background workers and a repeating timer, Window_Loaded
 * starts the license-server check and picks the activation server path, and Window_ContentRendered
 * starts the activation-server check when useEMS is on. Worker results and Settings page events
 * update the flags and may send the view to settings. Closing the window only hides it, and the
 * tray icon's Exit item is what actually closes it.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Controls;
using System.IO;
using System.Net;
using System.Windows.Markup;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Configuration;
using com.sntl.licensing;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using License_Manager.Views;
using Microsoft.Win32;
using System.Xaml;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using Application = System.Windows.Application;
using License_Manager.Properties;

namespace License_Manager
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static routed command whose Executed handler is switchViewExecuted; the command
        /// parameter carries the target view name as a string.
        /// </summary>
        public static RoutedCommand switchView = new RoutedCommand();

        /// <summary>
        /// Set only by NotifyIcon_Exit; while it is false, Window_Closing cancels every close and
        /// hides the window instead.
        /// </summary>
        private bool closingFromSystemTray = false;
        #region commands
        /// <summary>
        /// Lock code of this machine, read by MenuItem_Click when it copies the code to the
        /// clipboard.
        /// </summary>
        public string lockCode
        {
            get { return (string)GetValue(lockCodeProperty); }
            set { SetValue(lockCodeProperty, value); }
        }
        /// <summary>
        /// The string passed to Register must equal the wrapper property's name, because bindings
        /// look the property up by that name.
        /// </summary>
        public static DependencyProperty lockCodeProperty =
        DependencyProperty.Register("lockCode", typeof(string), typeof(MainWindow));

        public Utils.lockSelectors validLockSelector
        {
            get { return (Utils.lockSelectors)GetValue(validLockSelProperty); }
            set { SetValue(validLockSelProperty, value); }
        }
        public static DependencyProperty validLockSelProperty =
        DependencyProperty.Register("validLockSelector", typeof(Utils.lockSelectors), typeof(MainWindow));

        /// <summary>
        /// Reports whether the license server is usable; the setter also switches the status button
        /// to its network form.
        /// </summary>
        public bool isLicenseServerValid
        {
            get
            {
                string licenseServerAddress = Properties.Settings.Default.licenseServerAddress;
                // ToUpper makes the comparison case-insensitive, so "no_net" and "No-Net" also
                // count as offline, whatever value is stored.
                if (licenseServerAddress.ToUpper() == "NO_NET" ||
                   licenseServerAddress.ToUpper() == "NO-NET")
                   return false; //We can not connect to an offline license (the result of IsLicenseServerValid below will be wrong since the licenseServerAddress is not valid)
                return (bool)GetValue(validLicServerProperty);
            }
            set
            {
                SetValue(validLicServerProperty, value);
                // Any assignment, true or false, shows the network status button and hides the
                // stand-alone one.
                btnStatusNetwork.Visibility = Visibility.Visible;
                btnStatusStandAlone.Visibility = Visibility.Collapsed;
            }
        }
        public static DependencyProperty validLicServerProperty =
        DependencyProperty.Register("isLicenseServerValid", typeof(bool), typeof(MainWindow));

        /// <summary>
        /// Stored as true only if the caller passes true and the configured server address resolves
        /// to this machine.
        /// </summary>
        public bool isLocalLicenseServerValid
        {
            get { return (bool)GetValue(validLocalLicServerProperty); }
            set
            {
                bool localAddress = false;
                try
                {
                    // Both lookups go to DNS, so the setter can block the UI thread while names
                    // resolve; any lookup failure falls into the empty catch and leaves the flag
                    // false.
                    var serverAddresses = System.Net.Dns.GetHostAddresses(Properties.Settings.Default.licenseServerAddress);
                    var localHostAddresses = System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName());
                    foreach(IPAddress serverAddress in serverAddresses)
                    {
                        if (IPAddress.IsLoopback(serverAddress))
                            localAddress = true;
                        foreach (IPAddress localHostAddress in localHostAddresses)
                        {
                            if (serverAddress.Equals(localHostAddress))
                                localAddress = true;
                        }
                    }
                }
                catch
                {
                    //Something went wrong in validating if a valid local server, meaning it is not exactly valid.
                }

                // Non-short-circuit AND: passing true with a remote server address stores false,
                // and passing false always stores false.
                SetValue(validLocalLicServerProperty, value & localAddress);
            }
        }
        public static DependencyProperty validLocalLicServerProperty =
        DependencyProperty.Register("isLocalLicenseServerValid", typeof(bool), typeof(MainWindow));

        public bool isActServerValid
        {
            get { return (bool)GetValue(validActServerProperty); }
            set { SetValue(validActServerProperty, value); }
        }
        public static DependencyProperty validActServerProperty =
        DependencyProperty.Register("isActServerValid", typeof(bool), typeof(MainWindow));

        public static DependencyProperty validActServerCredentialsProperty =
        DependencyProperty.Register("isActServerCredentialsValid", typeof(bool), typeof(MainWindow));

        public bool logFileExists
        {
            get { return (bool)GetValue(logFileExistsProperty); }
            set { SetValue(logFileExistsProperty, value); }
        }
        public static DependencyProperty logFileExistsProperty =
        DependencyProperty.Register("logFileExists", typeof(bool), typeof(MainWindow));

        /// <summary>
        /// Decides whether Window_ContentRendered starts the activation-server check; loaded from
        /// settings in Window_Loaded and updated by the Settings page.
        /// </summary>
        public bool useEMS
        {
            get { return (bool)GetValue(useEMSProperty); }
            set { SetValue(useEMSProperty, value); }
        }
        public static DependencyProperty useEMSProperty =
        DependencyProperty.Register("useEMS", typeof(bool), typeof(MainWindow));

        public string activationCode
        {
            get { return (string)GetValue(activationCodeProperty); }
            set
            {
                // The view is switched before the value is stored, so the Activate page built by
                // showView is already bound when SetValue pushes the new code to it.
                currentView = eViews.activate.ToString();
                SetValue(activationCodeProperty, value);
            }
        }
        public static DependencyProperty activationCodeProperty =
        DependencyProperty.Register("activationCode", typeof(string), typeof(MainWindow));
        #endregion
        /// <summary>
        /// Every assignment rebuilds the page, even when the value does not change.
        /// </summary>
        public string currentView
        {
            get { return (string)GetValue(currentViewProperty); }
            set
            {
                // "status" is stored as "statusNetwork", so a later read of currentView never
                // returns "status".
                if (value == eViews.status.ToString())
                {
                    value = eViews.statusNetwork.ToString();
                }
                SetValue(currentViewProperty, value);
                // Runs after SetValue, so the new page sees the updated currentView.
                showView(value);
            }
        }
        public static DependencyProperty currentViewProperty =
        DependencyProperty.Register("currentView", typeof(string), typeof(MainWindow));

        /// <summary>
        /// Typed shortcut that goes through the currentView setter, so the same "status" mapping
        /// and page rebuild apply.
        /// </summary>
        public void setCurrentView(eViews view)
        {
            this.currentView = view.ToString();
        }

        /// <summary>
        /// Puts the page for the view name into contentPage. The Activate page follows
        /// activationCode, and the Settings page's changes reach the Settings_...Changed handlers.
        /// </summary>
        private void showView(string view)
        {
            // Each call builds a new page instance; a name that matches no branch leaves the old
            // page shown, although currentView already holds the new name.
            if (view == eViews.activate.ToString())
            {
                var activate = new Views.Activate();
                // Two-way flow is decided by the Activate page's own property; here the binding
                // reads activationCode from this window.
                activate.SetBinding(Views.Activate.activationCodeProperty, new System.Windows.Data.Binding("activationCode") { Source = this });
                contentPage.Content = activate;
            }
            else if (view == eViews.manage.ToString())
                contentPage.Content = new Manage();
            else if (view == eViews.statusNetwork.ToString())
                contentPage.Content = new statusNetwork();
            else if (view == eViews.revoke.ToString())
                contentPage.Content = new Revoke();
            else if (view == eViews.usage.ToString())
                contentPage.Content = new Usage();
            else if (view == "licServerStatus")
                contentPage.Content = new statusLicServer();
            else if (view == eViews.support.ToString())
                contentPage.Content = new Support();
            else if (view == eViews.settings.ToString())
            {
                // Handlers are attached to this new instance only, so each visit to Settings wires
                // a fresh page and the old page's events stop reaching the window once it is
                // replaced.
                var settings = new Views.Settings();
                settings.licenseServerChanged += Settings_licenseServerChanged;
                settings.activationServerChanged += Settings_activationServerChanged;
                settings.logFilePathChanged += Settings_logFilePathChanged;
                settings.lockSelectorChanged += Settings_lockSelectorChanged;
                settings.useEMSChanged += Settings_useEMSChanged;
                contentPage.Content = settings;
            }
        }

        /// <summary>
        /// Checks whether the license manager is reachable without blocking the UI; started from
        /// Window_Loaded.
        /// </summary>
        BackgroundWorker bgCheckLicServer = new BackgroundWorker();
        BackgroundWorker bgConnectActServer = new BackgroundWorker();
        /// <summary>
        /// Windows Forms tray icon; it has to be disposed on exit or its icon can stay in the tray.
        /// </summary>
        NotifyIcon systemTrayNotifyIcon = new NotifyIcon();


        /// <summary>
        /// Static flag that lets the tray context menu suppress a restore triggered by the same
        /// mouse action.
        /// </summary>
        static bool ignoreClickEvents = false;
        public MainWindow()
        {
            AppDomain.CurrentDomain.FirstChanceException += (source, e) =>
            {
            };
            // Logs every unhandled exception, but shows the message box only when the runtime is
            // about to terminate.
            AppDomain.CurrentDomain.UnhandledException += (source, e) =>
            {
                Utils.LogMessage(string.Format("Unhandled Exception - please report to developers. {0}", e.ExceptionObject));
                if (e.IsTerminating)
                {
                    System.Windows.MessageBox.Show("The program encountered an unhandled error and must terminate.  Please inform DrameLia of the issue by sending your log file to support@licensing.example.  " +
                        Environment.NewLine + Environment.NewLine + "Log file location: " + System.IO.Path.Combine(Utils.GetLogDirectory(), "LicenseAdminLog.txt") + ".", Properties.Resources.messageBoxCaption + " Licensing");
                }
            };
            try
            {
                // Has to run before anything touches named elements, since the
                // isLicenseServerValid setter below changes btnStatusNetwork and
                // btnStatusStandAlone.
                InitializeComponent();
                InitializeNotifyIcon();

                // Settings are upgraded and saved before any other setting is read, so values
                // carried over from an earlier install are in place for the rest of startup.
                if (Properties.Settings.Default.upgradeRequired)
                {
                    Utils.LogMessage("LicAdmin opened, merging settings from previous version (or first time settings created)");
                    Properties.Settings.Default.Upgrade();
                    Properties.Settings.Default.upgradeRequired = false;
                    Properties.Settings.Default.Save();
                }
                // make sure the settings become the same everywhere
                this.Title = this.Title;

                Utils.LogMessage("LicAdmin opened, version " + Assembly.GetExecutingAssembly().GetName().Version);

                // log our local hostname for debugging
                try
                {
                    var localHostEntry = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
                    Utils.LogMessage("Local hostname: " + localHostEntry.HostName);
                }
                catch(Exception ex)
                {
                    Utils.LogMessage("Local hostname error: " + ex.Message);
                }

                // enable newer cryptographic algorithm, for talking to server
                ServicePointManager.Expect100Continue = true;
                // Assigns only TLS 1.2 rather than adding it, so later web requests from this
                // process use that protocol alone.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                // set up asynchronous checking of server
                bgCheckLicServer.DoWork += new DoWorkEventHandler(worker_DoWork);
                bgCheckLicServer.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);

                //run the check for act server connection as background worker
                bgConnectActServer.DoWork += new DoWorkEventHandler(workerConnectActServer_DoWork);
                bgConnectActServer.RunWorkerCompleted += new RunWorkerCompletedEventHandler(workerConnectActServer_RunWorkerCompleted);

                // make sure bindings and properties get hooked up
                this.DataContext = this;

                // start in an invalid state
                isLicenseServerValid = false;

                // provide valid default current view
                currentView = eViews.support.ToString();

                // setup update timer

                // check if set to five minutes to help with debugging
                var setTimerToFiveMinutes = false;
                // Any value named SetTimerToFiveMinutes under the current user's key for this
                // major version shortens the timer; a missing key or a read error keeps the
                // 12-hour interval.
                try
                {
                    var subKeyString = "Software\\DrameLia\\License Administrator\\" + Assembly.GetExecutingAssembly().GetName().Version.Major + "\\Settings";
                    using (var subKey = Registry.CurrentUser.OpenSubKey(subKeyString, false))
                    {
                        if (subKey != null && subKey.GetValue("SetTimerToFiveMinutes") != null)
                            setTimerToFiveMinutes = true;
                    }
                }
                catch
                {
                }

                var dispatcherTimer = new DispatcherTimer();
                dispatcherTimer.Tick += new EventHandler(dispatcherTimer_Tick);
                // The TimeSpan arguments are hours, minutes, seconds: 0,5,0 is five minutes and
                // 12,0,0 is twelve hours.
                dispatcherTimer.Interval = setTimerToFiveMinutes ? new TimeSpan(0, 5, 0) : new TimeSpan(12, 0, 0);
                dispatcherTimer.Start();

                // Do updates on load
                Utils.CheckForUpdateAsync(testWebConnectivity: true, checkForUpdateDelaySeconds: 10);
            }
            catch (Exception ex)
            {
                Utils.LogMessage("Main window load exception: " + ex.Message);
                Utils.DisplayErrorMessage(@"The program was not able to run.  Please try reinstalling the software or contact DrameLia support for more help.");
                return;
            }
        }
        /// <summary>
        /// DispatcherTimer fires on the UI thread; the two update calls are started asynchronously,
        /// but TryDeleteSavedHashes runs synchronously here.
        /// </summary>
        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            Utils.LogMessage("Timer elapsed");
            // check license server
            Utils.DoLicenseUpdatesAsync(Utils.getFeatures());
            // check for LicAdmin update
            Utils.CheckForUpdateAsync(testWebConnectivity: true);

            TryDeleteSavedHashes();
        }

        /// <summary>
        /// Retries license uninstalls whose hashes were saved as a semicolon-separated list, and
        /// keeps only the ones that still fail.
        /// </summary>
        private void TryDeleteSavedHashes()
        {
            // If there are saved hashes to delete, try that again now
            var hashesToDelete = Properties.Settings.Default.hashesToDelete;
            if (!string.IsNullOrEmpty(hashesToDelete))
            {
                // Splitting "a;;b" yields an empty entry; blank entries are skipped and are not
                // written back, so they drop out of the list.
                var licenseHashesToDelete = hashesToDelete.Split(';').ToList();
                var licenseHashesFailedToDelete = new List<string>();
                foreach (var licenseHash in licenseHashesToDelete)
                {
                    if (!string.IsNullOrWhiteSpace(licenseHash))
                    {
                        try
                        {
                            // A new server context is created for each hash, using the license
                            // server address as it is at the time of the retry.
                            var appContext = Utils.InitializeContactServer(Properties.Settings.Default.licenseServerAddress);
                            // Only the hash identifies the license; the license element is sent
                            // empty.
                            String sUninstallLicenseXml = "<uninstallData>" +
                                "<licenseHash>" + licenseHash + "</licenseHash>" +
                                "<license></license>" +
                                "</uninstallData>";
                            appContext.uninstall(sUninstallLicenseXml);
                            Utils.LogMessage("License (" + licenseHash + ") deleted successfully. No more retries required.");
                        }
                        catch (com.sntl.licensing.LicensingException le)
                        {
                            // Status 210140 is treated as success, so that hash leaves the list;
                            // any other licensing status keeps it for the next timer tick.
                            if (le.getStatusCode() != 210140)
                            {
                                Utils.LogMessage("Deleting license (" + licenseHash + ") still failed, will try again later. Reason: " + Utils.GetStatusMessage(le));
                                licenseHashesFailedToDelete.Add(licenseHash);
                            }
                            else
                            {
                                // the current status code now means it has already been deleted 
                                Utils.LogMessage("License (" + licenseHash + ") has already been deleted, no more retries required. Reason: " + Utils.GetStatusMessage(le));
                            }
                        }
                    }
                }
                // The list is rewritten with only the failures; for example with "a;b" where a
                // fails and b succeeds, the saved value becomes "a", and if all succeed it becomes
                // empty.
                Properties.Settings.Default.hashesToDelete = string.Join(";", licenseHashesFailedToDelete.ToArray());
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Runs once the window is loaded; the lock code is forced from the saved selector first,
        /// then the logo, the license-server check and the activation server path are set up.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // get select locking code
            Utils.setLockingCode((Utils.lockSelectors)Properties.Settings.Default.lockSelector2, forceChange: true);
            try
            {
                // set logo
                if (File.Exists(Properties.Settings.Default.logoFile))
                {
                    // CacheOption OnLoad reads the whole image during EndInit, so the logo file is
                    // not held open afterwards.
                    var logoImage = new BitmapImage();
                    logoImage.BeginInit();
                    logoImage.UriSource = new Uri(Properties.Settings.Default.logoFile, UriKind.Relative);
                    logoImage.CacheOption = BitmapCacheOption.OnLoad;
                    logoImage.EndInit();
                    logo1.Source = logoImage;
                }

                // check for running service
                bgCheckLicServer.RunWorkerAsync();

                // usage logging stuff
                logFileExists = File.Exists(Properties.Settings.Default.usageLogFile);
                useEMS = Properties.Settings.Default.useEMS;

                // The path is set here, before ContentRendered starts the activation-server worker
                // that reads it; a marker file in the install folder switches to another server.
                ConfigurationManager.AppSettings["httpsPath"] = "https://ems.example/ems/";
                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\run-in-development"))
                    ConfigurationManager.AppSettings["httpsPath"] = "https://ems-dev.example/ems/";
                // Checked after the development marker, so if both marker files exist the sandbox
                // path wins.
                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\run-in-sandbox"))
                    ConfigurationManager.AppSettings["httpsPath"] = "https://ems-sandbox.example/ems/";

            }
            catch (Exception ex)
            {
                Utils.LogMessage("Window loaded exception: " + ex.Message);
                Utils.DisplayErrorMessage(@"The program was not able to run.  Please try reinstalling the software or contact DrameLia support for more help.");
                return;
            }
        }

        /// <summary>
        /// Fires after the first render, so the activation-server check starts only once the window
        /// is on screen, and only when useEMS was turned on in Window_Loaded.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            if (useEMS)
            {
                // launch asynchronous method to check if activation server is valid
                bgConnectActServer.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Runs on a worker thread and must not touch UI elements; its bool result arrives in
        /// worker_RunWorkerCompleted.
        /// </summary>
        private void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            e.Result = Utils.licenseManagerRunning(Properties.Settings.Default.licenseServerAddress);
        }

        /// <summary>
        /// Runs back on the UI thread, where it can set dependency properties and change views.
        /// </summary>
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // On failure it shows the licensing status message and returns, leaving both server
            // flags and the current view as they were.
            if (e.Error != null)
            {
                Utils.DisplayErrorMessage(Utils.GetStatusMessage((LicensingException)e.Error));
                return;
            }

            isLicenseServerValid = (bool)e.Result;
            // Gets the same result, but the setter also requires the server address to resolve to
            // this machine before storing true.
            isLocalLicenseServerValid = (bool)e.Result;
            // A reachable server opens the user's default view; otherwise the user is sent to
            // settings to fix the server address.
            currentView = isLicenseServerValid
                ? Properties.Settings.Default.defaultView
                : eViews.settings.ToString();

            // A null version skips the comparison, so the update dialog appears only when an
            // installed version is known and older than the required one.
            var licManVersion = Utils.GetLicManagerVersion();
            if(licManVersion != null && licManVersion < Utils.GetLicAdminRMSVersion())
            {
                LicManUpdateDialog updateDialog = new LicManUpdateDialog();
                updateDialog.ShowDialog();
            }
        }

        //worker to check for valid act server connection
        private void workerConnectActServer_DoWork(object sender, DoWorkEventArgs e)
        {
            // Reads the httpsPath chosen in Window_Loaded and returns whether that activation
            // server can be reached.
            e.Result = Utils.isValidActServer(ConfigurationManager.AppSettings["httpsPath"]);
        }

        /// <summary>
        /// A worker error returns early, so isActServerValid keeps its earlier value, which is
        /// false unless something already set it.
        /// </summary>
        private void workerConnectActServer_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                // Client will be offline or there was a misconfiguration - don't show any errors yet
                return;
            }

            // A null result leaves the flag unchanged, but the redirect check below still runs on
            // the current flag.
            if (e.Result != null)
                isActServerValid = (bool)e.Result;

            // Redirect away from the activate view if we lost internet or there's a network issue
            if (!isActServerValid && currentView == eViews.activate.ToString())
                currentView = eViews.settings.ToString();
        }

        #region copy lock code
        /// <summary>
        /// Copies the lock code to the clipboard from the context menu.
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Clipboard.SetText(lockCode);
        }
        #endregion
        #region listeners
        /// <summary>
        /// Both flags come from the same Settings value; the local flag additionally depends on the
        /// address check in its setter.
        /// </summary>
        private void Settings_licenseServerChanged(object sender, EventArgs e)
        {
            isLicenseServerValid = ((Views.Settings)sender).isLicenseServerValid;
            isLocalLicenseServerValid = ((Views.Settings)sender).isLicenseServerValid;
        }

        private void Settings_activationServerChanged(object sender, EventArgs e)
        {
            isActServerValid = ((Views.Settings)sender).isActivationServerValid;
        }

        private void Settings_logFilePathChanged(object sender, EventArgs e)
        {
            logFileExists = ((Views.Settings)sender).logFileExists;
        }

        /// <summary>
        /// Reads the selector from saved settings rather than from the sender, and does not force
        /// the change as Window_Loaded does.
        /// </summary>
        private void Settings_lockSelectorChanged(object sender, EventArgs e)
        {
            Utils.setLockingCode((Utils.lockSelectors)Properties.Settings.Default.lockSelector2);
        }

        private void Settings_useEMSChanged(object sender, EventArgs e)
        {
            useEMS = ((Views.Settings)sender).useEMS;
        }
        #endregion
        #region setup
        /// <summary>
        /// Settings are saved on every close attempt, including ones that only hide the window.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Properties.Settings.Default.Save();
            // Unless the close came from the tray Exit item, cancelling keeps the process and tray
            // icon alive while the window is hidden.
            if (!closingFromSystemTray)
            {
                //prevent exiting program from closing window, just put in background
                e.Cancel = true;
                this.Hide();
                Utils.LogMessage("LicAdmin running in background");
            }
        }
        #endregion
        /// <summary>
        /// Checks the license manager synchronously on the UI thread on every view switch, and
        /// sends the user to settings if it is not running.
        /// </summary>
        public void switchViewExecuted(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            // The command parameter must be a string, or this cast throws.
            String view = (String)e.Parameter;
            // redirect until server started
            if (!Utils.licenseManagerRunning(Properties.Settings.Default.licenseServerAddress))
                view = eViews.settings.ToString();
            currentView = view;
        }
        #region help
        /// <summary>
        /// Opens the help page in the default handler, adding the version from Utils as a query
        /// value.
        /// </summary>
        private void btnHelp_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("https://licensehelp.example/?utm_source=" + Utils.GetGoogleAnalyticsLicAdminVersion() + "&utm_medium=Help&utm_id=LicAdmin&utm_content=questionbutton");

        }
        #endregion

        /// <summary>
        /// Sets WindowState to Minimized; when called from Window_StateChanged the state is already
        /// Minimized.
        /// </summary>
        public void OnMinimize()
        {
            WindowState = WindowState.Minimized;
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Minimized)
            {
                OnMinimize();
            }
        }

        #region System Tray
        /// <summary>
        /// Sets up the tray icon with Show and Exit menu items; a single click or a double click on
        /// the icon restores the window.
        /// </summary>
        private void InitializeNotifyIcon()
        {
            systemTrayNotifyIcon.Icon = Properties.Resources.appIcon;
            systemTrayNotifyIcon.DoubleClick += NotifyIcon_Restore;
            systemTrayNotifyIcon.Click += NotifyIcon_Restore;
            systemTrayNotifyIcon.Text = "DrameLia License Administrator";
            var contextMenu = new System.Windows.Forms.ContextMenuStrip();
            // The Opened and Closed handlers set ignoreClickEvents, which decides whether the next
            // restore from the icon is skipped.
            contextMenu.Closed += NotifyIconStrip_Closed;
            contextMenu.Opened += NotifyIconStrip_Opened;
            contextMenu.Items.Add("Show", null, NotifyIcon_Show);
            contextMenu.Items.Add("Exit", null, NotifyIcon_Exit);
            systemTrayNotifyIcon.ContextMenuStrip = contextMenu;
            systemTrayNotifyIcon.Visible = true;
        }
        private void NotifyIconStrip_Opened(object sender, EventArgs e)
        {
            ignoreClickEvents = true;
        }
        private void NotifyIconStrip_Closed(object sender, System.Windows.Forms.ToolStripDropDownClosedEventArgs e)
        {
            // Stays set only when the menu closed because an item was chosen, so the icon click
            // tied to that choice does not restore the window a second time.
            ignoreClickEvents = e.CloseReason == System.Windows.Forms.ToolStripDropDownCloseReason.ItemClicked;
        }
        /// <summary>
        /// Shown again and put back to Normal, because minimizing left WindowState as Minimized.
        /// </summary>
        private void NotifyIcon_Restore(object sender, EventArgs e)
        {
            if (!ignoreClickEvents)
            {
                this.Show();
                WindowState = WindowState.Normal;
            }
            // The flag swallows one click only, so the next click on the icon restores the window.
            ignoreClickEvents = false;
        }
        /// <summary>
        /// Restores the window from the Show menu item, the same way a click on the tray icon does.
        /// </summary>
        private void NotifyIcon_Show(object sender, EventArgs e)
        {
            this.Show();
                WindowState = WindowState.Normal;

        }
        /// <summary>
        /// Setting the flag before calling Close lets Window_Closing let the close go through
        /// instead of hiding the window.
        /// </summary>
        private void NotifyIcon_Exit(object sender, EventArgs e)
        {
            closingFromSystemTray = true;

            Utils.LogMessage("LicAdmin shutting down");
            // Disposed before Close, so the icon leaves the tray even if shutdown takes a moment.
            systemTrayNotifyIcon.Dispose();
            Close();
        }
        #endregion

    }
}
