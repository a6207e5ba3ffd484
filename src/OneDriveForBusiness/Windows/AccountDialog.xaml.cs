/*
 * Shows the signed-in account's email and lets the user sign out. Signing out clears the saved
 * preferences, signs out through the shared AuthenticationManager, and closes with a true result,
 * which makes ShowAccountForm start a new sign-in.
 */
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

        private async void SignOutButtonClicked(object sender, RoutedEventArgs e)
        {
            PreferencesManager.Reset();
            await _authManager.SignOut(); // done before the account form signs in again
            DialogResult = true;
        }
    }
}
