// Stands in for the Auth0 exceptions that the sign-in code catches.
using System;
using System.Net;

namespace Auth0.Core.Exceptions
{
    public class ErrorApiException : Exception
    {
        public ErrorApiException(HttpStatusCode statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; }
    }

    /// <summary>
    /// Only Reset is kept here, while the Auth0 RateLimit also carries Limit and Remaining.
    /// </summary>
    public class RateLimit
    {
        public DateTimeOffset? Reset { get; set; }
    }

    public class RateLimitApiException : ErrorApiException
    {
        public RateLimitApiException(RateLimit rateLimit) : base((HttpStatusCode)429, "Rate limit exceeded")
        {
            RateLimit = rateLimit;
        }

        public RateLimit RateLimit { get; }
    }
}

namespace Auth0.AuthenticationApi.Tokens
{
    public class IdTokenValidationException : Exception
    {
        public IdTokenValidationException(string message) : base(message)
        {
        }
    }
}
