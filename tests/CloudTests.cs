using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Bravibex.Data;
using Bravibex.Security;
using Xunit;

namespace Bravibex.Tests
{
    /// <summary>
    /// Each test starts its own NodeStub server, and xUnit calls Dispose after every test, so the
    /// server stops even when an assertion fails.
    /// </summary>
    public class CloudTests : IDisposable
    {
        public class DeviceRecord
        {
            public string SerialNumber { get; set; }
            public string ArticleNumber { get; set; }
            public string Firmware { get; set; }
        }

        private static readonly IdpConfig config = new IdpConfig("en", "Production", "ate", "ate-secret", "http://127.0.0.1/signin-oidc",
            "authorization_code", "refresh_token", "openid offline_access", "code", "form_post");

        private NodeStub server;

        private void Serve(int expiresIn = 3600)
        {
            // The users file, the port and expiresIn are passed to the script in that order.
            server = new NodeStub("cloud-server.js", port => $"cloud-users.json {port} {expiresIn}");
        }

        private IdentityProvider Provider(string password = "operator-password")
        {
            return new IdentityProvider(server.Url, "operator", password, config);
        }

        public void Dispose()
        {
            server?.Dispose();
        }

        [Fact]
        public void SignInGivesValidTokensWithTheIssuedRoles()
        {
            Serve();
            IdentityProvider idp = Provider();
            Assert.True(idp.GetTokens());
            Assert.True(idp.Tokens.IsValid);
            Assert.False(idp.Tokens.IsExpired);
            Assert.Equal(new List<string> { "Production", "Service" }, idp.Tokens.Roles);
            Assert.Contains("\"alg\":\"HS256\"", idp.Tokens.AccessTokenHeader);
            Assert.Contains("\"iss\":\"" + server.Url + "\"", idp.Tokens.AccessTokenBody);
            // This user's name puts base64url's '_' into the token body.
            IdentityProvider zoe = new IdentityProvider(server.Url, "zoë", "zoe-password", config);
            Assert.True(zoe.GetTokens());
            Assert.Equal(new List<string> { "Production" }, zoe.Tokens.Roles);
        }

        [Fact]
        public void ASingleRoleWrittenAsPlainTextIsRead()
        {
            string body = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"sub\":\"operator\",\"role\":\"Production\"}"));
            // Only the body matters here. Its padding is trimmed because JWT segments carry none.
            // The role is a plain string rather than an array.
            IdpTokens tokens = new IdpTokens("", "e30." + body.TrimEnd('=') + ".c2ln", "3600", "Bearer", "", "");
            Assert.Equal(new List<string> { "Production" }, tokens.Roles);
        }

        [Fact]
        public void SignInWithAWrongPasswordFails()
        {
            Serve();
            IdentityProvider idp = Provider("wrong");
            Assert.False(idp.GetTokens());
            Assert.False(idp.Tokens.IsValid);
        }

        [Fact]
        public void RefreshGivesNewTokens()
        {
            Serve();
            IdentityProvider idp = Provider();
            Assert.True(idp.GetTokens());
            string first = idp.Tokens.AccessToken;
            Assert.True(idp.RefreshTokens());
            Assert.NotEqual(first, idp.Tokens.AccessToken);
            Assert.True(idp.Tokens.IsValid);
            Assert.False(idp.RefreshTokens("unknown"));
        }

        [Fact]
        public void AutoRefreshRenewsTheTokensBeforeTheyExpire()
        {
            // Tokens live 12 seconds. The refresh must come after 5 and before they expire at 12,
            // well inside the 20 second pump limit.
            Serve(12);
            IdentityProvider idp = Provider();
            Assert.True(idp.GetTokens());
            string first = idp.Tokens.AccessToken;
            Stopwatch watch = Stopwatch.StartNew();
            idp.AutoRefresh = true;
            UI.Pump(() => idp.Tokens.AccessToken != first, 20000);
            Assert.InRange(watch.Elapsed.TotalSeconds, 5, 12);
            Assert.True(idp.Tokens.IsValid);
            idp.AutoRefresh = false;
        }

        [Fact]
        public void DeviceDataIsWrittenAndReadBack()
        {
            Serve();
            DynamoDataBase database = new DynamoDataBase(server.Url, new IdpCredentials(server.Url, "operator", "operator-password"), config);
            Assert.True(database.IsAvailable);
            // The same serial number with another article number adds a second record instead of
            // replacing the first, as the reads below show.
            Assert.True(database.WriteData("devices", new DeviceRecord { SerialNumber = "SN1", ArticleNumber = "A1", Firmware = "1.0" }));
            Assert.True(database.WriteData("devices", new DeviceRecord { SerialNumber = "SN1", ArticleNumber = "A2", Firmware = "2.0" }));

            Assert.Contains("\"Firmware\":\"1.0\"", database.ReadData("devices", "SN1", "A1"));
            // Reading by serial alone returns every record of it; the list is compared in order,
            // A1's record first.
            Assert.Equal(new[] { "1.0", "2.0" }, database.ReadData<DeviceRecord>("devices", "SN1").ConvertAll(x => x.Firmware));
            Assert.Equal("2.0", database.ReadData<DeviceRecord>("devices", "SN1", "A2").Firmware);
            // An unknown serial gives an empty list, not null.
            Assert.Empty(database.ReadData<DeviceRecord>("devices", "SN9"));

            IdentityProvider idp = Provider();
            Assert.True(idp.GetTokens());
            // A database built on a signed-in IdentityProvider must read the same data as one
            // built on credentials.
            Assert.Equal("1.0", new DynamoDataBase(server.Url, idp).ReadData<DeviceRecord>("devices", "SN1", "A1").Firmware);

            server.Dispose();
            // After the server stops, IsAvailable must turn false rather than throw.
            Assert.False(database.IsAvailable);
        }

        [Fact]
        public void WritingWithoutValidTokensIsRefused()
        {
            Serve();
            DynamoDataBase database = new DynamoDataBase(server.Url, Provider("wrong"));
            // A provider with the wrong password never holds valid tokens, so the write must fail.
            Assert.False(database.WriteData("devices", new DeviceRecord { SerialNumber = "SN1", ArticleNumber = "A1" }));
        }
    }
}
