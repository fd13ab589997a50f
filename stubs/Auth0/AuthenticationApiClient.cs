// Stands in for the Auth0 authentication client: no sign-in service is reached, so every request is refused.
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Auth0.AuthenticationApi.Models;
using Auth0.Core.Exceptions;

namespace Auth0.AuthenticationApi
{
    public class AuthenticationApiClient
    {
        private readonly Uri _baseUri;

        public AuthenticationApiClient(Uri baseUri)
        {
            _baseUri = baseUri;
        }

        /// <summary>
        /// The request is never read here, whereas the Auth0 client sends it to the sign-in
        /// service.
        /// </summary>
        public Task<AccessTokenResponse> GetTokenAsync(ResourceOwnerTokenRequest request, CancellationToken cancellationToken = default) => Refuse<AccessTokenResponse>(cancellationToken);

        public Task<AccessTokenResponse> GetTokenAsync(RefreshTokenRequest request, CancellationToken cancellationToken = default) => Refuse<AccessTokenResponse>(cancellationToken);

        public Task RevokeRefreshTokenAsync(RevokeRefreshTokenRequest request, CancellationToken cancellationToken = default) => Refuse<object>(cancellationToken);

        public Task ChangePasswordAsync(ChangePasswordRequest request, CancellationToken cancellationToken = default) => Refuse<object>(cancellationToken);

        public Task SignupUserAsync(SignupUserRequest request, CancellationToken cancellationToken = default) => Refuse<object>(cancellationToken);

        // No account or token exists here: nobody is signed in and nothing is created.
        private Task<T> Refuse<T>(CancellationToken cancellationToken) =>
            cancellationToken.IsCancellationRequested ? Task.FromCanceled<T>(cancellationToken)
                : Task.FromException<T>(new ErrorApiException(HttpStatusCode.Forbidden, "No sign-in service at " + _baseUri));
    }
}
