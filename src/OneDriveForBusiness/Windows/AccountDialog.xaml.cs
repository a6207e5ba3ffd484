using OneDriveForBusiness.Authentication;
using System.Windows;

namespace OneDriveForBusiness.Windows
{
    /// <summary>
    /// Interaction logic for AccountDialog.xaml
    /// </summary>
    internal partial class AccountDialog : Window
    {
        private readonly AuthenticationManager _authManager;

        public AccountDialog(AuthenticationManager authManager)
        {
            _authManager = authManager;
            InitializeComponent();
            UsernameLabel.Text = PreferencesManager.Prefs.UserEmail;
        }

        private void SignOutButtonClicked(object sender, RoutedEventArgs e)
        {
            PreferencesManager.Reset();
            DialogResult = true;
            _authManager.SignOut();            
        }
    }
}
