using Newtonsoft.Json;

namespace Flash.NorvoLio.Client.Dtos
{
    /// <summary>
    /// The outcome of a token request: a granted token, or the error the token endpoint (or the local login) gave.
    /// </summary>
    public abstract class TokenResult<T>
    {
        protected TokenResult(T value, IdentityError error)
        {
            Value = value;
            Error = error;
        }

        public T Value { get; }

        public IdentityError Error { get; }
    }

    public class TokenGrantedResult<T> : TokenResult<T>
    {
        public TokenGrantedResult(T value)
            : base(value, null)
        {
        }
    }

    public class AccessDeniedResult<T> : TokenResult<T>
    {
        public AccessDeniedResult(IdentityError error)
            : base(default, error)
        {
        }
    }

    public class UnexpectedErrorResult<T> : TokenResult<T>
    {
        public UnexpectedErrorResult(IdentityError error)
            : base(default, error)
        {
        }
    }

    /// <summary>
    /// OAuth 2.0 error response.
    /// </summary>
    public class IdentityError
    {
        [JsonProperty("error")]
        public string Error { get; set; }

        [JsonProperty("error_description")]
        public string ErrorDescription { get; set; }
    }

    /// <summary>
    /// Why access was denied.
    /// </summary>
    public enum ResultType
    {
        MasterGone,
        AccountLocked,
        InvalidCredentials
    }

    /// <summary>
    /// How long an account stays locked; sent as the error description of an AccountLocked result.
    /// </summary>
    public class LockDuration
    {
        public int Minutes { get; set; }

        public int Seconds { get; set; }
    }
}
