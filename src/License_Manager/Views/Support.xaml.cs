using System.Reflection;
using System.Windows.Controls;

namespace License_Manager.Views
{
    /// <summary>
    /// Interaction logic for Support.xaml
    /// </summary>
    public partial class Support : UserControl
    {
        public Support()
        {
            Utils.LogMessage("Screen: Support");

            InitializeComponent();

            txtVersion.Text = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            txtSupportContact.Text = "support@licensing.example";
            txtLogFile.Text = System.IO.Path.Combine(Utils.GetLogDirectory(), "LicenseAdminLog.txt");
        }
    }
}
