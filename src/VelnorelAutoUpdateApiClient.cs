using IdentityModel.Client;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Velnorel.AutoUpdate.ApiClient.Library;
using Velnorel.AutoUpdate.ApiClient.Library.Constants;
using Velnorel.AutoUpdate.ApiClient.Library.Models;
using GALRINOR.Library.Common.Config;
using Newtonsoft.Json;

namespace Velnorel.AutoUpdate.ApiClient.Net45
{
    public class VelnorelAutoUpdateApiClient : IVelnorelAutoUpdateApiClient
    {
        /// <summary>
        /// A single JSON formatter is used to read success bodies in GetAsync and GetStringAsync.
        /// </summary>
        private readonly MediaTypeFormatter[] mediaTypeFormatters = { new JsonMediaTypeFormatter() };
        private ConcurrentDictionary<Uri, HttpClient> _httpClients = new ConcurrentDictionary<Uri, HttpClient>();
        private DateTime _authTokenExpirationDateTime = DateTime.MinValue;
        private long _authTokenExpiration = 0;
        private TokenResponse _currentTokenInformation;

        protected readonly string ClientId;
        protected readonly string ClientSecret;
        protected readonly Uri GALRINORCloudIdentityWebServicesUri;
        protected readonly Uri ServiceUri;
        protected long AuthTokenExpiration
        {
            get { return _authTokenExpiration; }
            set
            {
                _authTokenExpiration = value;
                AuthTokenExpirationDateTime = DateTime.Now.AddSeconds(value);
            }
        }

        protected DateTime AuthTokenExpirationDateTime
        {
            get { return _authTokenExpirationDateTime; }
            private set { _authTokenExpirationDateTime = value; }
        }

        /// <summary>
        /// Constructor for VelnorelAutoUpdateApiClient.
        /// This uses encrypted config values read via GALRINOR.Library.Common, falling back to the API defaults when a value is missing.
        /// </summary>
        public VelnorelAutoUpdateApiClient()
        {
            // The protocol setting is process-wide, so constructing either overload changes it for
            // every connection in the application.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // Each config value is read twice, once for the blank check and once for the value. A
            // missing or whitespace-only value falls back to ApiDefaults.
            ClientId = string.IsNullOrWhiteSpace(Utilities.GetEncryptedConfigValue("GALRINORAutoUpdateClientId")) ?
                 ApiDefaults.GALRINORAutoUpdateClientId : Utilities.GetEncryptedConfigValue("GALRINORAutoUpdateClientId");
            ClientSecret = string.IsNullOrWhiteSpace(Utilities.GetEncryptedConfigValue("GALRINORAutoUpdateClientSecret")) ?
                ApiDefaults.GALRINORAutoUpdateClientSecret : Utilities.GetEncryptedConfigValue("GALRINORAutoUpdateClientSecret");
            GALRINORCloudIdentityWebServicesUri = string.IsNullOrWhiteSpace(Utilities.GetEncryptedConfigValue("GALRINORCloudIdentityWebServicesUri")) ?
                new Uri(ApiDefaults.GALRINORCloudIdentityWebServicesUri) : new Uri(Utilities.GetEncryptedConfigValue("GALRINORCloudIdentityWebServicesUri"));
            ServiceUri = string.IsNullOrWhiteSpace(Utilities.GetEncryptedConfigValue("GALRINORCloudAutoUpdateWebServicesUri")) ?
                 new Uri(ApiDefaults.GALRINORCloudAutoUpdateWebServicesUri) : new Uri(Utilities.GetEncryptedConfigValue("GALRINORCloudAutoUpdateWebServicesUri"));
        }

        /// <summary>
        /// Constructor for VelnorelAutoUpdateApiClient.  This can be used if app or web.config are being shadowed (overridden) by some external library.
        /// </summary>
        /// <param name="clientId"></param>
        /// <param name="clientSecret"></param>
        /// <param name="serviceUri"></param>
        /// <param name="identityServicesUri"></param>
        public VelnorelAutoUpdateApiClient(string clientId, string clientSecret, Uri serviceUri, Uri identityServicesUri)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            // These values are stored as passed, with no fallback to the defaults. The URIs still
            // need trailing slashes for the path joins used later.
            ClientId = clientId;
            ClientSecret = clientSecret;
            ServiceUri = serviceUri;
            GALRINORCloudIdentityWebServicesUri = identityServicesUri;
        }

