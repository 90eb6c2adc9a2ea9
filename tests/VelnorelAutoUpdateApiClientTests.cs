/*
 * Runs the client end to end against the server from StandInServer, which serves the token route
 * and the notification routes at one URI. The tests cover listing filtered by code and version,
 * per-license dismissal, the parameterless constructor reading encrypted appSettings, the identity
 * error on a wrong secret, and token renewal per instance. They share one server and its in-memory
 * dismissals, so only the dismissal test dismisses, under license ids that no other test lists.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Velnorel.AutoUpdate.ApiClient.Library.Constants;
using Velnorel.AutoUpdate.ApiClient.Net45;
using Xunit;

namespace Velnorel.AutoUpdate.ApiClient.Tests
{
    [Collection(nameof(StandInServer))]
    public class VelnorelAutoUpdateApiClientTests
    {
        // In stubs/AutoUpdateServer/notifications.json, notifications 1 (every version) and 2 are active for VNUP 2.1.0;
        // 3 belongs to another version, 4 to another code and 5 has ended.
        private const string ApplicationCode = "VNUP";
        private const string ApplicationVersionNumber = "2.1.0";

        private readonly StandInServer server;

        public VelnorelAutoUpdateApiClientTests(StandInServer server)
        {
            this.server = server;
        }

        /// <summary>
        /// Both service URIs point at the same server; the default secret is the one that server
        /// was started with.
        /// </summary>
        private static VelnorelAutoUpdateApiClient CreateClient(StandInServer server, string clientSecret = StandInServer.ClientSecret)
        {
            return new VelnorelAutoUpdateApiClient(ApiDefaults.GALRINORAutoUpdateClientId, clientSecret, server.Uri, server.Uri);
        }

        private static async Task<int[]> ActiveNotificationIds(VelnorelAutoUpdateApiClient client, string licenseUniqueId, string username = "alice")
        {
            var response = await client.GetActiveApplicationNotifications(ApplicationCode, licenseUniqueId, ApplicationVersionNumber, username);
            // Ids are sorted so assertions do not depend on the order the server returns them in.
            return response.Notifications.Select(n => n.NotificationId).OrderBy(id => id).ToArray();
        }

        [Fact]
        public async Task ListsExactlyTheActiveNotificationsOfThatCodeAndVersion()
        {
            var response = await CreateClient(server).GetActiveApplicationNotifications(ApplicationCode, "license-list", ApplicationVersionNumber, "alice");

            Assert.Equal(new[] { 1, 2 }, response.Notifications.Select(n => n.NotificationId).OrderBy(id => id));
            // Checking a title shows that fields beyond the id are mapped too.
            Assert.Equal("Version 2.2.0 is available", response.Notifications.Single(n => n.NotificationId == 2).Title);

            // A domain account name stays one path segment.
            Assert.Equal(new[] { 1, 2 }, await ActiveNotificationIds(CreateClient(server), "license-list", @"CORP\alice"));
        }

        [Fact]
        public async Task DismissedNotificationIsHiddenForThatLicenseOnlyAndCannotBeDismissedAgain()
        {
            var client = CreateClient(server);

            // The steps run in order: the later nulls rely on this dismissal having been recorded.
            var response = await client.DismissNotification(2, "license-dismiss", "alice");

            Assert.Equal(2, response.NotificationId);
            Assert.Equal(new[] { 1 }, await ActiveNotificationIds(client, "license-dismiss"));
            Assert.Equal(new[] { 1, 2 }, await ActiveNotificationIds(client, "license-other"));
            // A second dismissal within the server's dismissal period is answered NotFound, which
            // the client gives as null, as it does for the unknown id 99.
            Assert.Null(await client.DismissNotification(2, "license-dismiss", "alice"));
            Assert.Null(await client.DismissNotification(99, "license-dismiss", "alice"));
            // The username plays no part in that check, so another user name under the same
            // license can still dismiss notification 1.
            Assert.Equal(1, (await client.DismissNotification(1, "license-dismiss", @"CORP\alice")).NotificationId);
        }

        [Fact]
        public void DefaultConstructorReadsTheEncryptedAppSettingsAndFallsBackToApiDefaultsForABlankOne()
        {
            // The test's own config, with the settings added as a user adds them, becomes the config of a new application domain.
            var file = ConfigurationManager.OpenMappedExeConfiguration(
                new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile }, ConfigurationUserLevel.None);
            // Keys are added to a copy of the test's own configuration, saved as a separate file.
            var settings = file.AppSettings.Settings;
            // A blank client id falls back to ApiDefaults, which the stand-in accepts; the other three are encrypted.
            settings.Add("GALRINORAutoUpdateClientId", " ");
            settings.Add("GALRINORAutoUpdateClientSecret", Encrypt(StandInServer.ClientSecret));
            settings.Add("GALRINORCloudIdentityWebServicesUri", Encrypt(server.Uri.ToString()));
            settings.Add("GALRINORCloudAutoUpdateWebServicesUri", Encrypt(server.Uri.ToString()));
            var configFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "default-constructor.config");
            file.SaveAs(configFile, ConfigurationSaveMode.Modified);

            // ConfigurationManager reads appSettings from the configuration file of the current
            // application domain, so a new domain with the saved file is how the parameterless
            // constructor sees these keys.
            var domain = AppDomain.CreateDomain("DefaultConstructor", null,
                new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = configFile });
            try
            {
                // DoCallBack runs the static method inside the new domain; the ids come back
                // through SetData and GetData, and the domain is unloaded in finally even when the
                // assertion fails.
                domain.DoCallBack(ListThroughTheDefaultConstructor);
                Assert.Equal(new[] { 1, 2 }, (int[])domain.GetData("ids"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void ListThroughTheDefaultConstructor()
        {
            AppDomain.CurrentDomain.SetData("ids", ActiveNotificationIds(new VelnorelAutoUpdateApiClient(), "license-config").Result);
        }

        private static string Encrypt(string value)
        {
            // Produces the form GetEncryptedConfigValue reverses: CurrentUser scope, no entropy,
            // Base64 of UTF-8 bytes; only the same Windows user can decrypt it.
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
        }

        [Fact]
        public async Task WrongClientSecretThrowsTheIdentityServiceError()
        {
            var client = CreateClient(server, "wrong-secret");

            // ThrowsAsync<Exception> passes only for exactly Exception, not a subtype, and the
            // message is the error the token route returns.
            var exception = await Assert.ThrowsAsync<Exception>(() => client.GetActiveApplicationNotifications(ApplicationCode, "license-list", ApplicationVersionNumber, "alice"));

            Assert.Equal("invalid_client", exception.Message);
        }

        [Fact]
        public async Task ExpiredTokenIsRenewedBeforeTheNextCallAndEachInstanceKeepsItsOwnToken()
        {
            using (var shortLivedTokens = new StandInServer("--TokenLifetimeSeconds=2"))
            {
                var client = CreateClient(shortLivedTokens);
                Assert.Equal(new[] { 1, 2 }, await ActiveNotificationIds(client, "license-expiry"));
                // A longer-lived token fetched later by another instance does not put off this instance's renewal.
                Assert.Equal(new[] { 1, 2 }, await ActiveNotificationIds(CreateClient(server), "license-expiry"));

                // Three seconds outlast the two-second lifetime, so the next call succeeds only if
                // this client fetches a new token instead of sending the expired one, which the
                // server would refuse as Unauthorized.
                await Task.Delay(TimeSpan.FromSeconds(3));

                Assert.Equal(new[] { 1, 2 }, await ActiveNotificationIds(client, "license-expiry"));

                // Another instance on the same service address, with a token from another identity service, does not
                // replace this instance's token.
                var longLived = CreateClient(server);
                Assert.Equal(new[] { 1, 2 }, await ActiveNotificationIds(longLived, "license-expiry"));
                await new VelnorelAutoUpdateApiClient(ApiDefaults.GALRINORAutoUpdateClientId, StandInServer.ClientSecret, server.Uri, shortLivedTokens.Uri)
                    .GetActiveApplicationNotifications(ApplicationCode, "license-expiry", ApplicationVersionNumber, "alice");
                // Each server keeps its own tokens in memory, so if the other instance's token had
                // replaced this one, this call would be refused.
                Assert.Equal(new[] { 1, 2 }, await ActiveNotificationIds(longLived, "license-expiry"));
            }
        }
    }
}
