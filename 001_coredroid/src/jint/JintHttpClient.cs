/*
 * Gives scripts run in a Jint engine a small HTTP client. Get or Post runs a request synchronously
 * and returns the same instance; after that, Ok reports success and Then passes the parsed JSON
 * reply to a script callback. Relative URLs go to the current target's BaseAPIURL, while absolute
 * http or https URLs are split at their query. A Get on a single organization URL is served from a
 * process-wide cache for 20 seconds, and a fresh reply also refreshes the stored Organization when
 * the server's lastUpdated is newer. Each Get or Post resets the per-instance response state, so
 * Ok, Then and GetSearchData refer to the latest call only.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Jint;
using RestSharp;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Jint.Native;
using Jint.Native.Json;
using com.torrolix.mobile.core.SAL;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.DAL;


namespace com.torrolix.mobile.core.jint
{

    /// <summary>
    /// Holds the raw JSON of one organization reply and the time it was stored.
    /// </summary>
    public class JintHttpClientOrgCache
    {
        public JintHttpClientOrgCache(string json)
        {
            UpdateCache(json);
        }

        public void UpdateCache(string json)
        {
            CachedOrgJson = json;
            OrgCachedAt = DateTime.Now;
        }

        /// <summary>
        /// Staleness counts from the last UpdateCache. An entry turns stale once more than 20
        /// seconds have passed, so at exactly 20 it is still used.
        /// </summary>
        public bool IsStale()
        {
            var diff = DateTime.Now - OrgCachedAt;
            if (diff.TotalSeconds > 20)
            {
                return true;
            }
            return false;
        }

        public string CachedOrgJson { get; set; }
        public DateTime OrgCachedAt { get; set; }

    }

    public class JintHttpClient
    {

        /// <summary>
        /// Static, so every client instance and every script shares these entries, keyed by the
        /// organization id cut from the URL.
        /// </summary>
        private static Dictionary<string, JintHttpClientOrgCache> _orgJintCache = new Dictionary<string, JintHttpClientOrgCache>();

        private IRestClient _client;
        private Engine _engine;
        /// <summary>
        /// _response holds the last network reply. _useCacheData together with _responseContent
        /// marks a reply served from the cache, and in that case _response stays null.
        /// </summary>
        IRestResponse _response = null;
        private bool _useCacheData = false;
        private string _responseContent = null;

        /// <summary>
        /// Constructor with engine
        /// </summary>
        /// <param name="engine"></param>
        public JintHttpClient(Engine engine)
        {
            _engine = engine;
        }

        /// <summary>
        /// Clears out old stale cache
        /// </summary>
        internal void TidyUpCache()
        {
            // Keys are collected first and removed in a second loop, because a Dictionary cannot
            // be changed while it is being enumerated.
            var toRemove = new List<string>();
            foreach (var cacheEntry in _orgJintCache)
            {
                if (cacheEntry.Value == null || cacheEntry.Value.IsStale())
                {
                    toRemove.Add(cacheEntry.Key);
                }
            }
            foreach (var remove in toRemove)
            {
                _orgJintCache.Remove(remove);
            }
        }


        /// <summary>
        /// Perform a get
        /// </summary>
        /// <param name="url"></param>
        public JintHttpClient Get(string url)
        {

            // Stale entries are pruned and the previous call's state is cleared before anything
            // else. This keeps a failed or cached earlier call from leaking into this one.
            TidyUpCache();
            _useCacheData = false;
            _responseContent = null;
            _response = null;

            string baseUrl = AppTargetSelector.Instance.CurrentTarget.BaseAPIURL;
            string requestUrl = url;

            int n = url.IndexOf(":", 0, Math.Min(6, url.Length));
            if (n == 4 || n == 5)
            {
                if (url.Substring(0, 4) == "http")
                {
                    int s = url.IndexOf('?');
                    if (s > 0)
                    {
                        baseUrl = url.Substring(0, s);
                        requestUrl = url.Substring(s);
                    }
                    else
                    {
                        baseUrl = url;
                        requestUrl = "";
                    }
                }
            }

            // Need to check org caching
            if (Regex.Match(url, @"(organizations/)(.{32})(\?)").Success)
            {

                Utilities.WriteLine("Checking first cached org data");

                // The regex needs "organizations/" followed by 32 characters and a '?'. Removing
                // the prefix and cutting at the first '?' leaves the id, so "organizations/" plus
                // 32 characters plus "?a=b" yields those 32 characters.
                var id = url.Replace("organizations/", "");
                int ib = id.IndexOf("?");

                id = id.Substring(0, ib);
                // The locally stored organization is read up front so it can be compared below
                // with the server's lastUpdated.
                var org = CoreFacade.Instance.GetOrganization(id);

                // A fresh cache entry ends the call without any request, and Then will parse the
                // cached JSON.
                if (_orgJintCache.ContainsKey(id) && !_orgJintCache[id].IsStale())
                {
                    Utilities.WriteLine("Using cached organization information");
                    // Use cache
                    _useCacheData = true;
                    _response = null;
                    _responseContent = _orgJintCache[id].CachedOrgJson;
                    return this;
                }
                else
                {
                    Utilities.WriteLine("Cached organization needs an update");
                }

                var queryPs = new Dictionary<string, string>();
                queryPs.Add("format", "full");
                queryPs.Add("includeAccountingNumbers", "false");
                queryPs.Add("includeCongestionBenefitCategories", "true");
                queryPs.Add("includeFoodBenefitsCategories", "true");
                queryPs.Add("includeFuelBenefitCategories", "true");

                // PerformGet returns this, so organizationClient is the same instance and the
                // state set below stays visible to Ok and Then.
                JintHttpClient organizationClient = PerformGet(baseUrl, requestUrl, queryPs);
                if (_response != null)
                {
                    // A non-OK reply is returned as is, and nothing is cached or saved.
                    if (_response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        return organizationClient;
                    }

                    _responseContent = null;

                    // Only 200 replies reach the cache. An existing entry is refreshed in place,
                    // which also restarts its 20-second window.
                    if (_orgJintCache.ContainsKey(id))
                    {
                        _orgJintCache[id].UpdateCache(_response.Content);
                    }
                    else
                    {
                        _orgJintCache.Add(id, new JintHttpClientOrgCache(_response.Content));
                    }

                    var result = JObject.Parse(_response.Content.ToString());
                    var settings = result.GetValue("settings").ToString();

                    DateTime update;
                    // The stored organization is replaced only when lastUpdated parses as a date
                    // later than the local copy's LastUpdated. The raw settings JSON is copied
                    // onto the deserialized object as a string, and LastCached is stamped.
                    if (DateTime.TryParse(result.GetValue("lastUpdated").ToString(), out update) && org.LastUpdated < update)
                    {
                        // Update it
                        try
                        {
                            var org1 = Helpers.deserialize<Organization>(_response.Content.ToString());
                            org1.Settings = settings;
                            org1.LastCached = DateTime.Now;
                            DataManager.UpdateOrganization(org1);
                        }
                        catch (System.Exception e)
                        {
                            // Save errors are only logged, and the reply is still handed back to
                            // the script.
                            Utilities.WriteLine("Error occurred while saving updated organization data " + e.Message);
                        }
                    }

                }

                return organizationClient;
            }
            else
            {
                // Any other URL goes straight to the network without extra parameters.
                _responseContent = null;
                return PerformGet(baseUrl, requestUrl, null);
            }
        }

        /// <summary>
        /// Builds a client for baseUrl that shares the app-wide cookie container, and adds
        /// authentication, language and JSON accept headers plus the language parameter and any
        /// given query parameters. It executes synchronously, so the calling thread waits for the
        /// reply.
        /// </summary>
        private JintHttpClient PerformGet(string baseUrl, string requestUrl, Dictionary<string, string> parameters = null)
        {
            _client = SAL.RestClientFactory.CreateRestClient(baseUrl);
            _client.CookieContainer = com.torrolix.mobile.core.Utilities.CookieContainer;
            var request = SAL.RestRequestBuilder.CreateNewRestRequest(requestUrl, Method.GET).
            AddAutheticationHeader().
            AddAcceptLanguageHeader().
            AddAcceptApplicationJsonHeader().
            AddLanguageParameter().
            AddParameters(parameters).
            GetRequest();
            _response = _client.Execute(request);
            return this;
        }


        /// <summary>
        /// Post /// </summary>
        /// <param name="url"></param>
        /// <param name="jsonData"></param>
        public JintHttpClient Post(string url, string jsonData)
        {
            _useCacheData = false;
            _responseContent = null;
            _response = null;

            TidyUpCache();

            string baseUrl = AppTargetSelector.Instance.CurrentTarget.BaseAPIURL;
            string requestUrl = url;

            // Uses the same URL split as Get. Posts never read or fill the organization cache.
            int n = url.IndexOf(":", 0, Math.Min(6, url.Length));
            if (n == 4 || n == 5)
            {
                if (url.Substring(0, 4) == "http")
                {
                    int s = url.IndexOf('?');
                    if (s > 0)
                    {
                        baseUrl = url.Substring(0, s);
                        requestUrl = url.Substring(s);
                    }
                    else
                    {
                        baseUrl = url;
                        requestUrl = "";
                    }
                }
            }

            IRestClient client = SAL.RestClientFactory.CreateRestClient(baseUrl);
            client.CookieContainer = com.torrolix.mobile.core.Utilities.CookieContainer;
            var request = SAL.RestRequestBuilder.CreateNewRestRequest(requestUrl, Method.POST).
            AddContentTypeApplicationJsonHeader().
            AddAutheticationHeader().
            AddAcceptLanguageHeader().
            AddAcceptApplicationJsonHeader().
            AddLanguageParameter().
            GetRequest();
            request.RequestFormat = DataFormat.Json;

            // The body attached by AddBody goes through this CustomConverterPassThrough instance,
            // assigned as the request's JsonSerializer, instead of RestSharp's default serializer.
            CustomConverterPassThrough ccpp = new CustomConverterPassThrough();
            request.JsonSerializer = ccpp;

            request.AddBody(jsonData);
            _response = client.Execute(request);

            return this;
        }

        /// <summary>
        /// Reads _response, so it needs a network reply; after a cache hit _response is null.
        /// </summary>
        public List<SearchItem> GetSearchData()
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<List<SearchItem>>(_response.Content);
        }

        /// <summary>
        /// True for a cache hit or an HTTP 200, while a missing reply counts as failure.
        /// </summary>
        public bool Ok()
        {
            return _useCacheData || (this._response != null && (int)(this._response.StatusCode) == 200);
        }

        public void Then(object callback)
        {
            // Jint hands script functions over as this delegate type, and any other callback is
            // ignored without an error.
            var then = callback as Func<JsValue, JsValue[], JsValue>;

            if (then != null)
            {
                // When there is neither a network reply nor cached content, the callback is never
                // called.
                if (!_useCacheData && _response != null)
                {
                    if ((int)(_response.StatusCode) == 200)
                    {

                        Utilities.WriteLine("{0}", "HttpClient.Then( " + _response.Content + " )");

                        var jsonParser = new JsonParser(_engine);
                        var parsedData = jsonParser.Parse(_response.Content);

                        // The first argument is the this value, an empty string, and the parsed
                        // reply is the only argument.
                        then(new JsValue(""), new JsValue[] { parsedData });
                    }
                    else
                    {
                        // If we get here it was no success - still build a json object with status
                        var json = JsonConvert.DeserializeObject("{ \"status\":\"" + _response.StatusCode.ToString() + "\"}");
                        // Non-200 replies still reach the callback, as an object whose status
                        // holds the HttpStatusCode name, such as "NotFound" for 404.
                        then(new JsValue(""), new JsValue[] { JsValue.FromObject(_engine, json) });
                    }
                }
                else if (_useCacheData && _responseContent != null)
                {
                    // Cached content goes through the same JsonParser, so the callback receives it
                    // in the same form as a network reply.
                    Utilities.WriteLine("{0}", "HttpClient.Then( " + _responseContent + " )");

                    var jsonParser = new JsonParser(_engine);
                    var parsedData = jsonParser.Parse(_responseContent);

                    then(new JsValue(""), new JsValue[] { parsedData });
                }

            }
        }
    }

}
