/*
 * Lists every feature on the license server in one unfiltered grid. The list is read only when
 * Refresh is clicked. Read errors are shown unless they carry code 10 or status 210010.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using SentinelRMSCore;
using SentinelRMSInit;


namespace License_Manager.Views
{
  public partial class statusLicServer : System.Windows.Controls.UserControl
  {
    private RMSDKCore _rmsInstance = new RMSDKCore();

    public statusLicServer()
    {
      Utils.LogMessage("Screen: Status (LicServer)");
      this.InitializeComponent();
    }

    private void btnRefresh_Click(object sender, RoutedEventArgs e)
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
      // When the read fails, the grid keeps its last listing. An empty list still replaces it.
      if (features != null)
      {
        ListCollectionView featuresView = new ListCollectionView(features);
        gridFeatures.ItemsSource = featuresView;
      }
    }
  }
}
