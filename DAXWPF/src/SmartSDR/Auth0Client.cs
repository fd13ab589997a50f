using Auth0.AuthenticationApi;
using Auth0.AuthenticationApi.Models;
using Auth0.Core.Exceptions;
using AsyncAwaitBestPractices.MVVM;
using CommunityToolkit.Mvvm.ComponentModel;
using Jose;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Util;

namespace SmartSDR
{
    public class Auth0Client : ObservableObject
    {
        static readonly TimeSpan RateLimitFallbackWindow = TimeSpan.FromSeconds(60);

        public Auth0Client(string domain, string clientId)
        {
            this._clientId = clientId;
            // The trailing slash keeps relative endpoint paths under the domain root.
            _auth0Client = new AuthenticationApiClient(new Uri($"https://{domain}/"));

            _idToken = String.Empty;
            _refreshToken = String.Empty;
            _rateLimitJitter = new Random();
            _refreshGate = new SemaphoreSlim(1, 1);
        }

        public string IdToken
        {
            get => _idToken;
            private set
            {
                // PictureUrl is decoded from IdToken, so it is raised only when the token actually
                // changes.
                if (SetProperty(ref _idToken, value))
                {
                    OnPropertyChanged(nameof(PictureUrl));
                }
            }
        }

        public string RefreshToken
        {
            get => _refreshToken;
            private set => SetProperty(ref _refreshToken, value);
        }

