/*
 * Checks that Products can be read with either a current access token or an expired one
 * accompanied by a refresh token. Opening without a client id or secret fails with an
 * ArgumentException naming the missing one.
 */
using System;
using Xunit;

namespace Fenbeno.Connectors.SelriTo.Tests
{
    public class OAuth2Tests
    {
        /// <summary>
        /// JSON fragment holding the client id and secret, spliced into each parameter set.
        /// </summary>
        private const string Client = "\"clientid\":\"sample-client\",\"clientsecret\":\"sample-secret\"";

        /// <summary>
        /// In the second case ExpireAt lies in the past and a refresh token is supplied; in both
        /// cases four Products records must end up stored.
        /// </summary>
        [Theory]
        [InlineData("{\"AccessToken\":\"sample-access-token\"," + Client + "}")]
        [InlineData("{\"AccessToken\":\"expired-token\",\"RefreshToken\":\"sample-refresh\",\"ExpireAt\":\"\\\"2000-01-01T00:00:00Z\\\"\"," + Client + "}")]
        public void RequestsCarryAValidAccessToken(string parameters)
        {
            using (TestEnvironment.OpenConnector(parameters))
            {
                Assert.Equal(4, TestEnvironment.Store.Count("Products"));
            }
        }

        [Fact]
        public void MissingClientIdOrSecretIsRefused()
        {
            Assert.Contains("ClientId", Assert.Throws<ArgumentException>(() => TestEnvironment.OpenConnector("{\"AccessToken\":\"sample-access-token\"}")).Message);
            Assert.Contains("ClientSecret", Assert.Throws<ArgumentException>(() => TestEnvironment.OpenConnector("{\"AccessToken\":\"sample-access-token\",\"clientid\":\"sample-client\"}")).Message);
        }
    }
}
