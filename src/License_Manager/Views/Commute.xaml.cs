/*
 * A user control that reads the license server's features into two grids and commutes them. One
 * grid holds commuter-capable features for check-out; the other holds features already commuted to
 * this machine for check-in. Both grids are rebuilt after load, after every check-out or check-in,
 * and on refresh. Each grid calls getFeatures on its own, so the server is read twice per rebuild.
 * One RMSDKCore instance carries the contact server for each operation and is cleaned up on
 * unload.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using SentinelRMSCore;

namespace License_Manager.Views
{
  public partial class Commute : System.Windows.Controls.UserControl
  {
    private RMSDKCore _rmsInstance = new RMSDKCore();
    public Commute()
    {
      InitializeComponent();
    }
    
    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
      getServerLicenses();
      getStandAloneLicenses();
    }

    private void btnCheckOut_Click(object sender, RoutedEventArgs e)
    {
      _rmsInstance.VLSsetContactServer(License_Manager.Properties.Settings.Default.licenseServerAddress);
      uint cl_properties;
      // The default commuter duration from settings is cast to int and passed by ref for every
      // selected feature.
      int der_hours = (int)License_Manager.Properties.Settings.Default.defaultCommuterDuration;
      int reserved = 0;
      Object pID = null;
      foreach ( licenseInformation  li in gridServerLicenses.SelectedItems)
      {
        // Reset on each pass because the call takes it by ref and may overwrite it.
        cl_properties = 1;
        try
        {
          _rmsInstance.VLSgetAndInstallCommuterCode(li.featureName, li.featureVersion, ref cl_properties, ref der_hours, ref reserved, "Check out from DrameLia License Administrator", ref pID);
        }
        catch(SentinelRMSCore.RMSException.RMSLicenseCoreException ex)
        {
          // The failure is shown and the loop goes on with the next feature. "UNKNOWN" in the
          // message is replaced by the feature, so a failure on feature A version 1.0 reads "A
          // 1.0".
          Utils.DisplayErrorMessage(ex.getErrorMessage().Replace("UNKNOWN", li.featureName + " " + li.featureVersion) );
        }
      }
      // Re-reading both grids lets a checked-out feature appear among the commuted ones.
      getServerLicenses();
      getStandAloneLicenses();
    }

    private void btnCheckIn_Click(object sender, RoutedEventArgs e)
    {
      // Check-in uses the "NO-NET" contact server, not the configured address. It stays set until
      // the next check-out sets the address again.
      _rmsInstance.VLSsetContactServer("NO-NET");
      foreach ( licenseInformation  li in gridCommutedLicenses.SelectedItems)
      {
        try
        {
          _rmsInstance.VLSuninstallAndReturnCommuterCode(li.featureName, li.featureVersion, "Check in from DrameLia License Administrator");
        }
        catch(SentinelRMSCore.RMSException.RMSLicenseCoreException ex)
        {
          Utils.DisplayErrorMessage(ex.getErrorMessage().Replace("UNKNOWN", li.featureName + " " + li.featureVersion));
        }

      }


      getServerLicenses();
      getStandAloneLicenses();
    }

    private void btnRefresh_Click(object sender, RoutedEventArgs e)
    {
      getServerLicenses();
      getStandAloneLicenses();
    }
    /// <summary>
    /// The server's features, or null when they cannot be read.
    /// </summary>
    private List<licenseInformation> getFeatures()
    {
      List<licenseInformation> features = null;
      try
      {
        features = Utils.getFeatures();
      }
      catch (SentinelRMSCore.RMSException.RMSLicenseCoreException rmsEx)
      {
        uint errorCode = rmsEx.getErrorCode();
        // Code 10 is swallowed without a message, and the method then returns null.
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
      return features;
    }
    private void getServerLicenses()
    {
      List<licenseInformation> features = getFeatures();

      // On a null or empty listing the grid keeps its previous ItemsSource and selection.
      if (features != null && features.Count > 0)
      {
        // The view filters the list in place, so only commuter-capable features show.
        System.Windows.Data.ListCollectionView serverView = new System.Windows.Data.ListCollectionView(features);
        serverView.Filter = filterCommuterLicense;
        gridServerLicenses.ItemsSource = serverView;
        gridServerLicenses.UnselectAll();
      }

    }
    private void getStandAloneLicenses()
    {
      List<licenseInformation> features = getFeatures();
      if (features != null && features.Count > 0)
      {
        ListCollectionView commutedView = new ListCollectionView(features);
        // The same kind of listing, filtered instead to features already commuted.
        commutedView.Filter = filterCommutedLicense;
        gridCommutedLicenses.ItemsSource = commutedView;
        gridCommutedLicenses.UnselectAll();
      }
    }

    private bool filterCommuterLicense(object filter)
    {
      licenseInformation li = filter as licenseInformation;
       return li.isCommuterLicense; 
    }
    private bool filterCommutedLicense(object filter)
    {
      licenseInformation li = filter as licenseInformation;
      return li.isCommutedLicense; 
    }

    private void gridServerLicenses_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
      if (gridServerLicenses.SelectedItems.Count > 0)
      {
        btnCheckOut.IsEnabled = true;
        // Clearing the other grid raises its SelectionChanged, which disables that grid's button.
        gridCommutedLicenses.UnselectAll();
      }
      else
      {
        btnCheckOut.IsEnabled = false;
      }

    }

    private void gridCommutedLicenses_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
      if (gridCommutedLicenses.SelectedItems.Count > 0)
      {
        btnCheckIn.IsEnabled = true;
        gridServerLicenses.UnselectAll();
      }
      else
      {
        btnCheckIn.IsEnabled = false;
      }

    }

    private void UserControl_Unloaded(object sender, RoutedEventArgs e)
    {
      _rmsInstance.VLScleanup();
    }
  }
}
