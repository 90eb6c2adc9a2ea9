namespace Velnorel.AutoUpdate.ApiClient.Library.Constants
{
    /// <summary>
    /// Values used when the application's config holds none. Both URIs point at the stand-in server
    /// (stubs/AutoUpdateServer) as it starts by default, and the client id and secret are the ones it accepts by default.
    /// </summary>
    public static class ApiDefaults
    {
        public const string GALRINORAutoUpdateClientId = "velnorel-autoupdate-client";
        public const string GALRINORAutoUpdateClientSecret = "velnorel-autoupdate-secret";
        public const string GALRINORCloudIdentityWebServicesUri = "http://localhost:5000/";
        public const string GALRINORCloudAutoUpdateWebServicesUri = "http://localhost:5000/";
    }
}
