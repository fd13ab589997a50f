// Stands in for the Auth0 authentication request and response models.
namespace Auth0.AuthenticationApi.Models
{
    public class ResourceOwnerTokenRequest
    {
        public string ClientId { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Scope { get; set; }
    }

    public class RefreshTokenRequest
    {
        public string ClientId { get; set; }
        public string RefreshToken { get; set; }
        public string Scope { get; set; }
    }

    public class RevokeRefreshTokenRequest
    {
        public string ClientId { get; set; }
        public string RefreshToken { get; set; }
    }

    public class ChangePasswordRequest
    {
        public string ClientId { get; set; }
        public string Email { get; set; }
        public string Connection { get; set; }
    }

    public class SignupUserRequest
    {
        public string ClientId { get; set; }
        public string Connection { get; set; }
        public string Email { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// Only the id and refresh tokens are kept here, while the Auth0 response also carries the
    /// access token, its type and its expiry.
    /// </summary>
    public class AccessTokenResponse
    {
        public string IdToken { get; set; }
        public string RefreshToken { get; set; }
    }
}