        /// <summary>
        /// Returns all currently active notifications for the specified application and version.  If a specified license has dismissed a notification within a configurable period of time, it's ignored and not returned.
        /// On an unsuccessful response, an empty notification response is returned.
        /// </summary>
        /// <param name="applicationCode">Four (4) character application code.</param>
        /// <param name="licenseUniqueId">License UUID.  This can be retrieved via the GALRINOR Library Common library or ApiClient, currently.</param>
        /// <param name="applicationVersionNumber">Application version number.</param>
        /// <param name="username">Username</param>
        /// <returns></returns>
        public async Task<GetActiveApplicationNotificationsQueryResponse> GetActiveApplicationNotifications(string applicationCode, string licenseUniqueId, string applicationVersionNumber, string username)
        {
            // ServiceUri must end with a slash, because the route is joined with string.Format and
            // no separator is added. The segment order is code, version, license, user, which
            // differs from the parameter order.
            var uri = string.Format("{0}api/notifications/{1}/{2}/{3}/{4}", ServiceUri, applicationCode, applicationVersionNumber, licenseUniqueId, Uri.EscapeDataString(username));
            // A non-success status yields an empty response object rather than an exception, while
            // network and token failures still throw.
            return await GetAsync<GetActiveApplicationNotificationsQueryResponse>(uri, string.Empty);
        }

        /// <summary>
        /// Dismisses the notification.  A 404 response is given if the notificationId does not exist or if it has already been dismissed
        /// </summary>
        /// <param name="notificationId"></param>
        /// <param name="licenseUniqueId"></param>
        /// <param name="username"></param>
        /// <returns></returns>
        public async Task<DismissNotificationResponse> DismissNotification(int notificationId, string licenseUniqueId, string username)
        {
            // The POST carries no body, and every argument travels in the path.
            var uri = string.Format("{0}api/notifications/dismiss/{1}/{2}/{3}", ServiceUri, notificationId, licenseUniqueId, Uri.EscapeDataString(username));
            // A non-success status, including the 404 for unknown or already dismissed
            // notifications, yields null.
            return await PostAsync<DismissNotificationResponse>(uri);
        }

        /// <summary>
        /// Returns the HttpClient after ensuring the authentication token is set.
        /// </summary>
        /// <returns></returns>
        private async Task<HttpClient> GetWebClient()
        {
            // Clients are cached per ServiceUri in this instance's dictionary, so the handler and
            // default headers below, the bearer token among them, are never shared with another
            // instance.
            if (_httpClients.ContainsKey(ServiceUri))
            {
                HttpClient client = null;
                if (_httpClients.TryGetValue(ServiceUri, out client))
                {
                    await EnsureTokenAsync(client);
                    return client;
                }
                // A client that is missing after the ContainsKey check causes null to be returned,
                // and the caller then fails on its first use of the client.
                return null;
            }
            
            // The handler decompresses gzip and deflate bodies automatically, which matches the
            // Accept-Encoding headers added below.
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                UseDefaultCredentials = true
            };

            var newClient = new HttpClient(handler);
            newClient.BaseAddress = ServiceUri;

            //always need to EnsureTokenAsync (when using basic with universal license) as user-specific queries won't work after token expiration
                // Clear all default headers
            newClient.DefaultRequestHeaders.Accept.Clear();

            // Ensure bearer token has been retrieved
            await EnsureTokenAsync(newClient);

            // Disable nagle algorithm to prevent 200ms delay
            ServicePointManager.FindServicePoint(newClient.BaseAddress).UseNagleAlgorithm = false;

            // Request compressed response
            newClient.DefaultRequestHeaders.AcceptEncoding.Add(StringWithQualityHeaderValue.Parse("gzip"));
            newClient.DefaultRequestHeaders.AcceptEncoding.Add(StringWithQualityHeaderValue.Parse("deflate"));

            // Request JSON format
            newClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            //workaround to prevent concurrency issue adding a new client
            //temp inefficiency of adding the client more than once... 
            _httpClients.TryAdd(ServiceUri, newClient);

