/*
 * Gets a Microsoft access token for a server and uses it to sign that server in. CheckTokenAsync
 * takes a sign-in app from the static Applications map and stores the access token in Token.
 * SignIn_OnClick then passes that token to SignInServer on a worker thread. SignInServer swaps the
 * servers cache's credential provider for one returning this token, refreshes the server's token
 * and restores the old provider. Success goes back one page; any failure shows the Failed text.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using MelriVik.Libraries.Logger;
using Microsoft.Identity.Client;

namespace MelriVik.GoCurrent.Client.Wizard.LoginView
{
    /// <summary>
    /// Microsoft sign-in for one server: silent from the accounts already signed in, else
    /// interactive. The sign-in apps are kept per client id and authority, so a later call for the
    /// same server signs in silently.
    /// </summary>
    public partial class LoginPage : Page
    {
        /// <summary>
        /// Static, so every LoginPage shares one app per client id and authority pair.
        /// </summary>
        private static readonly ConcurrentDictionary<string, IPublicClientApplication> Applications = new();
        private readonly LoginViewModel _viewModel;

        public string Token { get; private set; }

        public LoginPage(LoginViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = viewModel;
        }

        public async Task<bool> CheckTokenAsync()
        {
            // The key joins both values with a bar, so client c with authority a gives the key
            // c|a.
            var application = Applications.GetOrAdd(_viewModel.MicrosoftClientId + "|" + _viewModel.MicrosoftAuthorityEndpoint,
                _ => PublicClientApplicationBuilder.Create(_viewModel.MicrosoftClientId)
                    .WithAuthority(_viewModel.MicrosoftAuthorityEndpoint)
                    .WithDefaultRedirectUri()
                    .Build());
            var scopes = new[] { _viewModel.MicrosoftClientId + "/.default" };

            try
            {
                // With no cached account this is null, and the silent call then throws
                // MsalUiRequiredException, which leads to the interactive sign-in.
                var account = (await application.GetAccountsAsync()).FirstOrDefault();
                AuthenticationResult result;
                try
                {
                    result = await application.AcquireTokenSilent(scopes, account).ExecuteAsync();
                }
                catch (MsalUiRequiredException)
                {
                    // Parents the sign-in window to the main window.
                    result = await application.AcquireTokenInteractive(scopes)
                        .WithParentActivityOrWindow(new WindowInteropHelper(Application.Current.MainWindow).Handle)
                        .ExecuteAsync();
                }

                Token = result.AccessToken;
                return true;
            }
            catch (MsalException e)
            {
                // Any MSAL failure, including a cancelled interactive sign-in, is logged and
                // reported as false, leaving Token as it was.
                Log.Instance.Error(e);
                return false;
            }
        }

        private async void SignIn_OnClick(object sender, RoutedEventArgs e)
        {
            // The server sign-in runs only when a token was obtained, and it runs off the UI
            // thread.
            if (await CheckTokenAsync() && await Task.Run(() => SignInServer(Token)))
            {
                NavigationService?.GoBack();
                return;
            }
            Failed.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Signs the server in with the Microsoft token, so the servers cache holds the server's
        /// token and the request that needed the sign-in succeeds when it is made again.
        /// </summary>
        private bool SignInServer(string microsoftToken)
        {
            var serversCache = WizardService.Instance.ServersCache;
            var credentialProvider = serversCache.CredentialProvider;
            // While swapped, every credential request made through this cache returns this token,
            // whatever its arguments.
            serversCache.CredentialProvider = (clientId, authority, serverName, serverId) => microsoftToken;
            try
            {
                using var connectionBucket = serversCache.NewConnectionBucket();
                serversCache.UpdateToken(_viewModel.ServerId, connectionBucket);
                return true;
            }
            catch (Exception e)
            {
                Log.Instance.Error(e);
                return false;
            }
            finally
            {
                // Restored in finally, so the earlier provider comes back whether the update
                // succeeded or threw.
                serversCache.CredentialProvider = credentialProvider;
            }
        }
    }

    public class LoginViewModel
    {
        public string ServerName { get; set; }
        public Guid ServerId { get; set; }
        public string MicrosoftClientId { get; set; }
        public string MicrosoftAuthorityEndpoint { get; set; }
    }
}
