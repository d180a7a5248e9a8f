using System;
using com.torrolix.mobile.core.BL;
using RestSharp;

namespace com.torrolix.mobile.core.SAL
{
    /// <summary>
    /// Static helper that builds a RestSharp client for one base URL, with the app's JSON
    /// serializer, common headers and the shared cookie jar.
    /// </summary>
    public static class RestClientFactory
    {
        public static IRestClient CreateRestClient(string baseUrl)
        {
            var restClient = new RestClient(baseUrl);
            // Request bodies go through RestSerializer, which sends strings unchanged and
            // serializes other objects.
            restClient.UseSerializer(() => new RestSerializer());

            // Add common headers for all web api calls
            restClient.AddDefaultHeader("X-Torrolix-AppVersion", Utilities.AppVersion);
            restClient.AddDefaultHeader("X-Torrolix-OsVersion", Utilities.OsVersion);
            restClient.AddDefaultHeader("X-Torrolix-OsPlatform", Utilities.OsPlatform);
            restClient.AddDefaultHeader("X-Torrolix-DeviceId", Utilities.DeviceId);
            // The id is generated once per client, so every request sent through the same client
            // carries the same value.
            restClient.AddDefaultHeader("X-Torrolix-RequestId", Guid.NewGuid().ToString("N"));
            restClient.AddDefaultHeader("X-Torrolix-ApiVersion", "3");
            restClient.CookieContainer = Utilities.CookieContainer;                                 // Use a global CookieContainer that will take care of all cookies from all http requests
            return restClient;
        }
    }
}
