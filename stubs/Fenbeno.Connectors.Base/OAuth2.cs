// Stand-in for the analytics host SDK: the OAuth2 config file and a client that gives the access
// token, refreshing it at the config's token URL (refresh_token grant) when it is missing or expired.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Fenbeno.Connectors.Base.OAuth2
{
    public class OAuth2Config
    {
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string TokenUrl { get; set; }
    }

    public static class OAuth2ClientBuilder
    {
        public static OAuth2Config Parse(string path) => JsonConvert.DeserializeObject<OAuth2Config>(File.ReadAllText(path));

        public static Func<string, string, object> GetOAuth2ClientBuilder(string path, string accessToken, string refreshToken, DateTime expireAt)
        {
            return (clientId, clientSecret) =>
            {
                var config = Parse(path);
                config.ClientId = clientId;
                config.ClientSecret = clientSecret;
                return CreateOAuth2Client(config, accessToken, refreshToken, expireAt);
            };
        }

        public static object CreateOAuth2Client(OAuth2Config config, string accessToken, string refreshToken, DateTime expireAt)
        {
            return new RestOAuth2Client(config, accessToken, refreshToken, expireAt);
        }
    }

    public class RestOAuth2Client
    {
        private readonly OAuth2Config config;
        private string accessToken;
        private string refreshToken;
        private DateTime expireAt;

        public RestOAuth2Client(OAuth2Config config, string accessToken, string refreshToken, DateTime expireAt)
        {
            this.config = config;
            this.accessToken = accessToken;
            this.refreshToken = refreshToken;
            this.expireAt = expireAt;
        }

        /// <summary>
        /// An expiry left at default(DateTime) is unknown and does not count as expired.
        /// </summary>
        public string AccessToken
        {
            get
            {
                if (string.IsNullOrEmpty(accessToken) || (expireAt != default(DateTime) && expireAt <= DateTime.Now))
                {
                    Refresh();
                }
                return accessToken;
            }
        }

        private void Refresh()
        {
            using (var client = new WebClient())
            {
                var form = new NameValueCollection
                {
                    { "grant_type", "refresh_token" },
                    { "refresh_token", refreshToken },
                    { "client_id", config.ClientId },
                    { "client_secret", config.ClientSecret }
                };
                var answer = JObject.Parse(Encoding.UTF8.GetString(client.UploadValues(config.TokenUrl, form)));
                accessToken = (string)answer["access_token"];
                refreshToken = (string)answer["refresh_token"] ?? refreshToken;
                expireAt = DateTime.Now.AddSeconds((double?)answer["expires_in"] ?? 3600);
            }
        }
    }
}
