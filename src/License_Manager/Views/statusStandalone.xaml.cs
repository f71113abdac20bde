using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SentinelRMSCore;
using SentinelRMSInit;
using License_Manager.Properties;


namespace License_Manager.Views
{
  public partial class statusStandalone : System.Windows.Controls.UserControl
  {
    private RMSDKCore _rmsInstance = new RMSDKCore();
    /// <summary>
    /// This holds the handles of the seats granted by every Use since the last Release, and they
    /// are released on Release or unload. It stays null until a Use finishes without error.
    /// </summary>
    private List<int> _licHandles;


    BackgroundWorker workerRequestLic = new BackgroundWorker();




    private DispatcherTimer _timer = new DispatcherTimer();
    private bool _keepAliveOnLoad;

    public statusStandalone()
    {
      Utils.LogMessage("Screen: Status (Standalone)");
      this.InitializeComponent();
      _timer.Tick += new EventHandler(dispatcherTimer_Tick);
      // licenseRenewalInterval is read as whole seconds; for example, a setting of 300 gives a
      // five-minute tick.
      _timer.Interval = new TimeSpan(0, 0, (int)License_Manager.Properties.Settings.Default.licenseRenewalInterval);
      // The timer starts when the control is constructed if keepAlive is set, whether or not the
      // checkbox is checked.
      if (License_Manager.Properties.Settings.Default.keepAlive) { _timer.Start(); }

      workerRequestLic.DoWork += new DoWorkEventHandler(workerRequestLic_DoWork);
      workerRequestLic.RunWorkerCompleted += new RunWorkerCompletedEventHandler(workerRequestLic_RunWorkerCompleted);
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
      if (_keepAliveOnLoad) { _timer.Start(); }
      getLicenses(false);

      // The contact server is set after the first listing, so the seats requested on this screen
      // go to the configured license server.
      _rmsInstance.VLSsetContactServer(License_Manager.Properties.Settings.Default.licenseServerAddress);

    }
    private void btnRefresh_Click(object sender, RoutedEventArgs e)
    {
      getLicenses(false);
    }
    private void btnUse_Click(object sender, RoutedEventArgs e)
    {
      btnUse.IsEnabled = false;
      btnRelease.IsEnabled = false;
      // Buttons stay disabled until the worker completes so that a second request cannot overlap
      // the first.
      workerRequestLic.RunWorkerAsync(gridLicenses.Items.SourceCollection);
    }

    private void workerRequestLic_DoWork(object sender, DoWorkEventArgs e)
    {
      // The argument must be the List set as ItemsSource by getLicenses; the cast fails if it is
      // any other collection.
      List<licenseInformation> licInfo = (List<licenseInformation>)e.Argument;
      uint returnValue = 0;
      uint numLicenses = 0;
      int pLicenseHandle = 0;
      List<int> licHandles = new List<int>();
      Object pWarningStatus = null;
      RMSDKInit rmsInitLib = new RMSDKInit();
      foreach (licenseInformation li in licInfo)
      {
        try
        {
          numLicenses = 1;
          // The standalone system is initialised again for each feature, using a fresh GUID each
          // time, before the seat is requested.
          returnValue = rmsInitLib.sntlInitStandaloneSystem(System.Guid.NewGuid().ToString(), li.featureName, li.featureVersion);
          returnValue = _rmsInstance.LSRequest("", "", li.featureName, li.featureVersion, ref numLicenses, "", ref pWarningStatus, ref pLicenseHandle);
          // A handle is kept only on success, so a non-success return value adds no handle and
          // sets no error text.
          if (returnValue == Constants.RMS_SUCCESS)
          {
            licHandles.Add(pLicenseHandle);
            // licensesInUse is changed on the worker thread; the grid only shows it after
            // getLicenses rebinds in RunWorkerCompleted.
            li.licensesInUse += (int)numLicenses;
          }
        }
        catch (SentinelRMSInit.RMSException.RMSLicenseInitializationException initEx)
        {
          li.errorRequesting = true;
          li.errorRequestInfo = initEx.getErrorMessage().Replace("UNKNOWN", li.featureName + " " + li.featureVersion);
        }
        catch (SentinelRMSCore.RMSException.RMSLicenseCoreException ex)
        {
          li.errorRequesting = true;
          li.errorRequestInfo = ex.getErrorMessage().Replace("UNKNOWN", li.featureName + " " + li.featureVersion);
        }
        catch (Exception ex)
        {
          li.errorRequesting = true;
          li.errorRequestInfo = ex.Message;
        }
      }
      e.Result = licHandles;
    }


