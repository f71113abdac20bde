using System.Windows;

namespace License_Manager
{
    /// <summary>
    /// Interaction logic for AddLicenseStrings.xaml
    /// </summary>
    public partial class AddLicenseStrings : Window
    {
        /// <summary>
        /// The text as entered when OK was clicked, or empty when the window was cancelled or closed.
        /// </summary>
        public string licStrings = "";

        public AddLicenseStrings()
        {
            InitializeComponent();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            licStrings = txtLicStrings.Text;
            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            licStrings = "";
            DialogResult = false;
        }
    }
}
