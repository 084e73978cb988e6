using Bravibex.Net;
using Bravibex.Security;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;

namespace Bravibex.Data
{
	/// <summary>
	/// Class for connecting to Amazon DynamoDB
	/// </summary>
	public class DynamoDataBase
	{
		private HttpClient client;

		private IdentityProvider idp;

		/// <summary>
		/// Create a new DynamoDataBase instance with a custom IdentityProfile
		/// </summary>
		/// <param name="url">The URL of the reste backend that queries the data</param>
		/// <param name="idp">Custom IdentityProfile instance</param>
		public DynamoDataBase(string url, IdentityProvider idp)
		{
			// Subscribing to the refresh event keeps the client's Authorization header in step
			// with tokens renewed after construction.
			this.idp = idp;
			// The header is built from whatever tokens the provider holds now, so an expired token
			// is sent until the refresh handler replaces it.
			client = StartClient(url, idp.Tokens.TokenType, idp.Tokens.AccessToken);
			this.idp.RefreshTokensEvent += Idp_RefreshTokensEvent;
			this.idp.AutoRefresh = true;
			// Tokens are fetched only when already expired; a still valid token from the caller's
			// provider is reused as is.
			if (idp.Tokens.IsExpired) { idp.GetTokens(); }
		}

        /// <summary>
        /// Create a new DynamoDataBase instance with a default IdentityProvider by given IdpCredentials and IdpConfig
        /// </summary>
        /// <param name="url">The URL of the reste backend that queries the data</param>
        /// <param name="credentials">IdentityProviderCredentials</param>
        /// <param name="config">IdentityProviderConfiguration</param>
        public DynamoDataBase(string url, IdpCredentials credentials, IdpConfig config)
        {
            // The provider has not fetched tokens yet, so the header built below carries its
            // initial token values until the refresh event fires.
            idp = new IdentityProvider(credentials, config);
            client = StartClient(url, idp.Tokens.TokenType, idp.Tokens.AccessToken);
            this.idp.RefreshTokensEvent += Idp_RefreshTokensEvent;
            this.idp.AutoRefresh = true;
            // Unlike the other constructor, tokens are always requested here, which raises the
            // refresh event and rewrites the Authorization header.
            idp.GetTokens();
        }

        /// <summary>
        /// Checks if the REST backend is reachable
        /// </summary>
        public bool IsAvailable
		{
			get => client.IsAvailable;
		}
	
		/// <summary>
		/// Initialize the http connection
		/// </summary>
		/// <param name="url">The URL of the reste backend that queries the data</param>
		/// <param name="accessToken">JsonWebToken</param>
		/// <param name="tokenType">Token type, typically Bearer</param>
		/// <returns>HttpClient instance</returns>
		private HttpClient StartClient(string url, string tokenType, string accessToken)
		{
			// These headers are defaults for every request; only Authorization is replaced later
			// by the refresh handler.
			KeyValuePair<string, string>[] headers =
			{
					new KeyValuePair<string, string>("Authorization", $"{tokenType} {accessToken}"),
					new KeyValuePair<string, string>("Content-Type", "application/json"),
					new KeyValuePair<string, string>("Connection", "keep-alive"),
					new KeyValuePair<string, string>("Accept-Encoding", "gzip, deflate"),
					new KeyValuePair<string, string>("Cache-Control", "no-cache"),
					new KeyValuePair<string, string>("Host", "no-cache"),
					new KeyValuePair<string, string>("Host", new Uri(url).Host)
			};
			return new HttpClient(url, headers);
		}

		/// <summary>
		/// Writes data to the database
		/// </summary>
		/// <param name="path">API resource path in the dynamoDB backend</param>
		/// <param name="body">Data, which has to send to the DynamoDB backend</param>
		/// <returns>
		/// true if it was successfully written, false if not
		/// </returns>
		public bool WriteData(string path, object body)
		{
			// Only status 200 counts as success; any other code, including other 2xx codes,
			// returns false.
			if (client.SendRequest(path, body, RestSharp.Method.PUT).StatusCode == HttpStatusCode.OK)
				return true;
			else
				return false;
		}

