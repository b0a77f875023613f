/*
 * Maps the token endpoint's snake_case JSON names onto properties, using Newtonsoft JsonProperty
 * attributes.
 */
using Newtonsoft.Json;

namespace Flash.NorvoLio.Client.Dtos
{
    /// <summary>
    /// The token endpoint's answer (OAuth 2.0 token response).
    /// </summary>
    public class TokenResponse
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }

        /// <summary>
        /// The token's lifetime in seconds, counted from when it was issued.
        /// </summary>
        [JsonProperty("expires_in")]
        public int ExpiresIn { get; set; }

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }

        [JsonProperty("scope")]
        public string Scope { get; set; }

        [JsonProperty("token_type")]
        public string TokenType { get; set; }
    }
}
