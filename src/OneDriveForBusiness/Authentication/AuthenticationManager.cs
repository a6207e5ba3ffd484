/*
 * Signs the user in through MSAL and hands out request helpers that carry the resulting access
 * token. The constructor builds a static public client app whose user token cache is persisted by
 * TokenCacheHelper. SignIn first tries a silent token for the first cached account and falls back
 * to an interactive account picker. On success it stores the token, authenticates the internal
 * helper with it, and fills in any missing user email and root folder id in the preferences.
 * GetAuthenticatedRequestHelper reads AccessToken, so it only yields a working helper after a
 * successful SignIn, and SignOut removes the first cached account and deletes the cache file.
 */
using Microsoft.Identity.Client;
using Newtonsoft.Json.Linq;
using OneDriveForBusiness.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TechSmith.ExtensibilityFramework.Plugins;

namespace OneDriveForBusiness.Authentication
{
    internal class AuthenticationManager : IDisposable
    {
        /// <summary>
        /// Static, so each new AuthenticationManager rebuilds and replaces the app that every
        /// instance and caller sees.
        /// </summary>
        public static IPublicClientApplication PublicClientApp { get; private set; }

        private readonly IPluginContext _context;
        public string AccessToken { get; private set; }

        /// <summary>
        /// Used only inside SignIn for the profile lookup, while _authenticatedRequestHelper is the
        /// one handed to callers.
        /// </summary>
        private readonly OutputWebUtils.RequestHelper _requestHelper = new OutputWebUtils.RequestHelper();
        private readonly OutputWebUtils.RequestHelper _authenticatedRequestHelper = new OutputWebUtils.RequestHelper();
        private readonly string[] _scopes = {"user.read"};

        /// <summary>
        /// Concatenated with LoginInstance into the authority passed to the builder.
        /// </summary>
        private const string Tenant = "common";
        private const string LoginInstance = "https://login.microsoftonline.com/";


        public AuthenticationManager(IPluginContext context)
        {
            _context = context;

            PublicClientApp = PublicClientApplicationBuilder.Create(Constants.ClientId)
                .WithAuthority(LoginInstance + Tenant, true)
                .WithRedirectUri(Constants.RedirectUrl)
                .Build();

            // Hooks the file-backed callbacks into the cache, though they do nothing until
            // TokenCacheHelper.SetCachePath has been given a directory.
            TokenCacheHelper.EnableSerialization(PublicClientApp.UserTokenCache);
        }

        public void Dispose()
        {
            _requestHelper?.Dispose();
            _authenticatedRequestHelper?.Dispose();
        }

        public async Task SignOut()
        {
            var accounts = await PublicClientApp.GetAccountsAsync();
            if (accounts.Any())
            {
                try
                {
                    // Only the first cached account is removed, and an MsalException is swallowed
                    // so the cache file is still deleted below.
                    await PublicClientApp.RemoveAsync(accounts.FirstOrDefault());
                }
                catch (MsalException)
                {
                }
            }

            // Deleting the file keeps the next BeforeAccess callback from reloading the removed
            // account's tokens from disk.
            TokenCacheHelper.ClearCache();
        }

        public string TokenInfoText;

        public async Task<bool> SignIn()
        {
            var app = PublicClientApp;
            TokenInfoText = string.Empty;

            IEnumerable<IAccount> accounts;
            IAccount firstAccount;

            try
            {
                // If the cached accounts cannot be read, sign-in fails at once without showing any
                // prompt.
                accounts = await app.GetAccountsAsync();
                firstAccount = accounts.FirstOrDefault();
            }
            catch (Exception)
            {
                return false;
            }


            AuthenticationResult authResult = null;
            try
            {
                // With no cached account, firstAccount is null and MSAL reports that as
                // MsalUiRequiredException, which sends control to the interactive branch.
                authResult = await app.AcquireTokenSilent(_scopes, firstAccount)
                    .ExecuteAsync();
            }
            catch (MsalUiRequiredException)
            {
                // A MsalUiRequiredException happened on AcquireTokenSilentAsync. This indicates you need to call AcquireTokenAsync to acquire a token
                try
                {
                    // The account picker is owned by the host window; if the user cancels or MSAL
                    // fails, authResult stays null and the method ends by returning false.
                    authResult = await app.AcquireTokenInteractive(_scopes)
                        .WithAccount(accounts.FirstOrDefault())
                        .WithParentActivityOrWindow(_context.GetParentWindowHwnd())
                        .WithPrompt(Microsoft.Identity.Client.Prompt.SelectAccount)
                        .ExecuteAsync();
                }
                catch (MsalException)
                {
                }
            }
            catch (Exception)
            {
                return false;
            }

            if (authResult != null)
            {
                // A result without a usable token counts as a failure even though MSAL returned
                // one.
                if (string.IsNullOrWhiteSpace(authResult.AccessToken))
                {
                    return false;
                }

                AccessToken = authResult.AccessToken;

                // now that we have our AccessToken, authenticate all requests with this token
                _requestHelper.AuthenticateRequests(AccessToken);

                // we need the user email. the AuthenticationResult return type only returns the name
                if (string.IsNullOrWhiteSpace(PreferencesManager.Prefs.UserEmail))
                {
                    try
                    {
                        // Runs only when no email is stored yet, so the profile request happens
                        // once per saved preferences. A response without a "mail" property makes
                        // the indexer return null, ToString throws, and sign-in reports false even
                        // though AccessToken is already set.
                        var graphResponse = await _requestHelper.SendGetRequestAsync(Endpoints.CurrentUserEndpoint);
                        PreferencesManager.Prefs.UserEmail = JObject.Parse(graphResponse)["mail"].ToString();
                        PreferencesManager.Write();
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }

                // also get root id
                if (string.IsNullOrWhiteSpace(PreferencesManager.Prefs.RootFolderId))
                {
                    try
                    {
                        var provider = new UserInfoProvider(this);
                        // The root folder id is cached the same way as the email, and a failure
                        // here also returns false after the token has been stored.
                        PreferencesManager.Prefs.RootFolderId = await provider.GetRootFolderIdAsync();
                        PreferencesManager.Write();
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }

        public OutputWebUtils.RequestHelper GetAuthenticatedRequestHelper()
        {
            // we need to use a different instance of request helper than the one used before signing on, otherwise requests fail
            _authenticatedRequestHelper.AuthenticateRequests(AccessToken);

            return _authenticatedRequestHelper;
        }
    }
}
