/*
 * Wraps RestSharp calls to the app's REST API together with the Json.NET settings used to convert
 * request and response bodies. Each request method builds a client for the current target's base
 * URL, shares Utilities.CookieContainer, adds headers through RestRequestBuilder, and turns
 * RestSharp's callback-based ExecuteAsync into an awaitable task by completing a
 * TaskCompletionSource inside the callback. HandleGetResponse and HandlePostPutDeleteResponse
 * raise the unauthorized event on a 401, copy a refreshed authentication token from a response
 * header into the saved login info, and deserialize the body. Bodies added with AddBody go through
 * CustomConverter to Serialize, so outgoing objects drop null members and write dates in ISO form
 * as UTC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.SAL;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using RestSharp;

/// <summary>
/// Plugged into requests as their JsonSerializer so that RestSharp's AddBody produces JSON with the
/// same Json.NET settings as Helpers.Serialize.
/// </summary>
class CustomConverter : RestSharp.Serializers.ISerializer
{
    public string[] SupportedContentTypes
    {
        get { return new string[] { "application/json", "text/json" }; }
    }

    /// <summary>
    /// The content type is fixed to application/json; assigning it throws.
    /// </summary>
    public string ContentType
    {
        get { return "application/json"; }
        set { throw new Exception("not calling me"); }
    }

    public string Serialize(object obj)
    {
        return Helpers.Serialize(obj);
    }

    public string DateFormat { get; set; }
    public string RootElement { get; set; }
    public string Namespace { get; set; }
}

namespace com.torrolix.mobile.core.SAL
{
	public class Helpers
	{

        #region Json

        /// <summary>
        /// Parses a body into the common Response envelope with Json.NET defaults, without the date
        /// or null settings used by deserialize.
        /// </summary>
        public static Response DeserializeResponse(string json)
		{
			return JsonConvert.DeserializeObject<Response>(json);
		}

        /// <summary>
        /// Converts a POST, PUT or DELETE result into a Response, and never throws from
        /// deserialization. A transport error becomes a Response with IsException set and the error
        /// message as Description, without reading the body. If parsing throws, or the body yields
        /// null so setting IsException throws, the catch logs and null is returned.
        /// </summary>
        public static Response HandlePostPutDeleteResponse(IRestResponse restResponse)
        {
            Response result = null;
            // The unauthorized event is raised before any parsing, so it fires even when the body
            // cannot be read.
            if (restResponse.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                Utilities.CreateUnauthorizedAccessEvent();
            }

            try
            {
                if (restResponse.ErrorException != null)
                {
                    result = new Response();
                    result.IsException = true;
                    result.Description = restResponse.ErrorException.Message;
                    result.Success = false;
                }
                else
                {
                    result = DeserializeResponse(restResponse.Content);
                    result.IsException = false;
                }

                // Runs only after the body parsed, so a response whose body fails to parse does
                // not refresh the stored token.
                UpdateAuthenticationTokenFromHeader(restResponse);
            }
            catch (Exception e)
            {
                // Messages pass through EscapeBraces because they become part of the text handed
                // to WriteLine, which the other calls in this class use with {0} placeholders.
                Utilities.WriteLine("ERROR deserializing response: " + EscapeBraces(e.Message));
                if (restResponse.ErrorException != null)
                {
                    Utilities.WriteLine(EscapeBraces(restResponse.ErrorException.Message));
                }
            }
			return result;
		}

        /// <summary>
        /// Looks for the first header whose name matches exactly, case included. A missing header
        /// or an empty value leaves the stored token as it is; otherwise the token replaces the one
        /// in LoginInfo and the login info is saved at once.
        /// </summary>
        private static void UpdateAuthenticationTokenFromHeader(IRestResponse response)
        {
            if (response.Headers != null && response.Headers.Count > 0)
            {
                var authToken = response.Headers.ToList().Find(delegate(Parameter x)
                {
                    return x.Name == "X-Torrolix-AuthenticationToken";
                });


                var authTokenString = (authToken != null && authToken.Value != null) ? authToken.Value.ToString() : null;

                if (!string.IsNullOrEmpty(authTokenString))
                {
                    Utilities.LoginInfo.AuthenticationToken = authTokenString;
                    Utilities.SaveLoginInfo();
                    Utilities.WriteLine("Updated authentication token");
                }
            }
        }

		/// <summary>
		/// Deserializes a GET body into T with deserialize's settings. On failure it tries to read
		/// the same body as a Response envelope and, if that works, throws a new exception carrying
		/// the server's Description with the original error as inner exception; otherwise the
		/// original error is rethrown.
		/// </summary>
		public static T HandleGetResponse<T>(IRestResponse response)
		{
			if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                Utilities.CreateUnauthorizedAccessEvent();
            }

			try
			{
                // Token refresh comes before deserialization here, so a new token is kept even
                // when the body does not parse into T.
                UpdateAuthenticationTokenFromHeader(response);

                return deserialize<T>(response.Content);
			}
			catch (Exception e)
			{
                Utilities.WriteLine("ERROR deserializing response: " + EscapeBraces(e.Message));
				if (response.ErrorException != null)
				{
                    Utilities.WriteLine(EscapeBraces(response.ErrorException.Message));
				}
                Exception described = null;
                // Failure to read the envelope is swallowed so that the original deserialization
                // error is the one reported.
                try
                {
                    Response resp = DeserializeResponse(response.Content);
                    if (resp != null)
                    {
                        described = new Exception(EscapeBraces(resp.Description), e);
                    }
                }
                catch {}
                if (described != null)
                {
                    throw described;
                }

                throw e;			
			}
		}

        /// <summary>
        /// Ignoring JSON nulls leaves the target's default or initializer value in place instead of
        /// overwriting it with null. Date strings are parsed with the pattern yyyy-MM-dd HH:mm:ss.
        /// </summary>
        public static T deserialize<T>(string json)
        {
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateFormatString = "yyyy-MM-dd HH:mm:ss"
            };

            return JsonConvert.DeserializeObject<T>(json, settings);
        }

        /// <summary>
        /// Same settings as deserialize, plus ContractResolverAll, so members marked as ignored are
        /// still filled from the JSON.
        /// </summary>
        public static T deserializeAll<T>(string json)
        {
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateFormatString = "yyyy-MM-dd HH:mm:ss",
                ContractResolver = new ContractResolverAll()
            };

            var t = JsonConvert.DeserializeObject<T>(json, settings);

            return JsonConvert.DeserializeObject<T>(json, settings);    
        }
        #endregion

        /// <summary>
        /// Clears the Ignored flag on every property the default resolver finds, so members
        /// excluded by attributes such as JsonIgnore are read and written anyway.
        /// </summary>
        public class ContractResolverAll : DefaultContractResolver
        {
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                IList<JsonProperty> props = base.CreateProperties(type, memberSerialization);
                foreach (var prop in props)
                {
                    prop.Ignored = false;
                }
                return props;
            }
        }

        /// <summary>
        /// Like ContractResolverAll, except that properties whose declared type is exactly
        /// IVerification are ignored. The check is type equality, so a property declared as a class
        /// implementing IVerification is still included.
        /// </summary>
        public class ContractResolverAllExceptIVerification : DefaultContractResolver
        {
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                IList<JsonProperty> props = base.CreateProperties(type, memberSerialization);
                foreach (var prop in props)
                {
                    if (prop.PropertyType == typeof(IVerification))
                    {
                        prop.Ignored = true;
                    }
                    else
                    {
                        prop.Ignored = false;
                    }
                }
                return props;
            }
        }

        /// <summary>
        /// Doubles every brace, turning "{x}" into "{{x}}", which a composite format string prints
        /// back as the literal "{x}" instead of reading a placeholder.
        /// </summary>
        public static String EscapeBraces(String s)
        {
            return s.Replace("{", "{{").Replace("}", "}}");
        }

        /// <summary>
        /// Produces compact JSON without null members. DateTime values are converted to UTC and
        /// written in ISO format.
        /// </summary>
        public static string Serialize(object obj)
        {
            JsonSerializerSettings settings = new JsonSerializerSettings {
                NullValueHandling = NullValueHandling.Ignore,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            };
            return JsonConvert.SerializeObject(obj, Formatting.None, settings);
        }

        /// <summary>
        /// Same settings as Serialize plus a contract resolver and optional converters. A null
        /// resolver falls back to ContractResolverAll, so ignored members are included unless the
        /// caller supplies another resolver.
        /// </summary>
        public static string SerializeAll(object obj, DefaultContractResolver resolver, IList<JsonConverter> converters = null)
        {
            JsonSerializerSettings settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                DateTimeZoneHandling = DateTimeZoneHandling.Utc,
                ContractResolver = resolver == null ? new ContractResolverAll() : resolver,
                Converters = converters
            };
            return JsonConvert.SerializeObject(obj, Formatting.None, settings);
        }

        public static string SerializeAll(object obj, IList<JsonConverter> converters)
        {
            return SerializeAll(obj, null, converters);
        }

        public static string SerializeAll(object obj)
        {
            return SerializeAll(obj, null, null);
        }

        /// <summary>
        /// Posts a JObject as the JSON body and returns the response body parsed as a JObject. The
        /// task faults on a 401, on a transport error, on a body that is not a JSON object, or when
        /// building the request throws.
        /// </summary>
        public static async System.Threading.Tasks.Task<JObject> DoPostObject(string resource, JObject obj)
        {
            // The callback completes this source, so the awaited task finishes only when RestSharp
            // delivers the response.
            var tcs = new System.Threading.Tasks.TaskCompletionSource<JObject>();

            try
            {
                IRestClient client = RestClientFactory.CreateRestClient(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
                client.CookieContainer = Utilities.CookieContainer;

                var req = RestRequestBuilder.CreateNewRestRequest(resource, Method.POST)
                        .AddAutheticationHeader()
                        .AddAcceptLanguageHeader()
                        .AddAcceptApplicationJsonHeader()
                        .AddAcceptEncodingDeflateGZipHeader()
                        .AddLanguageParameter()
                        .GetRequest();

                req.RequestFormat = DataFormat.Json;
                req.JsonSerializer = new CustomConverter();
                // AddBody serializes through CustomConverter, so the body follows Serialize's
                // settings.
                req.AddBody(obj);

                client.ExecuteAsync(req, (response) =>
                {
                    try
                    {
                        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            // Throwing here routes a 401 into the catch below, which faults the
                            // task. Unlike the Handle methods, this path does not raise the
                            // unauthorized event.
                            throw new System.UnauthorizedAccessException();
                        }

                        if (response.ErrorException != null)
                        {
                            tcs.TrySetException(response.ErrorException);
                        }
                        else
                        {
                            // JObject.Parse throws on an empty body or a JSON array; the catch
                            // then faults the task instead of completing it.
                            tcs.SetResult(JObject.Parse(response.Content));
                        }
                    }
                    catch (Exception e)
                    {
                        tcs.TrySetException(e);
                        Utilities.WriteLine("Helpers::DoPostObject {0} - {1}", resource, e);
                    }
                });

            }
            catch (Exception it)
            {
                tcs.TrySetException(it);
                Utilities.WriteLine("Helpers::DoPostObject {0} - {1}", resource, it);
            }

            return await tcs.Task;
        }

        /// <summary>
        /// Sends a DELETE with an optional JSON body and returns the response body as a JObject. It
        /// sets a JSON content type and sends neither the Accept-Language header nor the language
        /// parameter that the POST methods add.
        /// </summary>
        public static async System.Threading.Tasks.Task<JObject> DoDeleteObject(string resource, JObject obj)
		{
            var tcs = new System.Threading.Tasks.TaskCompletionSource<JObject>();

            try
            {
                IRestClient client = RestClientFactory.CreateRestClient(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
                client.CookieContainer = Utilities.CookieContainer;

                var req = RestRequestBuilder.CreateNewRestRequest(resource, Method.DELETE)
                        .AddContentTypeApplicationJsonHeader()
                        .AddAutheticationHeader()
                        .AddAcceptEncodingDeflateGZipHeader()
                        .GetRequest();

                req.RequestFormat = DataFormat.Json;
                req.JsonSerializer = new CustomConverter();
                // A null object sends the DELETE with no body at all.
                if (obj != null)
                {
                    req.AddBody(obj);
                }

                client.ExecuteAsync(req, (response) =>
                {
                    try
                    {
                        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            throw new System.UnauthorizedAccessException();
                        }

                        if (response.ErrorException != null)
                        {
                            tcs.TrySetException(response.ErrorException);
                        }
                        else
                        {
                            tcs.SetResult(JObject.Parse(response.Content));
                        }
                    }
                    catch (Exception e)
                    {
                        tcs.TrySetException(e);
                        Utilities.WriteLine("Helpers::DoDeleteObject {0} - {1}", resource, e);
                    }
                });

            }
            catch (Exception it)
            {
                tcs.TrySetException(it);
                Utilities.WriteLine("Helpers::DoDeleteObject {0} - {1}", resource, it);
            }

            return await tcs.Task;
        }

        /// <summary>
        /// Posts form parameters and an optional file as a multipart upload. The file always goes
        /// under the field name uploadedFile, named receipt.jpg with an image/jpeg type, whatever
        /// bytes are passed.
        /// </summary>
        public static async System.Threading.Tasks.Task<JObject> DoPostFile(string resource, byte[] file, Dictionary<string, string> parameters)
        {
            var tcs = new System.Threading.Tasks.TaskCompletionSource<JObject>();
            try
            {
                IRestClient client = RestClientFactory.CreateRestClient(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
                client.CookieContainer = Utilities.CookieContainer;

                var req = RestRequestBuilder.CreateNewRestRequest(resource, Method.POST)
                        .AddAutheticationHeader()
                        .AddAcceptLanguageHeader()
                        .AddAcceptApplicationJsonHeader()
                        .AddAcceptEncodingDeflateGZipHeader()
                        .AddLanguageParameter()
                        .AddRightNowParameter()
                        .AddParameters(parameters)
                        .GetRequest();

                // With a null file only the parameters are posted.
                if (file != null)
                {
                    req.AddFile("uploadedFile", file, "receipt.jpg", "image/jpeg");
                }
                client.ExecuteAsync(req, (response) =>
                {
                    try
                    {
                        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                        {
                            throw new System.UnauthorizedAccessException();
                        }

                        if (response.ErrorException != null)
                        {
                            tcs.TrySetException(response.ErrorException);
                        }
                        else
                        {
                            tcs.SetResult(JObject.Parse(response.Content));
                        }
                    }
                    catch (Exception e)
                    {
                        tcs.TrySetException(e);
                        Utilities.WriteLine("Helpers::DoPostFile {0} - {1}", resource, e);
                    }
                });
            }
            catch (Exception it)
            {
                tcs.TrySetException(it);
                Utilities.WriteLine("Helpers::DoPostFile {0} - {1}", resource, it);
            }

            return await tcs.Task;
        }

        /// <summary>
        /// Posts form parameters and returns the result of HandlePostPutDeleteResponse. That method
        /// catches its own parsing errors and returns null, so an unreadable body completes the
        /// task with null instead of faulting it.
        /// </summary>
        public static async System.Threading.Tasks.Task<Response> DoPost(string resource, Dictionary<string, string> parameters)
        {
            var tcs = new System.Threading.Tasks.TaskCompletionSource<Response>();

            try
            {
                IRestClient client = RestClientFactory.CreateRestClient(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
                client.CookieContainer = Utilities.CookieContainer;

                var req = RestRequestBuilder.CreateNewRestRequest(resource, Method.POST)
                        .AddAutheticationHeader()
                        .AddAcceptLanguageHeader()
                        .AddAcceptApplicationJsonHeader()
                        .AddAcceptEncodingDeflateGZipHeader()
                        .AddLanguageParameter()
                        .AddRightNowParameter()
                        .AddParameters(parameters)
                        .GetRequest();

                client.ExecuteAsync(req, (response) =>
                {
                    try
                    {
                        try
                        {
                           // The inner catch faults the task if SetResult or
                           // HandlePostPutDeleteResponse throws, for example from the unauthorized
                           // event handler.
                           tcs.SetResult(HandlePostPutDeleteResponse(response));
                        }
                        catch (Exception e)
                        {
                            tcs.TrySetException(e);
                            Utilities.WriteLine("Helpers::DoPostFile {0} - {1}", resource, e);
                        }
                    }
                    catch (Exception outer)
                    {
                        tcs.TrySetException(outer);
                        Utilities.WriteLine("Helpers::DoPost {0} - {1}", resource, outer);
                    }
                });
            }
            catch (Exception it)
            {
                tcs.TrySetException(it);
                Utilities.WriteLine("Helpers::DoPost {0} - {1}", resource, it);
            }

            return await tcs.Task;
        }

		/// <summary>
		/// Fire-and-forget POST of any object as JSON. Callers get no task, so they cannot await
		/// completion; a 401, a transport error or a setup failure is only logged, and the response
		/// body is never read.
		/// </summary>
		public static async void PostObject(string resource, object obj)
		{
			try
			{
                IRestClient client = RestClientFactory.CreateRestClient(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
                client.CookieContainer = Utilities.CookieContainer;

				var req = RestRequestBuilder.CreateNewRestRequest(resource, Method.POST)
                        .AddAutheticationHeader()
                        .AddAcceptLanguageHeader()
                        .AddAcceptApplicationJsonHeader()
                        .AddAcceptEncodingDeflateGZipHeader()
						.AddLanguageParameter()
                        .GetRequest();

				req.RequestFormat = DataFormat.Json;
                req.JsonSerializer = new CustomConverter();
				req.AddBody(obj);

				client.ExecuteAsync(
					   req,
					   response => {
						   try
						   {
						   if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                            {
                                throw new System.UnauthorizedAccessException();
                            }
                            if (response.ErrorException != null)
                            {
                                // Rethrowing the transport error sends it to the catch below,
                                // whose only effect is logging.
                                throw response.ErrorException;
                            }
						   }
						   catch (Exception e)
						   {
                                Utilities.WriteLine("Helpers::PostObject {0} - {1}", resource, e);
						   }
					   });
					
			}
			catch (Exception it)
			{
                Utilities.WriteLine("Helpers::PostObject {0} - {1}", resource, it);
			}
		}

		/// <summary>
		/// Sends a GET with the parameters appended to the resource as a query string and returns
		/// the body deserialized into T. A parse failure faults the task through
		/// HandleGetResponse's exception.
		/// </summary>
		public static async System.Threading.Tasks.Task<T> DoGet<T>(string resource, Dictionary<string, string> parameters)
		{
			var tcs = new System.Threading.Tasks.TaskCompletionSource<T>();

			try
			{
				IRestClient client = RestClientFactory.CreateRestClient(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
                client.CookieContainer = Utilities.CookieContainer;
                // The parameters go into the URL rather than the request body, so they must
                // already be in the form ConstructQueryString expects.
                string aString = Utilities.ConstructQueryString(parameters);

				var req = RestRequestBuilder.CreateNewRestRequest(resource + aString, Method.GET)
                        .AddAutheticationHeader()
                        .AddAcceptLanguageHeader()
                        .AddAcceptApplicationJsonHeader()
						.AddLanguageParameter()
                        .GetRequest();

				client.ExecuteAsync(
					req,
					response => {
						try
						{
							var typedResponse = HandleGetResponse<T>(response);

							// A null result, such as from an empty body, is retried as a Response
							// envelope so the server's Message can become the exception text. For
							// a non-nullable value type T this comparison is always false, so a
							// default value completes the task.
							if (typedResponse == null)
							{
								var r = HandlePostPutDeleteResponse(response);
								if (r != null)
								{
									tcs.TrySetException(new Exception(r.Message));
								}
                                else
                                {
                                    // Reached when the body could not even be read as an envelope.
                                    tcs.TrySetException(new Exception("Failed to execute GET method"));
                                }
							}
							else
							{
                                tcs.SetResult(typedResponse);
							}

						}
						catch (Exception e)
						{
							// Exceptions raised inside the callback fault the task without being
							// logged here; only setup failures reach the log below, and only their
							// message is written.
							tcs.TrySetException(e);
						}
					});
			}
			catch (Exception it)
			{
                tcs.TrySetException(it);
                Utilities.WriteLine("Helpers::DoGet {0} - {1}", resource, it.Message);
			}

            return await tcs.Task;
		}
	}
}