            return newClient;
        }

        /// <summary>
        /// Ensures an access token is present and if not, acquires a new one
        /// </summary>
        private async Task<TokenResponse> EnsureTokenAsync(HttpClient client)
        {
            // A new instance always fetches a token on first use, because _currentTokenInformation
            // starts out null.
            if (_currentTokenInformation == null || IsTokenExpired())
            {
                // Use client credentials grant
                var tokenResult = await new TokenClient(new HttpClient(), new TokenClientOptions { Address = GALRINORCloudIdentityWebServicesUri + "connect/token", ClientId = ClientId, ClientSecret = ClientSecret })
                    .RequestClientCredentialsTokenAsync(ClientId);

                if (tokenResult.IsError)
                {
                    // A failed token request throws here, so GetWebClient and every request method
                    // pass the exception on to the caller instead of returning an empty result.
                    throw new Exception(tokenResult.Error);
                }

                _currentTokenInformation = tokenResult;
                // The setter also stamps AuthTokenExpirationDateTime as local now plus ExpiresIn
                // seconds, for this instance's token alone.
                AuthTokenExpiration = _currentTokenInformation.ExpiresIn;
                // The bearer header goes onto this instance's HttpClient for its ServiceUri.
                client.SetBearerToken(_currentTokenInformation.AccessToken);
            }

            return _currentTokenInformation;
        }

        /// <summary>
        /// Get a resource from a passed URI
        /// </summary>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="Uri"></param>
        /// <param name="FriendlyErrorMessage"></param>
        /// <param name="ShowMessageBoxOnError"></param>
        /// <returns></returns>
        private async Task<TResult> GetAsync<TResult>(string Uri, string FriendlyErrorMessage, bool ShowMessageBoxOnError = false)
                                                                                            where TResult : class, new()
        {
            HttpClient client = await GetWebClient();

            try
            {
                var response = await client.GetAsync(Uri);

                if (response.IsSuccessStatusCode)
                {
                    // An empty or null JSON body becomes a default-constructed TResult, so callers
                    // never receive null from this method.
                    var result = await response.Content.ReadAsAsync<TResult>(mediaTypeFormatters);

                    if (result == null)
                    {
                        result = new TResult();
                    }

                    return result;
                }
                // A non-success status also returns a default-constructed TResult, so it looks the
                // same to callers as an empty success.
                return new TResult();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Generic function to do a GET for a single string resource wrapped in JSON
        /// </summary>
        /// <param name="Uri">The uri of the resource to get</param>
        /// <param name="FriendlyErrorMessage">A friendly error message to be displayed on failure to connect</param>
        /// <param name="ShowMessageBoxOnError"></param>
        /// <param name="timeout">An optional request timeout</param>
        /// <returns>The string, or an empty string on failure</returns>
        private async Task<string> GetStringAsync(string Uri, string FriendlyErrorMessage, bool ShowMessageBoxOnError = false, TimeSpan? timeout = null)
        {
            string result = string.Empty;

            var client = await GetWebClient();

            try
            {
                var response = await client.GetAsync(Uri);

                if (response.IsSuccessStatusCode)
                {
                    // Any failure while sending or reading is swallowed, so the caller gets an
                    // empty string. A failure in GetWebClient, which runs before the try, still
                    // throws.
                    result = await response.Content.ReadAsAsync<string>(mediaTypeFormatters);
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        /// Posts data to a specified uri, with the payload serialized to JSON
        /// </summary>
        /// <typeparam name="TPayload"></typeparam>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="uri"></param>
        /// <param name="payload"></param>
        /// <returns></returns>
        private async Task<TResult> PostAsync<TPayload, TResult>(string uri, TPayload payload)
                                                                                        where TPayload: class
                                                                                        where TResult: class
        {
            var client = await GetWebClient();
            string data = JsonConvert.SerializeObject(payload);
            var request = new HttpRequestMessage
            {
                Content = new StringContent(data, Encoding.UTF8, "application/json")
            };
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            
            // Only the request content is sent. The Accept header set on the request message is
            // not part of this call, but the client's default Accept header still applies.
            var response = await client.PostAsync(uri, request.Content);
            if (response.IsSuccessStatusCode)
                return await response.Content.ReadAsAsync<TResult>();

            return null;
        }

        /// <summary>
        /// Posts data, without any resulting body being returned from server.
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="payload"></param>
        /// <returns></returns>
        private async Task PostAsync<TPayload>(string uri, TPayload payload)
                                                                                where TPayload : class
        {
            var client = await GetWebClient();
            var data = JsonConvert.SerializeObject(payload);
            var request = new HttpRequestMessage
            {
                Content = new StringContent(data, Encoding.UTF8, "application/json")
            };
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // The status is not reported to the caller, so a failed post completes the same way as
            // a successful one.
            var response = await client.PostAsync(uri, request.Content);
            if (response.IsSuccessStatusCode)
                return;
        }

        /// <summary>
        /// Posts to a specified uri without a request body.
        /// </summary>
        /// <typeparam name="TResult"></typeparam>
        /// <param name="uri"></param>
        /// <returns></returns>
        private async Task<TResult> PostAsync<TResult>(string uri)
                                                                where TResult : class
        {
            var client = await GetWebClient();

            // A null content argument sends the POST with an empty body.
            var response = await client.PostAsync(uri, null);
            if (response.IsSuccessStatusCode)
                return await response.Content.ReadAsAsync<TResult>();

            return null;
        }

        private bool IsTokenExpired()
        {
            // The token counts as expired one minute before the stored expiry. For example, a
            // token stored at 10:00:00 with ExpiresIn 3600 gets an expiry of 11:00:00, and this
            // check first returns true at 10:59:00.
            return DateTime.Now.AddMinutes(1) >= AuthTokenExpirationDateTime;
        }
    }
}
