/*
 * Plain data holders for identity-provider access: a set of credentials with its endpoint, and a
 * set of client settings; neither type validates or transforms what it stores.
 */
namespace Bravibex.Security
{
    public class IdpCredentials
    {
        public string Url { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// Leaves all three properties null, since they have no initializers.
        /// </summary>
        public IdpCredentials() { }

        public IdpCredentials(string url, string username, string password)
        {
            Url = url;
            Username = username;
            Password = password;
        }
    }

    public class IdpConfig
    {
        /// <summary>
        /// Every setting starts as an empty string, so an object built with the parameterless
        /// constructor returns no nulls until a caller assigns one.
        /// </summary>
        public string BravibexCulture { get; set; } = "";
        public string CustomerType { get; set; } = "";
        public string ClientId { get; set; } = "";
        public string ClientSecret { get; set; } = "";
        public string RedirectUri { get; set; } = "";
        public string GrantTypeCode { get; set; } = "";
        public string GrantTypeToken { get; set; } = "";
        public string Scope { get; set; } = "";
        public string ResponseType { get; set; } = "";
        public string ResponseMode { get; set; } = "";

        public IdpConfig() { }

        /// <summary>
        /// Assigns each argument as given, so a null passed here replaces the empty-string default.
        /// </summary>
        public IdpConfig(
            string bravibexCulture,
            string customerType,
            string clientId,
            string clientSecret,
            string redirectUri,
            string grantTypeCode,
            string grantTypeToken,
            string scope,
            string responseType,
            string responseMode
        )
        {
            BravibexCulture = bravibexCulture;
            CustomerType = customerType;
            ClientId = clientId;
            ClientSecret = clientSecret;
            RedirectUri = redirectUri;
            GrantTypeCode = grantTypeCode;
            GrantTypeToken = grantTypeToken;
            Scope = scope;
            ResponseType = responseType;
            ResponseMode = responseMode;
        }
    }
}