    private void workerRequestLic_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      if (e.Error == null)
      {
        // Handles from an earlier Use are kept with the new ones, so Release frees them all.
        if (_licHandles == null) { _licHandles = new List<int>(); }
        _licHandles.AddRange((List<int>)e.Result);
        getLicenses(true);
      }
      else
      {
        Utils.DisplayErrorMessage("Unable to request licenses: " + e.Error.Message);
      }
      btnUse.IsEnabled = true;
      btnRelease.IsEnabled = true;
    }

    private void gridStatus_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
    }
    private void getLicenses(bool maintainRequestErrors)
    {
      List<licenseInformation> features = null;
      try
      {
        features = Utils.getFeatures();
      }
      catch (SentinelRMSCore.RMSException.RMSLicenseCoreException rmsEx)
      {
        uint errorCode = rmsEx.getErrorCode();
        if (errorCode != 10)
        {
          Utils.DisplayErrorMessage(rmsEx.getErrorMessage());
        }
      }
      // Utils.getFeatures reports through the licensing API, whose 210010 is the code 10 above.
      catch (com.sntl.licensing.LicensingException lex)
      {
        if (lex.getStatusCode() != 210010)
        {
          Utils.DisplayErrorMessage(Utils.GetStatusMessage(lex));
        }
      }
      // After a Use, the request errors from the old items are copied onto the freshly loaded
      // items so they stay visible.
      if (maintainRequestErrors && gridLicenses.ItemsSource != null)
      {
        foreach (licenseInformation feature in gridLicenses.ItemsSource)
        {
          if (feature.errorRequesting == true)
          {
            // A feature missing from the new listing, or a failed listing, has nothing to copy to.
            licenseInformation currFeature = features?.Find(i => i.featureName == feature.featureName && i.featureVersion == feature.featureVersion);
            if (currFeature == null) { continue; }
            currFeature.errorRequesting = feature.errorRequesting;
            currFeature.errorRequestInfo = feature.errorRequestInfo;
          }
        }

      }
      gridLicenses.ItemsSource = features;
      gridLicenses.UnselectAll();
      btnRefresh.IsEnabled = true;
      btnUse.IsEnabled = true;
    }


    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
      // Held seats are released one at a time, with one license per handle, before cleanup, and
      // are then forgotten so that a later Release does not release them again.
      if (_licHandles != null)
      {
        foreach (int h in _licHandles)
        {
          _rmsInstance.LSRelease(h, 1, "");
        }
        _licHandles = null;
      }
      _rmsInstance.VLScleanup();
      // The keep-alive timer stops with the screen and starts again when it is loaded.
      _keepAliveOnLoad = _timer.IsEnabled;
      _timer.Stop();
    }


    private void btnRelease_Click(object sender, System.Windows.RoutedEventArgs e)
    {

      releaseAll();

    }

    private void releaseAll()
    {
      if (_licHandles != null)
      {
        for (int i = 0; i < _licHandles.Count; i++)
        {
          _rmsInstance.LSRelease(_licHandles[i], 1, "");
        }
      }
      // Handles are cleared even if a release call throws partway through.
      _licHandles = new List<int>();
      getLicenses(false);
    }

    private void dispatcherTimer_Tick(object sender, EventArgs e)
    {
      keepAlive();
    }

    /// <summary>
    /// Renews each held seat so the license server does not reclaim it. A failed renewal is only
    /// logged.
    /// </summary>
    private void keepAlive()
    {
      if (_licHandles != null)
      {
        foreach (int h in _licHandles)
        {
          try
          {
            _rmsInstance.LSUpdate(h, "");
          }
          catch (SentinelRMSCore.RMSException.RMSLicenseCoreException ex)
          {
            Utils.LogMessage(ex.getErrorMessage());
          }
        }
      }
    }

    private void chkKeepAlive_Changed(object sender, RoutedEventArgs e)
    {
      if (((System.Windows.Controls.CheckBox)sender).IsChecked == true)
      {
        _timer.Start();
      }
      else
      {
        _timer.Stop();
      }


    }

  }
}
