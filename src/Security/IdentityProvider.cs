/*
 * Signs a user in against an identity server by scraping its login page, posting the credentials
 * and exchanging the returned code at connect/token. It then refreshes the tokens on request or on
 * a timer. All steps of a sign-in share one RestClient, whose cookie container carries the login
 * session from the first GET to the token request, so they must run in order on that client. A
 * failing step yields a new IdpTokens instead of an exception, and the instance methods keep their
 * stored tokens unless the result reports IsValid.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RestSharp;
using System.Timers;
using System.Net;

namespace Bravibex.Security
{
	public class IdentityProvider
	{
		// Datentypen

		public delegate void RefreshTokensEventHandler(RefreshTokensEventArgs args);
		public class RefreshTokensEventArgs : EventArgs
		{
			public IdpTokens Tokens;

			public RefreshTokensEventArgs(IdpTokens tokens)
			{
				Tokens = tokens;
			}
		}

		private class Token
		{		
			public string Id_token { get; set; } = "";
			public string Access_token { get; set; } = "";
			public string Expires_in { get; set; } = "";
			public string Token_type { get; set; } = "";
			public string Refresh_token { get; set; } = "";
			public string Scope { get; set; } = "";
		}

		// Variablen

		private RestClient _client;

		private IdpCredentials _credentials;
		private IdpConfig _config;
		private IdpTokens _tokens;
		public IdpTokens Tokens
		{
			get
			{
				return _tokens;
			}
		}
		public bool IsAvailable
		{
			get
			{
				return Available(_client);
			}
		}

		/// <summary>
		/// Both values are seconds. Tokens living longer than 10 seconds are refreshed 5 seconds
		/// before expiry; shorter ones are refreshed every 10 seconds.
		/// </summary>
		private uint _minRefreshIntervall = 10;
		private uint _estimatedRefreshTime = 5;
		private bool _autoRefresh;
		public bool AutoRefresh
		{
			get { return _autoRefresh; }
			set
			{
				// Acting only on a change keeps the Elapsed handler from being attached twice or
				// removed when absent.
				if (value != _autoRefresh)
				{
					_autoRefresh = value;
					SetAutoRefresh(_autoRefresh);
				}
            }
		}
		private void SetAutoRefresh(bool enable)
		{
			if (enable)
			{
				_timer.Elapsed += Timer_AutoRefresh;
				if (_tokens.ExpiresIn > _minRefreshIntervall)
				{
					// For ExpiresIn 3600 the timer fires after (3600 - 5) * 1000 = 3,595,000 ms.
					_timer.Interval = (_tokens.ExpiresIn - _estimatedRefreshTime) * 1000;
				} 
				else
                {
					_timer.Interval = _minRefreshIntervall * 1000;
                }
				_timer.Start();
			}
			else
			{
				_timer.Stop();
				_timer.Elapsed -= Timer_AutoRefresh;
			}
		}
		public event RefreshTokensEventHandler RefreshTokensEvent;

		// Konstruktoren

		public IdentityProvider(IdpCredentials credentials, IdpConfig config)
		{
			_config = config;

			_credentials = credentials;
			_tokens = new IdpTokens();

			// The cookie container keeps the login session between the requests that GetTokens
			// makes.
			_client = new RestClient(credentials.Url);
			_client.CookieContainer = new CookieContainer();

			_timer = new System.Timers.Timer();
			_autoRefresh = false;
		}
		public IdentityProvider(string url, string username, string password, IdpConfig config)
		{
			_config = config;

			_credentials = new IdpCredentials(url, username, password);
			_tokens = new IdpTokens();

			_client = new RestClient(_credentials.Url);
			_client.CookieContainer = new CookieContainer();

			_timer = new System.Timers.Timer();
			_autoRefresh = false;
		}

		// Public Methoden

		public bool GetTokens()
		{
			return GetTokens(_credentials);
		}
		public bool GetTokens(string username, string password)
		{
			var credentials = new IdpCredentials(_credentials.Url, username, password);
			return GetTokens(credentials);
		}
		public bool GetTokens(IdpCredentials credentials)
		{
			var tokens = GetTokens(_client, credentials, _config);
			if (!tokens.IsValid)
			{
				return false;
			}

			// Tokens and credentials are replaced only on success. A failed attempt keeps the old
			// ones, and a later auto-refresh falls back to the credentials that last worked.
			_tokens = tokens;
			_credentials = credentials;

			if (RefreshTokensEvent != null)
            {
				// Handlers run synchronously on the calling thread, which during auto-refresh is
				// the timer's thread pool thread.
				RefreshTokensEvent(new RefreshTokensEventArgs(_tokens));
            }

			return true;
		}
		public bool RefreshTokens()
		{
			return RefreshTokens(_tokens.RefreshToken);
		}
		public bool RefreshTokens(string refreshToken)
		{
			var tokens = RefreshTokens(_client, refreshToken, _config);
			if (!tokens.IsValid)
			{
				return false;
			}

			_tokens = tokens;

			if (RefreshTokensEvent != null)
			{
				RefreshTokensEvent(new RefreshTokensEventArgs(_tokens));
			}

			return true;
		}

		// Public Statische Methoden

		public static bool Available(string url)
		{
			var client = new RestClient(url);
			return Available(client);
		}
		public static IdpTokens GetTokens(IdpCredentials credentials, IdpConfig config)
		{
			var client = new RestClient(credentials.Url);
			client.CookieContainer = new CookieContainer();

			return GetTokens(client, credentials, config);
		}
		public static IdpTokens RefreshTokens(string url, string refreshToken, IdpConfig config)
		{
			var client = new RestClient(url);
			return RefreshTokens(client, refreshToken, config);
		}

		// Int. statische Methoden

		private static bool Available(RestClient client)
		{
			bool connected = false;

			// The GET runs on the thread pool while this thread polls every 200 ms for up to 2.5
			// s. Any response with a status, even an error page, counts as reachable. A request
			// still running at the timeout is left running and reports false.
			Task timeout = Task.Delay(2500);
			Task testConnection = Task.Run(() =>
			{ 
				var resp = client.Execute(new RestRequest() { Method = Method.GET });
				if (resp.StatusCode != 0)
				{
					connected = true;
				}
			});

			while (!testConnection.IsCompleted && !timeout.IsCompleted)
			{
				Thread.Sleep(200);
			}

			return connected;
		}

		private static IdpTokens RefreshTokens(RestClient client, string refreshToken, IdpConfig config)
		{
			var req = new RestRequest("connect/token", Method.POST);
			req.AddParameter("grant_type", config.GrantTypeToken, ParameterType.GetOrPost);
			req.AddParameter("refresh_token", refreshToken, ParameterType.GetOrPost);
			req.AddParameter("client_id", config.ClientId, ParameterType.GetOrPost);
			req.AddParameter("client_secret", config.ClientSecret, ParameterType.GetOrPost);
			req.AddParameter("redirect_uri", config.RedirectUri, ParameterType.GetOrPost);

			var resp = client.Execute(req);
			if (resp.StatusCode == HttpStatusCode.OK)
			{
				try
				{
					// Newtonsoft matches JSON names such as access_token to the Token properties
					// ignoring case. A null or malformed body throws and becomes empty tokens.
					return TokenToIdpToken(JsonConvert.DeserializeObject<Token>(resp.Content), client);
				}
				catch
				{
					return new IdpTokens();
				}
			}

			return new IdpTokens();
		}
		private static string GetVerificationToken(RestClient client)
		{
			var restRequest = new RestRequest("Account/Login", Method.GET);

			var response = client.Execute(restRequest);
			if (response.StatusCode == HttpStatusCode.OK)
			{
				try
				{
					string text = response.Content;
					// Cuts from the first __RequestVerificationToken to the next "form", drops the
					// last six characters and keeps what follows the last quote. If a marker is
					// missing, IndexOf gives -1, Remove throws and an empty string is returned.
					text = text.Remove(0, text.IndexOf("__RequestVerificationToken"));
					text = text.Remove(text.IndexOf("form"));
					text = text.Remove(text.Length - 6);
					return text.Remove(0, text.LastIndexOf("\"") + 1);
				}
				catch
				{
					return "";
				}
			}

			return "";
		}
		private static string GetCodeByVerificationToken(RestClient client, IdpCredentials credentials, IdpConfig config, string requestVerificationToken)
		{
			var restRequest = new RestRequest("Account/Login", Method.POST);
			// This ReturnUrl points the login at the authorize callback; the code is then scraped
			// from the response to the login post.
			var signin = "/connect/authorize/callback?client_id=" + config.ClientId +
						"&redirect_uri=" + config.RedirectUri +
						"&scope=" + config.Scope +
						"&response_type=" + config.ResponseType +
						"&response_mode=" + config.ResponseMode +
						"&nonce=" + GenerateNonce(12);

			restRequest.AddParameter("CustomerType", config.CustomerType, ParameterType.GetOrPost);
			restRequest.AddParameter("ClientID", config.ClientId, ParameterType.GetOrPost);
			restRequest.AddParameter("button", "login", ParameterType.GetOrPost);
			restRequest.AddParameter("ReturnUrl", signin, ParameterType.GetOrPost);
			restRequest.AddParameter("BRAVIBEXCulture", config.BravibexCulture, ParameterType.GetOrPost);
			restRequest.AddParameter("Username", credentials.Username, ParameterType.GetOrPost);
			restRequest.AddParameter("Password", credentials.Password, ParameterType.GetOrPost);
			restRequest.AddParameter("__RequestVerificationToken", requestVerificationToken, ParameterType.GetOrPost);

			var response = client.Execute(restRequest);
			if (response.StatusCode == HttpStatusCode.OK)
			{
				try
				{
					string result = response.Content;
					// Keeps the text after the first "value" and two more characters, ending two
					// characters before the next slash. A missing marker throws and yields an
					// empty code, which GetTokenByCode still sends.
					result = result.Remove(0, result.IndexOf("value"));
					result = result.Remove(0, 7);
					return result.Remove(result.IndexOf("/") - 2);
				}
				catch
				{
					return "";
				}
			}

			return "";
		}
		private static IdpTokens GetTokenByCode(RestClient client, IdpConfig config, string code)
		{
			var req = new RestRequest("connect/token", Method.POST);
			req.AddParameter("grant_type", config.GrantTypeCode, ParameterType.GetOrPost);
			req.AddParameter("code", code, ParameterType.GetOrPost);
			req.AddParameter("client_id", config.ClientId, ParameterType.GetOrPost);
			req.AddParameter("client_secret", config.ClientSecret, ParameterType.GetOrPost);
			req.AddParameter("redirect_uri", config.RedirectUri, ParameterType.GetOrPost);

			var resp = client.Execute(req);
			if (resp.StatusCode == HttpStatusCode.OK)
			{
				try
				{
					return TokenToIdpToken(JsonConvert.DeserializeObject<Token>(resp.Content), client);
				}
				catch(Exception)
				{
					return new IdpTokens();
				}
			}

			return new IdpTokens();
		}
		private static IdpTokens GetTokens(RestClient client, IdpCredentials credentials, IdpConfig config)
		{
			// The verification token and the cookies from this GET go with the form post, whose
			// scraped code the last request exchanges for tokens.
			string requestVerificationToken = GetVerificationToken(client);
			string code = GetCodeByVerificationToken(client, credentials, config, requestVerificationToken);
			return GetTokenByCode(client, config, code);
		}
		private static string GenerateNonce(int length)
		{
			string all = "abcdefghijklmnopqrstuvwxyz0123456789";
			// Math.Max keeps a negative length from failing the allocation, and the loop then adds
			// nothing. Each byte picks a character by remainder: byte 200 gives 200 % 36 = 20, the
			// letter u.
			var randomBytes = new byte[Math.Max(length, 0)];
			using (var random = new System.Security.Cryptography.RNGCryptoServiceProvider())
			{
				random.GetBytes(randomBytes);
			}
			string nonce = "";

			for (int i = 0; i < length; i++)
			{
				nonce += all[randomBytes[i] % all.Length];
			}

			return nonce;
		}
		private static IdpTokens TokenToIdpToken(Token token, RestClient client)
		{
			// The client's base URL is stored alongside the token values.
			return new IdpTokens(token.Id_token, token.Access_token, token.Expires_in, token.Token_type, token.Refresh_token, token.Scope, client.BaseUrl.ToString());
		}

		private System.Timers.Timer _timer;
		private void Timer_AutoRefresh(Object sender, ElapsedEventArgs e)
		{
            // Stopping first keeps a slow refresh or sign-in from overlapping the next tick. The
            // interval is then recomputed from the current tokens and the timer restarted, even if
            // both attempts failed.
            _timer.Stop();
            // A failed refresh falls back to a full sign-in with the stored credentials.
            if (!RefreshTokens())
			{
				GetTokens();
			}
			if (_tokens.ExpiresIn > _minRefreshIntervall)
			{

				_timer.Interval = (_tokens.ExpiresIn - _estimatedRefreshTime) * 1000;
			}
			else
			{
				_timer.Interval = _minRefreshIntervall * 1000;
			}
            _timer.Start();
		}
	}
}
