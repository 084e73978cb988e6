/*
 * Holds a token set returned by an identity provider and answers questions about it: remaining
 * lifetime, the decoded parts of the access token, its roles, and whether the provider reports it
 * active. Lifetime is measured from when the object was constructed, not from any time inside the
 * token. The part getters split the token on dots and return an empty string when it is not three
 * segments or fails to decode. IsValid and Roles build on the body getter, so a token with no
 * readable body counts as invalid and roleless.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using RestSharp.Authenticators;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace Bravibex.Security
{
    public class IdpTokens
    {
        public string IdToken { get; private set; } = "";
        public string AccessToken { get; private set; } = "";
        public string TokenType { get; private set; } = "";
        public string RefreshToken { get; private set; } = "";
        public string Scope { get; private set; } = "";

        private DateTime _creationTime;
        /// <summary>
        /// Lifetime in seconds as parsed from the expires-in string; stays 0 when that string is
        /// not an integer.
        /// </summary>
        private int _validityTime;
        // The identity provider that issued the tokens; IsValid asks it.
        private string _url;

        public IdpTokens()
        {
            IdToken = "";
            AccessToken = "";
            TokenType = "";
            RefreshToken = "";
            Scope = "";
            // An empty token set gets zero lifetime, so it reports as expired at once.
            _creationTime = DateTime.Now;
            _validityTime = 0;
        }

        public IdpTokens(
            string idToken,
            string accessToken,
            string expiresIn,
            string tokenType,
            string refreschToken,
            string scope,
            string url = ""
        )
        {
            IdToken = idToken;
            AccessToken = accessToken;
            TokenType = tokenType;
            RefreshToken = refreschToken;
            Scope = scope;
            _url = url;

            _creationTime = DateTime.Now;
            // TryParse sets _validityTime to 0 on failure, e.g. a null or "abc" expires-in yields
            // an already expired token.
            int.TryParse(expiresIn, out _validityTime);
        }

        public int ExpiresIn
        {
            get
            {
                // Counts down to one second before the stated lifetime ends and clamps at zero:
                // with expires-in 3600, 100 seconds after construction this gives about 3499.
                TimeSpan duration = _creationTime.AddSeconds(_validityTime - 1) - DateTime.Now;
                int val = (int)duration.TotalSeconds;
                return (val > 0 ? val : 0);
            }
        }

        public bool IsExpired
        {
            get
            {
                return ExpiresIn == 0;
            }
        }

        public string AccessTokenHeader
        {
            get
            {
                try
                {
                    string[] tokenParts = AccessToken.Split('.');
                    if (tokenParts.Length == 3)
                    {
                        // Converts the Base64url alphabet back to standard Base64 so
                        // Convert.FromBase64String accepts it.
                        var tokenHeaderBase64 = tokenParts[0].Replace('-', '+').Replace('_', '/'); // Segment1

                        // Restores the Base64 padding that JWT segments drop: a 10-character
                        // segment gets two '=' signs, an 8-character one gets none.
                        tokenHeaderBase64 = tokenHeaderBase64 + new string('=', (4 - tokenHeaderBase64.Length % 4) % 4);

                        return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(tokenHeaderBase64));
                    }
                    else
                    {
                        return "";
                    }
                }
                catch
                {
                    return "";
                }
            }
        }

        public string AccessTokenBody
        {
            get
            {
                try
                {
                    string[] tokenParts = AccessToken.Split('.');
                    if (tokenParts.Length == 3)
                    {
                        var tokenBodyBase64 = tokenParts[1].Replace('-', '+').Replace('_', '/'); // Segment2

                        // Same padding and decoding as the header; a malformed segment throws and
                        // the catch turns it into an empty string.
                        tokenBodyBase64 = tokenBodyBase64 + new string('=', (4 - tokenBodyBase64.Length % 4) % 4);

                        return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(tokenBodyBase64));
                    }
                    else
                    {
                        return "";
                    }
                }
                catch
                {
                    return "";
                }
            }
        }

        public string AccessTokenSignature
        {
            get
            {
                try
                {
                    string[] tokenParts = AccessToken.Split('.');
                    if (tokenParts.Length == 3)
                    {
                        // The signature is returned in its encoded form, without decoding.
                        return tokenParts[2]; // Segment3
                    }
                    else
                    {
                        return "";
                    }
                }
                catch
                {
                    return "";
                }
            }
        }

        public bool IsValid
        {
            get
            {
                if (AccessTokenBody != "")
                {
                    try
                    {
                        // Parsing the body first means a body that is not JSON lands in the catch
                        // and the token counts as invalid without any request being sent.
                        dynamic parsed = JsonConvert.DeserializeObject<dynamic>(AccessTokenBody);

                        // Asked at the provider that issued the tokens, never at the issuer that
                        // the unverified token body names.
                        var client = new RestClient(_url);
                        var request = new RestRequest("connect/introspect", Method.POST);
                        request.AddParameter("token", AccessToken, ParameterType.GetOrPost);
                        client.Authenticator = new HttpBasicAuthenticator("introspection", "<INTROSPECTION_SECRET>");
                        // Every read of IsValid sends a fresh request; no result is kept between
                        // reads.
                        var response = client.Execute(request);
                        client.Authenticator = null;
                        // Only an OK reply is read; any other status falls through to return
                        // false, and a reply without a boolean active field throws into the catch.
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            parsed = JsonConvert.DeserializeObject<dynamic>(response.Content);
                            return (bool)parsed.GetValue("active");
                        }
                    }
                    catch
                    {
                        return false;
                    }
                }

                return false;
            }
        }

        public List<string> Roles
        {
            get
            {
                List<string> ret = new List<string>();

                if (AccessTokenBody != "")
                {
                    try
                    {
                        dynamic parsed = JsonConvert.DeserializeObject<dynamic>(AccessTokenBody);

                        // A single role may be written as a plain string instead of an array.
                        if (parsed.role is JValue)
                        {
                            ret.Add((string)parsed.role);
                        }
                        else
                        {
                            // A missing role claim is null and not a JValue, so this loop throws
                            // and the catch returns the still-empty list.
                            foreach (dynamic r in parsed.role)
                            {
                                ret.Add(r.Value);
                            }
                        }
                    }
                    catch
                    {
                        return ret;
                    }
                }
                return ret;
            }
        }
    }
}