        public async Task LoginAsync(string userName, string password)
        {
            // Every call to the auth server in this class gets a 5-second budget. A timeout
            // surfaces as OperationCanceledException.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5.0)))
            {
                try
                {
                    var resourceOwnerRequest = new ResourceOwnerTokenRequest()
                    {
                        ClientId = _clientId,
                        Username = userName,
                        Password = password,
                        Scope = "openid profile offline_access"
                    };

                    var result = await _auth0Client.GetTokenAsync(resourceOwnerRequest, cts.Token);

                    IdToken = result.IdToken;
                    RefreshToken = result.RefreshToken;
                    return;
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
            }
        }

        public async Task RefreshIdToken()
        {
            // This check runs outside the gate. It throws rather than waiting when no refresh
            // token was ever set.
            if (string.IsNullOrEmpty(RefreshToken))
            {
                throw new InvalidStateException("No refresh token set");
            }

            await _refreshGate.WaitAsync();

            try
            {
                // Re-check inside the semaphore — another caller may have
                // refreshed while we were waiting.
                if (IdTokenExpiration - DateTime.UtcNow > TimeSpan.FromSeconds(10))
                {
                    return;
                }

                // Honor a previous rate-limit: if we're still in the back-off
                // window, refuse this call with the captured exception so the
                // server-supplied X-RateLimit values are visible to the caller.
                if (_refreshBlockedUntilUtc.HasValue && _refreshBlockedUntilUtc.Value > DateTimeOffset.UtcNow)
                {
                    // This rethrows the stored instance, so its stack trace is replaced with this
                    // call's.
                    throw _activeRateLimit!;
                }

                // Cleared before the network call, so a later failure records a fresh window.
                _activeRateLimit = null;
                _refreshBlockedUntilUtc = null;

                try
                {
                    using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5.0)))
                    {
                        var refreshTokenRequest = new RefreshTokenRequest()
                        {
                            ClientId = _clientId,
                            RefreshToken = RefreshToken,
                            Scope = "openid profile"
                        };

                        // Only IdToken is replaced. The stored refresh token is kept as is.
                        var result = await _auth0Client.GetTokenAsync(refreshTokenRequest, cts.Token);

                        IdToken = result.IdToken;
                        return;
                    }
                }
                catch (OperationCanceledException)
                {
                    // 5-second timeout — Auth0 didn't respond in time.
                    // Re-throw so the caller's existing handler runs.
                    throw;
                }
                catch (HttpRequestException)
                {
                    // Network unreachable (no DNS, no route, host down). Re-
                    // throw so callers' offline-mode handlers run.
                    throw;
                }
                catch (RateLimitApiException rateLimitEx)
                {
                    // Back off until the auth server tells us when it is safe
                    // to retry. Without a server-supplied reset time, fall back
                    // to a fixed window plus jitter so a fleet of clients of the
                    // same Auth0 application don't all retry at exactly the same
                    // instant.
                    // Stash the exception so the early bail-out above can
                    // surface its server-supplied X-RateLimit-Reset etc. to
                    // later callers within the back-off window.
                    var jitter = _rateLimitJitter.Next(0, (int)(RateLimitFallbackWindow.TotalMilliseconds / 2));
                    _refreshBlockedUntilUtc = rateLimitEx.RateLimit.Reset
                        ?? (DateTimeOffset.UtcNow + RateLimitFallbackWindow + TimeSpan.FromMilliseconds(jitter));
                    _activeRateLimit = rateLimitEx;
                    throw;
                }
                catch (ErrorApiException)
                {
                    // 4xx response that isn't a rate limit — the refresh
                    // token is rejected, expired, revoked, or the client is
                    // unauthorised. Clear locals and rethrow so the caller
                    // can prompt for credentials.
                    IdToken = String.Empty;
                    RefreshToken = String.Empty;
                    throw;
                }
                catch (Exception)
                {
                    // Some other unexpected failure — clear auth state and
                    // re-throw. Caller decides how to surface.
                    IdToken = String.Empty;
                    RefreshToken = String.Empty;
                    throw;
                }
            }
            finally
            {
                _refreshGate.Release();
            }
        }

        /// <summary>
        /// Null when there is no token or it cannot be decoded.
        /// </summary>
        public String PictureUrl => DecodePayload(IdToken)?.picture;

        /// <summary>
        /// Property names match the JWT claim names, which is what the payload deserialisation maps
        /// on.
        /// </summary>
        struct AuthToken
        {
            public string email { get; set; }
            public string sub { get; set; }
            public string picture { get; set; }
            public double? exp { get; set; }
        }

        private AuthToken? DecodePayload(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                return null;
            }

            try
            {
                // Any parse failure yields null instead of throwing.
                return Jose.JWT.Payload<AuthToken>(token);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A missing exp becomes 0, the Unix epoch. A fractional exp is truncated, so 100.9 is
        /// treated as 100.
        /// </summary>
        private DateTime IdTokenExpiration => DateTimeOffset.FromUnixTimeSeconds(
            (long)Math.Truncate(this.DecodePayload(IdToken)?.exp ?? 0)).DateTime;

        /// <summary>
        /// True at the exact expiry instant, and also when there is no token.
        /// </summary>
        public bool IsIdTokenExpired => DateTime.Compare(DateTime.Now.ToUniversalTime(), IdTokenExpiration) >= 0;

        public async Task RefreshIdTokenWithRefreshToken(string refreshToken)
        {
            // Set first so RefreshIdToken's precondition passes. Setting it also raises
            // PropertyChanged for listeners.
            this.RefreshToken = refreshToken;

            await RefreshIdToken();
        }

        private async Task RevokeRefreshToken()
        {
            if (string.IsNullOrEmpty(RefreshToken))
            {
                return;
            }

            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5.0)))
            {
                await this._auth0Client.RevokeRefreshTokenAsync(new RevokeRefreshTokenRequest()
                {
                    ClientId = _clientId,
                    RefreshToken = RefreshToken,
                }, cts.Token);
                // Cleared only after the revoke succeeds. On failure or timeout the token stays
                // set and the exception propagates.
                RefreshToken = String.Empty;
            }
        }

        public async Task Logout()
        {
            // If the revoke throws, IdToken is not cleared either.
            await RevokeRefreshToken();

            IdToken = String.Empty;
        }

        public async Task ForgotPassword(string email)
        {
            using(var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5.0)))
            {
                await this._auth0Client.ChangePasswordAsync(new ChangePasswordRequest()
                {
                    ClientId = _clientId,
                    Email = email,
                    Connection = "Username-Password-Authentication"
                }, cts.Token);
            }
        }

        public async Task Signup(string email, string password)
        {
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5.0)))
            {
                await this._auth0Client.SignupUserAsync(new SignupUserRequest()
                {
                    ClientId = _clientId,
                    Connection = "Username-Password-Authentication",
                    Email = email,
                    Password = password
                }, cts.Token);
            }
        }
        private string _clientId;
        private readonly AuthenticationApiClient _auth0Client;
        private string _idToken;
        private string _refreshToken;

        /// <summary>
        /// The most recent <see cref="RateLimitApiException"/> raised by
        /// <see cref="RefreshIdToken"/>. Retained while the back-off window is
        /// active so callers within that window can still inspect the latest
        /// X-RateLimit-* header values.
        /// </summary>
        private RateLimitApiException? _activeRateLimit;

        /// <summary>
        /// Earliest time at which a refresh call is allowed to hit Auth0 after
        /// a rate-limit response. Calls before this time bail early without a
        /// network round-trip. Cleared when the next refresh attempt starts.
        /// </summary>
        private DateTimeOffset? _refreshBlockedUntilUtc;

        private readonly Random _rateLimitJitter;

        /// <summary>
        /// Serialises <see cref="RefreshIdToken"/> so concurrent callers don't
        /// burst Auth0 with parallel refresh requests. The first caller does
        /// the refresh; subsequent callers wait, then re-check
        /// <see cref="IdTokenExpiration"/> and return early if the token is
        /// already fresh.
        /// </summary>
        private readonly SemaphoreSlim _refreshGate;
    }
}