		/// <summary>
		/// Reads data from the database
		/// </summary>
		/// <param name="path">API resource path in the dynamoDB backend</param>
		/// <param name="serialnumber">Serialnumber of the devices that needs data, if query type is just serialnumber</param>
		/// <returns>Data, which has to read from the DynamoDB backend as string</returns>
		public string ReadData(string path, string serialnumber)
		{
			// The serial number travels as a request parameter under the key "serialNumber", so
			// the backend must read that exact name.
			var body = new[]
			{
					new KeyValuePair<string, object>("serialNumber", serialnumber)
			};
			return client.SendRequest(path, body, RestSharp.Method.GET).Content;
		}

		/// <summary>
		/// Reads data from the database
		/// </summary>
		/// <param name="path">API resource path in the dynamoDB backend</param>
		/// <param name="serialnumber">Serialnumber of the devices that needs data, if query type is serialnumber and articlenumber</param>
		/// <param name="articlenumber">Articlenumber of the devices that needs data, f query type is serialnumber and articlenumber</param>
		/// <returns>Data, which has to read from the DynamoDB backend as string</returns>
		public string ReadData(string path, string serialnumber, string articlenumber)
		{
			var body = new[]
			{
					new KeyValuePair<string, object>("serialNumber", serialnumber),
					new KeyValuePair<string, object>("articleNumber", articlenumber)
			};
			return client.SendRequest(path, body, RestSharp.Method.GET).Content;
		}

		/// <summary>
		/// Reads data from the database and converts it into the specified type (class)
		/// </summary>
		/// <typeparam name="T">Class that must be returned</typeparam>
		/// <param name="path">API resource path in the dynamoDB backend</param>
		/// <param name="serialnumber">Serialnumber of the devices that needs data, if query type is serialnumber and articlenumber</param>
		/// <param name="articlenumber">Articlenumber of the devices that needs data, f query type is serialnumber and articlenumber</param>
		/// <returns>Data of the API resource (endpoint)</returns>
		public T ReadData<T>(string path, string serialnumber, string articlenumber)
		{
			// Any failure, from transport to malformed JSON, yields a default instance of T
			// instead of an exception, so callers cannot tell an error from an empty record.
			try
			{
				return JsonConvert.DeserializeObject<T>(ReadData(path, serialnumber, articlenumber));
			}
			catch
			{
				// T needs a public parameterless constructor; otherwise this call throws from
				// inside the catch.
				return Activator.CreateInstance<T>();
			}
		}

		/// <summary>
		/// Reads data from the database and converts it into the specified type (class) as a list
		/// </summary>
		/// <typeparam name="T">Class that must be returned</typeparam>
		/// <param name="path">API resource path in the dynamoDB backend</param>
		/// <param name="serialnumber">Serialnumber of the devices that needs data, if query type is just serialnumber</param>
		/// <returns>Data of the API resource (endpoint)</returns>
		public List<T> ReadData<T>(string path, string serialnumber)
		{
			// On any failure an empty list is returned, which looks the same as a serial with no
			// records.
			try
			{
				return JsonConvert.DeserializeObject<List<T>>(ReadData(path, serialnumber));
			}
			catch
			{
				return new List<T>();
			}
		}

		/// <summary>
		/// Only the Authorization header is passed, so the other default headers are expected to
		/// stay as set at start.
		/// </summary>
		private void Idp_RefreshTokensEvent(IdentityProvider.RefreshTokensEventArgs args)
		{
			KeyValuePair<string, string>[] headers =
			{
					new KeyValuePair<string, string>("Authorization", $"{args.Tokens.TokenType} {args.Tokens.AccessToken}")
			};
			client.UpdateDefaultHeader(headers);
		}
	}
}
