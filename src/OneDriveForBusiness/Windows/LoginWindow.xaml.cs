/*
 * Shows the sign-in page in a browser and, when the browser is sent to the redirect URL, captures
 * the authorization code and closes. AuthorizationCode stays null if no code is found.
 */
using System.Windows;
using System.Web;
using OneDriveForBusiness.Utilities;

namespace OneDriveForBusiness.Windows
{
    public partial class LoginWindow
    {
        public string AuthorizationCode
        {
            get;
            private set;
        }

        public LoginWindow()
        {
            Title = Properties.Resources.LoginWindowTitle;
            InitializeComponent();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Browser.Navigate(Endpoints.LoginUrl);
        }

        private void OnNavigating(object sender, System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            var redirUrl = e.Uri.ToString();
            if (redirUrl.StartsWith(Constants.RedirectUrl))
            {
                var query = HttpUtility.ParseQueryString(redirUrl);
                // The whole URL is parsed, so the first key includes the address and '?code'. For
                // a redirect shaped RedirectUrl?code=V&..., this key gives V.
                AuthorizationCode = query[Constants.RedirectUrl + "?code"];
                Close();
            }
        }
    }
}
