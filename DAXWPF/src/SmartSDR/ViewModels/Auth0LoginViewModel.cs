/*
 * Drives sign-in, sign-up, password reset and sign-out against the Auth0Client, and exposes
 * messages and commands for the view to bind. The three network commands can run only while the
 * network monitor (_smartSdrNetwork) reports internet access, and their CanExecute is re-raised
 * when that changes. Init decrypts a refresh token kept in user settings and tries to renew the
 * session with it. Login tries a token refresh first, falls back to email and password, and then
 * stores the new refresh token. IsUserLoggedIn is recomputed from whether the client holds a
 * refresh token, after each flow and whenever the client reports a RefreshToken change.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;

using AsyncAwaitBestPractices.MVVM;

using Auth0.AuthenticationApi.Tokens;
using Auth0.Core.Exceptions;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Util;

namespace SmartSDR.ViewModels
{
    public class Auth0LoginViewModel : ObservableObject
    {
        /// <summary>
        /// EnableLoginButton starts from the monitor's current IsInternetAvailable, so the commands
        /// have a state before the first change event arrives.
        /// </summary>
        public Auth0LoginViewModel(Auth0Client auth0Client)
        {
            Auth0Client = auth0Client;

            _smartSdrNetwork.PropertyChanged += _smartSDRNetwork_PropertyChanged;
            _enableLoginButton = _smartSdrNetwork.IsInternetAvailable;

            Auth0Client.PropertyChanged += _auth0ClientPropertyChanged;
        }

        public Auth0Client Auth0Client { get; }

        private string _loginErrorMessage = string.Empty;

        public string LoginErrorMessage
        {
            get => _loginErrorMessage;
            set => SetProperty(ref _loginErrorMessage, value);
        }

        private string _signupErrorMessage = string.Empty;

        public string SignupErrorMessage
        {
            get => _signupErrorMessage;
            set => SetProperty(ref _signupErrorMessage, value);
        }

        private string _forgotPasswordMessage = string.Empty;

        public string ForgotPasswordMessage
        {
            get => _forgotPasswordMessage;
            set => SetProperty(ref _forgotPasswordMessage, value);
        }

        private string _username = string.Empty;
        public string Username
        {
            get => _username;
            set => SetProperty(ref _username, value);
        }

        /// <summary>
        /// Colour for ForgotPasswordMessage: red for a validation or request failure, white on
        /// success.
        /// </summary>
        private Brush _forgotPasswordMessageColor = Brushes.Green;
        public Brush ForgotPasswordMessageColor
        {
            get => _forgotPasswordMessageColor;
            set => SetProperty(ref _forgotPasswordMessageColor, value);
        }

        /// <summary>
        /// Login Button Command
        /// </summary>
        public AsyncCommand<object> LoginCommand
        {
            get
            {
                // Created on first read and cached. The parameter must be the view's PasswordBox,
                // from which the password is read; any other parameter makes the command do
                // nothing. CanExecute follows EnableLoginButton.
                return _loginCommand ??= new AsyncCommand<object>(
                    async (param) =>
                    {
                        if (param is PasswordBox passwordBox)
                        {
                            try
                            {
                                // Exceptions thrown by Login, including those from the password
                                // login, are handled by the filtered catches below; a successful
                                // call clears any earlier error.
                                await Login(passwordBox.Password);
                                LoginErrorMessage = string.Empty;
                            }
                            catch (ErrorApiException err) when (err.StatusCode == HttpStatusCode.Forbidden)
                            {
                                // A 403 from the authentication API is reported as wrong
                                // credentials.
                                LoginErrorMessage = "Email or password is incorrect";
                            }
                            catch (IdTokenValidationException ex) when (ex.Message.IndexOf("Expiration Time", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                // most common cause is a clock/time mismatch on the PC
                                LoginErrorMessage = "Connection validation failed. Check PC time settings.";
                            }
                            catch (Exception)
                            {
                                //catch-all catch
                                LoginErrorMessage = "Error contacting authentication server";
                            }

                            // The box is cleared after success and after every failure, through
                            // its Dispatcher so the clear runs on the box's UI thread.
                            await passwordBox.Dispatcher.BeginInvoke(passwordBox.Clear);
                        }
                    },
                    (_) => EnableLoginButton);
            }
            set
            {
                _loginCommand = value;
            }
        }

        /// <summary>
        /// Forgot Password Command
        /// </summary>
        public AsyncCommand<object> ForgotPasswordCommand
        {
            get
            {
                // An empty Username returns with no message. Otherwise the address must match
                // _emailAddressRegex before the request is sent, and each outcome sets both the
                // message and its colour.
                return _forgotPasswordCommand ??= new AsyncCommand<object>(
                    async (param) =>
                    {
                        if (string.IsNullOrEmpty(Username))
                        {
                            return; // user likely did a second pswd reset
                        }
                        else if (!_emailAddressRegex.IsMatch(Username))
                        {
                            ForgotPasswordMessageColor = Brushes.Red;
                            ForgotPasswordMessage = "Please enter a valid Email address";
                            return;
                        }

                        try
                        {
                            // Any exception from the request shows a generic red failure and skips
                            // the success message.
                            await Auth0Client.ForgotPassword(Username);
                        }
                        catch (Exception)
                        {
                            ForgotPasswordMessageColor = Brushes.Red;
                            ForgotPasswordMessage = "Forgotten password request failed.";
                            return;
                        }

                        ForgotPasswordMessageColor = Brushes.White;
                        ForgotPasswordMessage = "An Email has been sent with further instructions on how to reset your password";
                    },
                    (_) => EnableLoginButton);
            }
            set
            {
                _forgotPasswordCommand = value;
            }
        }

        /// <summary>
        /// ClearErrorFields Command
        /// </summary>
        public RelayCommand<object> ClearErrorFieldsCommand
        {
            get
            {
                // Always executable. It also clears Username, so a later ForgotPasswordCommand
                // returns without a message until a new address is entered.
                return _clearErrorFieldsCommand ??= new RelayCommand<object>(
                    (param) =>
                    {
                        SignupErrorMessage = string.Empty;
                        ForgotPasswordMessage = string.Empty;
                        LoginErrorMessage = string.Empty;
                        Username = string.Empty;
                    },
                    (_) => true);
            }
            set
            {
                _clearErrorFieldsCommand = value;
            }
        }

        /// <summary>
        /// Signup Command
        /// </summary>
        public AsyncCommand<object> SignupCommand
        {
            get
            {
                return _signupCommand ??= new AsyncCommand<object>(
                    async (param) =>
                    {
                        // Finds the repeat box by layout: the parameter box's parent must be a
                        // Grid inside a StackPanel whose fourth child (index 3) is the second
                        // PasswordBox. If any step of that chain does not match, the command
                        // silently does nothing.
                        if (param is PasswordBox P1 && P1.Parent is Grid G1 && G1.Parent is StackPanel S1 && S1.Children[3] is PasswordBox P2)
                        {
                            try
                            {
                                // A password mismatch is reported by Signup through
                                // SignupErrorMessage, while an exception from the server call is
                                // shown through LoginErrorMessage below.
                                await Signup(Username, P1.Password, P2.Password);
                                LoginErrorMessage = string.Empty;
                            }
                            catch (Exception)
                            {   //catch-all catch
                                LoginErrorMessage = "Error contacting authentication server";
                            }

                            // Both boxes are cleared whatever the outcome.
                            await P1.Dispatcher.BeginInvoke(P1.Clear);
                            await P2.Dispatcher.BeginInvoke(P2.Clear);
                        }
                    },
                    (_) => EnableLoginButton);
            }
            set
            {
                _signupCommand = value;
            }
        }

        public async Task Init()
        {
            _smartSdrNetwork.Initialize();

            // An empty result, meaning no saved token or one that cannot be decrypted, skips the
            // refresh but still updates the logged-in state.
            var refreshToken = GetSavedRefreshToken();
            try
            {
                if (!string.IsNullOrEmpty(refreshToken))
                {
                    await Auth0Client.RefreshIdTokenWithRefreshToken(refreshToken);
                }
            }
            catch (Exception)
            {
                // On failure the method returns before UpdateLoggedInState, so IsUserLoggedIn
                // keeps its previous value.
                return; // we were probably just offline, so no biggie
            }

            UpdateLoggedInState();
        }

        /// <summary>
        /// Only RefreshToken changes raised by an Auth0Client recompute the logged-in state; all
        /// other events are ignored.
        /// </summary>
        private void _auth0ClientPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is not SmartSDR.Auth0Client)
            {
                return;
            }

            if (e.PropertyName == "RefreshToken")
            {
                UpdateLoggedInState();
            }
        }
        #region Event Handlers

        /// <summary>
        /// The field is created by its initializer, so the fallback to sender matters only if the
        /// field were null. When IsInternetAvailable changes, the backing field is written directly
        /// and the notification raised by hand. Then each command that has already been created
        /// re-evaluates CanExecute; commands not yet requested are null and are skipped.
        /// </summary>
        private void _smartSDRNetwork_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            _smartSdrNetwork ??= sender as SmartSDRNetwork ?? _smartSdrNetwork;
            if (_smartSdrNetwork is null)
            {// we still did not get a valid instance of SmartSDRNetwork 
                return;
            }

            if (e.PropertyName == "IsInternetAvailable")
            {
                _enableLoginButton = _smartSdrNetwork.IsInternetAvailable;
                OnPropertyChanged("EnableLoginButton");
                _loginCommand?.RaiseCanExecuteChanged();
                _forgotPasswordCommand?.RaiseCanExecuteChanged();
                _signupCommand?.RaiseCanExecuteChanged();
            }
        }
        #endregion

        #region Private Fields     

        private SmartSDRNetwork _smartSdrNetwork = new();
        
        /// <summary>
        /// Reverses SaveRefreshToken: it Base64-decodes the setting, decrypts it with DPAPI for the
        /// current Windows user and reads the bytes as ASCII. Any failure, such as an empty or
        /// malformed setting or data protected under another user, returns an empty string, which
        /// Init treats as no token.
        /// </summary>
        private static string GetSavedRefreshToken()
        {
            try
            {
                return Encoding.ASCII.GetString(ProtectedData.Unprotect(Convert.FromBase64String(Settings.Default.RefreshToken), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Encrypts the client's current refresh token with DPAPI for the current user and stores
        /// it Base64-encoded. If encoding or protection throws, for example because RefreshToken is
        /// null, the setting is blanked instead. Either way the settings are saved, so after Logout
        /// the stored value follows whatever token the client then holds.
        /// </summary>
        private void SaveRefreshToken()
        {
            try
            {
                Settings.Default.RefreshToken = Convert.ToBase64String(ProtectedData.Protect(Encoding.ASCII.GetBytes(Auth0Client.RefreshToken), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception)
            {
                Settings.Default.RefreshToken = string.Empty;
            }

            Settings.Default.Save();
        }

        private bool _isUserLoggedIn;

        public bool IsUserLoggedIn
        {
            get => _isUserLoggedIn;
            private set => SetProperty(ref _isUserLoggedIn, value);
        }

        /// <summary>
        /// Mirrors internet availability and serves as CanExecute for the login, forgot-password
        /// and sign-up commands.
        /// </summary>
        private bool _enableLoginButton;

        public bool EnableLoginButton
        {
            get => _enableLoginButton;
            set => SetProperty(ref _enableLoginButton, value);
        }

        private AsyncCommand<object> _loginCommand;
        private AsyncCommand<object> _forgotPasswordCommand;
        private RelayCommand<object> _clearErrorFieldsCommand;
        private AsyncCommand<object> _signupCommand;
        #endregion

        #region Private Methods
        /// <summary>
        /// Log the user in.  Update state
        /// </summary>
        /// <param name="password"></param>
        /// <returns></returns>
        public async Task Login(string password)
        {
            // first see if there is a refresh token saved and use that
            try
            {
                // A refresh with the client's current tokens is tried first. If it yields an
                // IdToken, the password is not used and no new token is saved. Failures of this
                // step are swallowed so the password login still runs.
                await Auth0Client.RefreshIdToken();
                if (!string.IsNullOrEmpty(Auth0Client.IdToken))
                {
                    UpdateLoggedInState();
                    return;
                }
            }
            catch (Exception)
            {
                // we likely failed to retrieve the token because it was not present or was expired, 
                // so eat this exception
            }

            // Exceptions here are not caught and reach LoginCommand's filters. SaveRefreshToken
            // and UpdateLoggedInState therefore run only after a successful password login.
            await Auth0Client.LoginAsync(Username, password);

            SaveRefreshToken();

            UpdateLoggedInState();
        }

        /// <summary>
        /// Sign up a new user with the password typed twice
        /// </summary>
        public async Task Signup(string email, string password, string passwordRepeat)
        {
            // Plain ordinal comparison; on a mismatch no request is sent.
            if (password != passwordRepeat)
            {
                SignupErrorMessage = "Passwords do not match";
                return;
            }

            // Exceptions propagate to SignupCommand, and SignupErrorMessage is cleared only after
            // success.
            await Auth0Client.Signup(email, password);

            SignupErrorMessage = string.Empty;
        }

        /// <summary>
        /// Log the user out
        /// </summary>
        /// <returns></returns>
        public async Task Logout()
        {
            try
            {
                await Auth0Client.Logout();
            }
            catch (Exception)
            {
                // likely is here due to offline status, eat the exception
            }

            // clear the username
            Username = string.Empty;

            // Runs even when the server logout failed.
            SaveRefreshToken();
            UpdateLoggedInState();
        }

        /// <summary>
        /// Set the IsUserLoggedIn flag
        /// </summary>
        public void UpdateLoggedInState()
        {
            // Logged in means the client holds a non-empty refresh token; the IdToken is not
            // consulted.
            IsUserLoggedIn = !string.IsNullOrEmpty(Auth0Client.RefreshToken);
        }
        #endregion

        #region REGEX
        private static Regex _emailAddressRegex = new(@"^(?!\.)(""([^""\r\\]|\\[""\r\\])*""|" + @"([-a-z0-9!#$%&'*+/=?^_`{|}~]|(?<!\.)\.)*)(?<!\.)" + "@[a-z0-9][\\w\\.-]*[a-z0-9]\\.[a-z][a-z\\.]*[a-z]$", RegexOptions.IgnoreCase);
        #endregion



    }
}
