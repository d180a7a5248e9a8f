/*
 * Sends REST calls for a remote object type T and a list type TList, and stores each reply in the
 * Object, Objects, Content, RawBytes, Response, ErrorResponse and StatusCode properties. Each
 * method builds a client for the stored base URL with the shared cookie container, builds a
 * request through RestRequestBuilder, and runs it with ExecuteAsync. Task-returning methods
 * complete a TaskCompletionSource from the response callback. Action-taking methods write results
 * and errors into the instance properties and then call the action, so callers read those
 * properties inside it. A status code of 0, which RestSharp reports when no HTTP reply arrived,
 * triggers CheckAuthException to tell an expired session apart from a transport failure. Because
 * every call writes the same properties, concurrent calls on one instance overwrite each other's
 * results.
 */
using System;
using System.Collections.Generic;
using RestSharp;
using System.Threading.Tasks;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using com.torrolix.mobile.core.BL;
using Newtonsoft.Json.Linq;

namespace com.torrolix.mobile.core.SAL
{
    /// <summary>
    /// T must implement IRemoteObject so replies can be checked for a non-null Id; TList is
    /// whatever shape list endpoints are parsed into and has no constraint.
    /// </summary>
    public class RemoteParser<T,TList> where T : IRemoteObject
    {
		/// <summary>
		/// Last single object parsed from a reply; read it inside the callback action, since every
		/// later call on this instance overwrites it.
		/// </summary>
		public T Object { get; set; }
		/// <summary>
		/// Last list parsed by the list fetches; it is reset to default(TList) on their failure
		/// paths.
		/// </summary>
		public TList Objects { get; set;}
		public string Content { get; set;}
		/// <summary>
		/// Holds the failure seen by callback-based methods; it is assigned only on failure paths
		/// and never cleared, so a reused instance still shows an earlier error after a later
		/// success.
		/// </summary>
		public Exception Exception { get; set;}
		public Response Response { get; set;}
		/// <summary>
		/// Filled when a reply did not parse into an object with an Id, by reading the same body as
		/// an error envelope through HandlePostPutDeleteResponse.
		/// </summary>
		public Response ErrorResponse { get; set;}
		public byte[] RawBytes { get; set;}
		/// <summary>
		/// When true, the callback UpdateObject PUTs to the bare resource path instead of appending
		/// /Id; the Task-returning UpdateObject ignores it.
		/// </summary>
		public bool PostWithoutId { get; set;}
		/// <summary>
		/// Every response callback sets this before anything else, including the 0 that marks a
		/// request with no HTTP reply.
		/// </summary>
		public HttpStatusCode StatusCode { get; set; }
		/// <summary>
		/// The initializer still runs before the constructor body, so AppTargetSelector must be
		/// ready even though the constructor then replaces this value.
		/// </summary>
		private String _baseUrl = AppTargetSelector.Instance.CurrentTarget.BaseMemberURL;

        public RemoteParser(string baseUrl)
        {
			PostWithoutId = false;
            _baseUrl = baseUrl;
        }

        /// <summary>
        /// Resolves with the parsed object, or faults with the server's error message, a generic
        /// failure, UnauthorizedAccessException, or any exception thrown while building the
        /// request.
        /// </summary>
        public async Task<T> GetObject(string resource, string id, Dictionary<String, string> parameters)
        {
            var tcs = new TaskCompletionSource<T>();

            try
            {
                // A new client is built for each call from the base URL fixed at construction.
                var client = RestClientFactory.CreateRestClient(_baseUrl);
                // The {id} placeholder is filled by AddUrlSegment below; for resource "stores" and
                // id "42" the request path becomes stores/42.
                var request = RestRequestBuilder.CreateNewRestRequest(resource + "/{id}", Method.GET)
                    .AddAutheticationHeader()
                    .AddAcceptLanguageHeader()
                    .AddLanguageParameter()
                    .AddParameters(parameters)
                    .GetRequest();
                // Sharing Utilities.CookieContainer across clients keeps session cookies from one
                // call to the next.
                client.CookieContainer = Utilities.CookieContainer;

                request.AddUrlSegment("id", id);

                Utilities.WriteLine("Remoteparser::GetObjects {0}", resource);

				// ExecuteAsync returns at once; the callback runs later, possibly on another
				// thread, and is the only place tcs gets a result.
				client.ExecuteAsync(request,response=>

				{
						Utilities.WriteLine("Remoteparser::GetObjects {0} done", resource);
						this.StatusCode = response.StatusCode;

						if (response.StatusCode != 0) {
							try {
								Object = Helpers.HandleGetResponse<T> (response);

								// A reply that parses but lacks an Id is treated as an error body,
								// so the same response is reread as an error envelope to get a
								// message.
								if ((Object == null) || (Object.Id == null)) {
									ErrorResponse = Helpers.HandlePostPutDeleteResponse (response);
									if (ErrorResponse != null) {
										tcs.TrySetException (new Exception (ErrorResponse.Message));
									} else {
										tcs.TrySetException (new Exception (string.Format ("Failed to fetch {0}", typeof(T).ToString ())));
									}
								} else {
									tcs.SetResult (Object);
								}
							} catch (Exception ex) {
								tcs.TrySetException (ex);
							}
						} else {
							// Status 0 means no HTTP reply; CheckAuthException probes the session
							// synchronously and decides between UnauthorizedAccessException and a
							// generic failure.
							tcs.TrySetException (CheckAuthException () ? new UnauthorizedAccessException () : new Exception ("Bad http response"));
						}
					});
			}
			catch (Exception ex) {
				// Catches errors raised while building the request, before any callback exists, so
				// the task faults instead of never completing.
				tcs.TrySetException (ex);
				Utilities.WriteLine ("Remoteparser::GetObjects {0} - {1}", resource, ex.Message);
			}

			// Awaiting the task rethrows whatever exception the callback stored, so callers handle
			// failures with an ordinary try/catch.
			return await tcs.Task;
		}

		/// <summary>
		/// Callback variant of the list fetch: it fills Objects, or Content when wantContent is
		/// true, and then calls action on every path, with Exception set on failure.
		/// </summary>
		public async void GetObjects(string resource, Dictionary<String, string> parameters, Action action, bool wantContent = false, int pagesize = -1, int pageOffset = -1)
		{
			try
			{
				var client = RestClientFactory.CreateRestClient(_baseUrl);
				client.CookieContainer = Utilities.CookieContainer;
 				// For pagesize 20 and pageOffset 40 this holds max=20 and offset=40; a pagesize of
 				// -1 adds nothing, and an offset without a positive pagesize is dropped.
 				var pageParameters = new Dictionary<String, string>();
                if (pagesize > 0)
                {
                    pageParameters.Add("max", pagesize.ToString());
                    if (pageOffset >= 0)
                    {
                        pageParameters.Add("offset", pageOffset.ToString());
                    }
                }

                // Unlike GetObject, this list request also carries AddRightNowParameter, and
                // caller parameters are added before the paging ones.
                var request = RestRequestBuilder.CreateNewRestRequest(resource, Method.GET)
					.AddAutheticationHeader()
					.AddAcceptLanguageHeader()
                    .AddLanguageParameter()
                    .AddRightNowParameter()
                    .AddParameters(parameters)
                    .AddParameters(pageParameters)
					.GetRequest();

                Utilities.WriteLine("Remoteparser::GetObjects {0}  (PageSize = {1}, offset = {2})", resource, pagesize, pageOffset);

				client.ExecuteAsync(request, response =>
				{
					this.StatusCode = response.StatusCode;

					if (response.StatusCode != 0)
					{
	                    try
	                    {
							if (response.StatusCode != 0)
							{
								// With wantContent the raw body is kept and Objects is left as it
								// was, so callers must read Content instead.
								if (!wantContent)
								{
									Objects = Helpers.HandleGetResponse<TList>(response);
								}
								else
								{
									Content = response.Content;
								}
								Utilities.WriteLine ("Remoteparser::GetObjects {0} done and calling callback", resource);
							}

							// action runs inside the try, so an exception it throws is caught
							// below and action runs a second time with Exception set.
							action();
						}
						catch (Exception ex)
						{
							Objects = default(TList);
							this.Exception = ex;
							Utilities.WriteLine ("Remoteparser::GetObjects {0} done and calling callback", resource);
							action();
						}
					}
					else
					{
						Objects = default(TList);
						this.Exception = CheckAuthException () ? new UnauthorizedAccessException () : new Exception ("Bad http response");
						// Content is blanked so an earlier body is not mistaken for this reply.
						this.Content = "";
						action();
					}
                        

				});
			}
			catch (Exception ex)
			{
				// Failures before the request is sent still reach action, so the caller's
				// continuation runs even when no request went out.
				Objects = default(TList);
				this.Exception = ex;
				action();
				Utilities.WriteLine("Remoteparser::GetObjects {0} - {1}", resource, ex.Message);
			}
		}

        /// <summary>
        /// POST variant of the list fetch for endpoints that take their query as a JSON body;
        /// results land in Objects or Content exactly as in GetObjects.
        /// </summary>
        public async void GetObjectsUsingPost(string resource, JObject obj, Action action, bool wantContent = false)
        {
			try
            {
				var client = RestClientFactory.CreateRestClient(_baseUrl);

				client.CookieContainer = Utilities.CookieContainer;

                var request = RestRequestBuilder.CreateNewRestRequest(resource, Method.POST)
                    .AddAutheticationHeader()
                    .AddAcceptLanguageHeader()
                    .AddAcceptApplicationJsonHeader()
                    .AddRightNowParameter()
                    .GetRequest();

                request.RequestFormat = DataFormat.Json;
                // CustomConverter replaces RestSharp's default serializer for the body, so the
                // JSON shape of obj follows its rules.
                request.JsonSerializer = new CustomConverter();
                request.AddBody(obj);

                Utilities.WriteLine("Remoteparser::GetObjectsUsingPost {0}", resource);

                client.ExecuteAsync(request, response =>
                {
                    this.StatusCode = response.StatusCode;

					if (response.StatusCode != 0)
					{
	                    try
	                    {
							if (!wantContent)
							{
								Objects = Helpers.HandleGetResponse<TList>(response);
							}
							else
							{
								Content = response.Content;
							}
							Utilities.WriteLine ("Remoteparser::GetObjectsUsingPost {0} done and calling callback", resource);

							action();
						}
						catch (Exception ex)
						{
							Objects = default(TList);
							this.Exception = ex;
							Utilities.WriteLine ("Remoteparser::GetObjectsUsingPost {0} done and calling callback", resource);
							action();
						}
					}
					else
					{
						Objects = default(TList);
						this.Exception = CheckAuthException () ? new UnauthorizedAccessException () : new Exception ("Bad http response");
						this.Content = "";
						action();
					}

                });
            }
            catch (Exception ex)
            {
                Objects = default(TList);
                this.Exception = ex;
                action();
                Utilities.WriteLine("Remoteparser::GetObjectsUsingPost {0} - {1}", resource, ex.Message);
            }
        }

		/// <summary>
		/// Task variant of the list fetch with no paging; a transport error recorded on the
		/// response faults the task before any parsing.
		/// </summary>
		public async Task<TList> GetObjects(string resource, Dictionary<String, string> parameters = null)
		{
			var tcs = new TaskCompletionSource<TList>();

			try
			{
				var client = RestClientFactory.CreateRestClient(_baseUrl);
				client.CookieContainer = Utilities.CookieContainer;

				var request = RestRequestBuilder.CreateNewRestRequest(resource, Method.GET)
					.AddAutheticationHeader()
					.AddAcceptLanguageHeader()
                    .AddLanguageParameter()
                    .AddRightNowParameter()
					.AddParameters(parameters)
					.GetRequest();

				Utilities.WriteLine("Remoteparser::GetObjects {0}", resource);

				client.ExecuteAsync(request,response=> 
				{
						Utilities.WriteLine("Remoteparser::GetObjects {0} done", resource);
						this.StatusCode = response.StatusCode;

						if (response.StatusCode != 0)
						{
							// ErrorException is checked first, so a reply RestSharp could not read
							// surfaces as it is rather than as a later parse error.
							if (response.ErrorException!=null)
							{
								tcs.TrySetException(response.ErrorException);
							}
							else
							{
								try
								{
									Objects = Helpers.HandleGetResponse<TList>(response);
									// Objects is kept on the instance as well, so the property and
									// the task result match.
									tcs.SetResult(Objects);
								}
								catch (Exception ex)
								{
									tcs.TrySetException(ex);
									Utilities.WriteLine("Remoteparser::GetObjects {0} - {1}", resource, ex.Message);
								}
							}
						}
						else
						{
							tcs.TrySetException (CheckAuthException () ? new UnauthorizedAccessException () : new Exception ("Bad http response"));
						}
					});
			}
			catch (Exception ex)
			{
				tcs.TrySetException(ex);
				Utilities.WriteLine("Remoteparser::GetObjects {0} - {1}", resource, ex.Message);
			}

			return await tcs.Task;
		}

		/// <summary>
		/// Callback POST that creates obj; success means the reply parses into a T with an Id.
		/// Content keeps the raw reply whenever parsing itself succeeded.
		/// </summary>
		public void AddObject(string resource, T obj, Action action)
		{
			try
			{

				var client = RestClientFactory.CreateRestClient(_baseUrl);
				client.CookieContainer = Utilities.CookieContainer;

				var request = RestRequestBuilder.CreateNewRestRequest(resource, Method.POST)
					.AddAutheticationHeader()
					.AddAcceptLanguageHeader()
					.AddAcceptApplicationJsonHeader()
					.GetRequest();

				request.RequestFormat = DataFormat.Json;
				request.JsonSerializer = new CustomConverter ();
				request.AddBody(obj);

				client.ExecuteAsync(request, response =>
				{
					this.StatusCode = response.StatusCode;

					if (response.StatusCode != 0)
					{
    					try
    					{
							Utilities.WriteLine("Add {0} done in thread: {1}", typeof(T).ToString(), System.Threading.Thread.CurrentThread.ManagedThreadId);
						
							Object = Helpers.HandleGetResponse<T>(response);
							Content = response.Content;

							// Throwing here sends both error cases into the catch below, so
							// Exception is set and action runs through one path; the server's
							// Description is preferred over the generic text.
							if ((Object == null)||(Object.Id == null))
							{
								ErrorResponse = Helpers.HandlePostPutDeleteResponse(response);
								if (ErrorResponse != null) {
									throw new Exception(ErrorResponse.Description);
								}
								throw new Exception("Failed to add object");
							}

							action();
						}
						catch (Exception ex)
						{
							Exception = ex;
							action ();
						}
					}
					else
					{
						Exception = CheckAuthException () ? new UnauthorizedAccessException () : new Exception ("Bad http response");
						Content = "";
						action();
					}
				});

			}
			catch (Exception ex)
			{
				Exception = ex;
				action();
				Utilities.WriteLine("Remoteparser::AddObject {0} - {1}", resource, ex.Message);
			}
		}

        /// <summary>
        /// Callback PUT of obj to resource/Id, or to resource alone when PostWithoutId is set.
        /// </summary>
        public void UpdateObject(string resource, T obj, Action action)
        {
			try
			{
				var client = RestClientFactory.CreateRestClient(_baseUrl);
				client.CookieContainer = Utilities.CookieContainer;

				String id = "";
				if (!PostWithoutId)
				{
					// For obj.Id 7 this yields "/7", so a resource "items" becomes items/7.
					id = String.Format ("/{0}", obj.Id);
				}

				var request = RestRequestBuilder.CreateNewRestRequest(resource + id, Method.PUT)
					.AddAutheticationHeader()
					.AddAcceptLanguageHeader()
					.AddAcceptApplicationJsonHeader()
					.GetRequest();

				request.RequestFormat = DataFormat.Json;
				request.JsonSerializer = new CustomConverter ();
				request.AddBody(obj);

				client.ExecuteAsync(request, response =>
				{
					this.StatusCode = response.StatusCode;

					if (response.StatusCode != 0)
					{
    					try
    					{
							Utilities.WriteLine("Updated object ({1}) done in thread: {0}", System.Threading.Thread.CurrentThread.ManagedThreadId,resource);
							Object = Helpers.HandleGetResponse<T> (response);

							// Unlike AddObject, a reply with no Id and no readable error envelope
							// throws nothing here, so action runs with Object as parsed and
							// Exception left as it was.
							if ( (Object == null) || (Object.Id == null))
							{
								ErrorResponse = Helpers.HandlePostPutDeleteResponse (response);
								if (ErrorResponse != null)
								{
									throw new Exception(ErrorResponse.Description);
								}
							}

							action();
						}
						catch (Exception ex)
						{
							// Object is reset so a caller cannot read an object from this or an
							// earlier reply next to the new Exception.
							Object = default(T);
							Exception = ex;
							action ();
						}
					}
					else
					{
						Object = default(T);
						Exception = CheckAuthException () ? new UnauthorizedAccessException () : new Exception ("Bad http response");
						action();
					}
				});

			}
			catch (Exception ex)
			{
				Object = default(T);
				Exception = ex;
				action();
				Utilities.WriteLine("Remoteparser::UpdateObject {0} - {1}", resource, ex.Message);
			}
        }

		/// <summary>
		/// PUT that carries only query parameters and no body; the reply is read as a status
		/// envelope into Response.
		/// </summary>
		public void UpdateObject (string resource, Dictionary<string, string> parameters, Action action)
		{
			try
			{
				// The string from ConstructQueryString is appended directly to the resource path
				// rather than added through RestSharp parameters.
				string constraints = Utilities.ConstructQueryString (parameters);
				var client = RestClientFactory.CreateRestClient(_baseUrl);
				client.CookieContainer = Utilities.CookieContainer;

				var request = RestRequestBuilder.CreateNewRestRequest(resource + constraints, Method.PUT)
					.AddAutheticationHeader()
					.AddAcceptLanguageHeader()
					.GetRequest();
				
				client.ExecuteAsync(request, response =>
				{
					this.StatusCode = response.StatusCode;

					if (response.StatusCode != 0)
					{
						try
						{
							// Response is stored as returned and action runs without checking it,
							// so callers inspect Response and StatusCode themselves.
							Response = Helpers.HandlePostPutDeleteResponse (response);
							action();
						}
						catch (Exception ex)
						{
							Response = null;
							Exception = ex;
							action ();
						}
					}
					else
					{
						Response = null;
						Exception = CheckAuthException () ? new UnauthorizedAccessException () : new Exception ("Bad http response");
						action();
					}
				});

			}
			catch (Exception ex)
			{
				Response = null;
				Exception = ex;
				action();
				Utilities.WriteLine("Remoteparser::UpdateObject {0} - {1}", resource, ex.Message);
			}
		}

		/// <summary>
		/// Task variant of the object PUT; it always targets resource/Id regardless of
		/// PostWithoutId, and resolves only with a parsed object carrying an Id.
		/// </summary>
		public async Task<T> UpdateObject (string resource, T obj)
		{
			var tcs = new TaskCompletionSource<T>();

			try
			{
				var client = RestClientFactory.CreateRestClient(_baseUrl);
				client.CookieContainer = Utilities.CookieContainer;

				String id = String.Format("/{0}",obj.Id);

				var request = RestRequestBuilder.CreateNewRestRequest(resource + id, Method.PUT)
					.AddAutheticationHeader()
					.AddAcceptLanguageHeader()
					.AddAcceptApplicationJsonHeader()
					.GetRequest();

				request.RequestFormat = DataFormat.Json;
				request.JsonSerializer = new CustomConverter();
				request.AddBody(obj);

				client.ExecuteAsync(request, response =>
				{
					this.StatusCode = response.StatusCode;

					if (response.StatusCode != 0)
					{
						try
						{
							Object = Helpers.HandleGetResponse<T>(response);

							if ((Object == null) || (Object.Id == null))
							{
								ErrorResponse = Helpers.HandlePostPutDeleteResponse(response);
								if (ErrorResponse != null)
								{
									tcs.TrySetException(new Exception(ErrorResponse.Description));
								}
								else
								{
									tcs.TrySetException(new Exception("Failed to update receipt"));
								}
							}
							else
							{
								tcs.SetResult(Object);
							}
						}
						catch (Exception ex)
						{
							tcs.TrySetException(ex);
						}
					}
					else
					{
						Response = null;
						tcs.TrySetException(CheckAuthException() ? new UnauthorizedAccessException() : new Exception("Bad http response"));
					}
				});
			}
			catch (Exception ex)
			{
				tcs.TrySetException(ex);
				Utilities.WriteLine("Remoteparser::UpdateObject {0} - {1}", resource, ex.Message);
			}

			return await tcs.Task;
		}

		/// <summary>
		/// Task variant of AddObject; it resolves only with a parsed object carrying an Id,
		/// otherwise it faults with the server's Description or a generic message.
		/// </summary>
		public async Task<T> AddObject (string resource, T obj)
		{
			var tcs = new TaskCompletionSource<T>();

			try
			{

				var client = RestClientFactory.CreateRestClient(_baseUrl);
				client.CookieContainer = Utilities.CookieContainer;

				var request = RestRequestBuilder.CreateNewRestRequest(resource, Method.POST)
					.AddAutheticationHeader()
					.AddAcceptLanguageHeader()
					.AddAcceptApplicationJsonHeader()
					.GetRequest();

				request.RequestFormat = DataFormat.Json;
				request.JsonSerializer = new CustomConverter ();
				request.AddBody(obj);

				client.ExecuteAsync(request, response =>
				{
					this.StatusCode = response.StatusCode;

					if (response.StatusCode != 0)
					{
    					try
    					{
							Object = Helpers.HandleGetResponse<T> (response);

							if ((Object == null) || (Object.Id == null))
							{
								ErrorResponse = Helpers.HandlePostPutDeleteResponse (response);
								if (ErrorResponse != null)
								{
									tcs.TrySetException(new Exception(ErrorResponse.Description));
								}
								else
								{
									tcs.TrySetException(new Exception("Failed to add store"));
								}
							}
							else
							{
								tcs.SetResult(Object);
							}
						}
						catch (Exception ex)
						{
							tcs.TrySetException(ex);
						}
					}
					else
					{
						tcs.TrySetException (CheckAuthException () ? new UnauthorizedAccessException () : new Exception ("Bad http response"));
					}
				});

			}
			catch (Exception ex)
			{
				tcs.TrySetException(ex);
				Utilities.WriteLine("Remoteparser::AddObject {0} - {1}", resource, ex.Message);
			}

			return await tcs.Task;
		}

		/// <summary>
		/// Task GET whose parameters go into the path as a query string and whose reply must parse
		/// into a T with an Id.
		/// </summary>
		public async Task<T> DoGet (string resource, Dictionary<string, string> parameters)
		{
			var tcs = new TaskCompletionSource<T>();

			try
			{
				var client = RestClientFactory.CreateRestClient(_baseUrl);
                client.CookieContainer = Utilities.CookieContainer;

                var constraint = Utilities.ConstructQueryString (parameters);

				var request = RestRequestBuilder.CreateNewRestRequest(resource + constraint, Method.GET)
					.AddAutheticationHeader()
					.AddAcceptLanguageHeader()
					.AddAcceptApplicationJsonHeader()
                    .AddLanguageParameter()
					.GetRequest();

				client.ExecuteAsync(request, response =>
				{
					this.StatusCode = response.StatusCode;
					// Content is stored before the status check, so even a failed parse leaves the
					// raw body available.
					Content = response.Content;

					if (response.StatusCode != 0)
					{
    					try
    					{
							Object = Helpers.HandleGetResponse<T> (response);

							if ((Object == null) || (Object.Id == null))
							{
								ErrorResponse = Helpers.HandlePostPutDeleteResponse (response);
								if (ErrorResponse != null)
								{
									tcs.TrySetException(new Exception(ErrorResponse.Message));
								}
								else
								{
									tcs.TrySetException(new Exception("Failed to execute GET method"));
								}
							}
							else
							{
								tcs.SetResult(Object);
							}
						}
						catch (Exception ex)
						{
							tcs.TrySetException(ex);
						}
					}
					else
					{
						tcs.TrySetException (CheckAuthException () ? new UnauthorizedAccessException () : new Exception ("Bad http response"));
					}
				});
			}
			catch (Exception ex)
			{
				tcs.TrySetException(ex);
				Utilities.WriteLine("Remoteparser::DoGet {0} - {1}", resource, ex.Message);
			}

			return await tcs.Task;
		}

		/// <summary>
		/// Callback GET with builder-added parameters plus the language and RightNow parameters;
		/// any parsed reply counts as success here, even one lacking an Id.
		/// </summary>
		public void DoGet (string resource, Dictionary<string, string> parameters, Action action)
		{
			try
			{
				var client = RestClientFactory.CreateRestClient(_baseUrl);
				client.CookieContainer = Utilities.CookieContainer;

				var request = RestRequestBuilder.CreateNewRestRequest(resource, Method.GET)
					.AddAutheticationHeader()
					.AddAcceptLanguageHeader()
					.AddLanguageParameter()
					.AddRightNowParameter()
					.AddParameters(parameters)
					.GetRequest();

				client.ExecuteAsync(request, response =>
				{
					this.StatusCode = response.StatusCode;

					if (response.StatusCode != 0)
					{
						try
						{
							// Object is stored without an Id check, so callers must validate it
							// themselves.
							Object = Helpers.HandleGetResponse<T> (response);
							action ();
						}
						catch (Exception ex)
						{
							Object = default(T);
							Exception = ex;
							action ();
						}
					}
					else
					{
						Object = default(T);
						Exception = CheckAuthException () ? new UnauthorizedAccessException () : new Exception ("Bad http response");
						action ();
					}
				});
			}
			catch (Exception ex)
			{
				Object = default(T);
				Exception = ex;
				action ();
				Utilities.WriteLine ("Remoteparser::DoGet {0} - {1}", resource, ex.Message);
			}
		}
			

        /// <summary>
        /// Callback POST that keeps the raw reply in Content and RawBytes instead of parsing it
        /// into T.
        /// </summary>
        public async void DoPostObject(string resource, T obj, Action action)
        {
            try
            {
                var client = RestClientFactory.CreateRestClient(_baseUrl);
                client.CookieContainer = Utilities.CookieContainer;

                var builder = RestRequestBuilder.CreateNewRestRequest(resource, Method.POST)
                    .AddAutheticationHeader()
                    .AddAcceptLanguageHeader();
                
                // This exact resource string asks for HTML; every other resource asks for JSON.
                if (resource == "expensereports/preview")
                {
                    builder.AddAcceptApplicationHtmlHeader();
                }
                else
                {
                    builder.AddAcceptApplicationJsonHeader();
                }
                
                var request = builder.GetRequest();

                request.RequestFormat = DataFormat.Json;
                request.JsonSerializer = new CustomConverter();
                request.AddBody(obj);

                client.ExecuteAsync(request, response =>
                {
                    this.StatusCode = response.StatusCode;
                    if (response.StatusCode != 0)
                    {
                        // Only 200 counts as success; a 201 or 204 takes the error path with
                        // RestSharp's ErrorException or a generic exception.
                        if (response.StatusCode == HttpStatusCode.OK)
                        {
                            Content = response.Content;
                            // RawBytes keeps the undecoded body, so callers can use replies that
                            // are not text.
                            RawBytes = response.RawBytes;
                            action();
                        }
                        else
                        {
                            this.Exception = response.ErrorException ?? new Exception("Bad http response");
                            action();
                        }
                    }
                    else
                    {
                        this.Exception = CheckAuthException() ? new UnauthorizedAccessException() : new Exception("Bad http response");
                        this.Content = "";
                        action();
                    };
                    

                });
            }
            catch (Exception ex)
            {
                this.Exception = ex;
                action();
                Utilities.WriteLine("Remoteparser::DoPostObject {0} - {1}", resource, ex.Message);
            }
        }

		/// <summary>
		/// Bodyless PUT to url with the same 200-only success rule as DoPostObject; its client
		/// comes from new RestClient rather than RestClientFactory.
		/// </summary>
		public void DoPut(string url, Action action)
		{
			try
			{
				var client = new RestClient (_baseUrl);
				client.CookieContainer = Utilities.CookieContainer;
				
				var request = RestRequestBuilder.CreateNewRestRequest (url, Method.PUT)
					.AddAutheticationHeader ()
					.AddAcceptLanguageHeader ()
					.AddAcceptApplicationJsonHeader ()
					.GetRequest ();


				client.ExecuteAsync (request, response => {
					this.StatusCode = response.StatusCode;
					if (response.StatusCode != 0) {
						if (response.StatusCode == HttpStatusCode.OK) {
							Content = response.Content;
							RawBytes = response.RawBytes;
							action ();
						} else {
							this.Exception = response.ErrorException;
							action ();
						}
					} else {
						this.Content = "";
						this.Exception = CheckAuthException () ? new UnauthorizedAccessException () : new Exception ("Bad http response");
						action ();
					}

				});
			}
			catch (Exception ex) {
				Exception = ex;
				action ();
				Utilities.WriteLine ("Remoteparser::DoPut {0} - {1}", url, ex.Message);
			}
		}

		/// <summary>
		/// Callback POST whose parameters go through AddParameters and no body is added; on 200 the
		/// raw body and bytes are kept, otherwise Content is blanked and Exception set.
		/// </summary>
		public async void DoPostParams(string resource, Dictionary<string, string> parameters, Action action)
		{
			try
			{
				var client = RestClientFactory.CreateRestClient(_baseUrl);
				client.CookieContainer = Utilities.CookieContainer;

				var request = RestRequestBuilder.CreateNewRestRequest(resource, Method.POST)
					.AddAutheticationHeader()
					.AddAcceptLanguageHeader()
					.AddAcceptApplicationJsonHeader()
					.AddParameters(parameters)
					.GetRequest();

				request.RequestFormat = DataFormat.Json;
				request.JsonSerializer = new CustomConverter();

				client.ExecuteAsync(request, response =>
				{
					this.StatusCode = response.StatusCode;
					if (response.StatusCode != 0)
					{
						if (response.StatusCode == HttpStatusCode.OK)
						{
							Content = response.Content;
							RawBytes = response.RawBytes;
							action();
						}
						else
						{
							this.Content = "";
							this.Exception = response.ErrorException ?? new Exception("Bad http response");
							action();
						}
					}
					else
					{
						this.Content = "";
						this.Exception = CheckAuthException() ? new UnauthorizedAccessException() : new Exception("Bad http response");
						action();
					};


				});
			}
			catch (Exception ex)
			{
				this.Exception = ex;
				action();
				Utilities.WriteLine("Remoteparser::DoPostParams {0} - {1}", resource, ex.Message);
			}
		}

	    /// <summary>
	    /// Probes the me endpoint with the stored token and returns true only when the server
	    /// answers 401, raising the unauthorized event first. It blocks the calling thread, which
	    /// for its callers in this class is a response callback.
	    /// </summary>
	    public bool CheckAuthException()
	    {
	        using (var webClient = new GzipWebClient ())
	        {
	            try
	            {
	                // With an empty token no probe is made and the method returns false, so a
	                // missing login is reported as a generic failure.
	                if (!string.IsNullOrEmpty(Utilities.LoginInfo.AuthenticationToken))
	                    webClient.DownloadData(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL + "me?authenticationToken=" + Uri.EscapeDataString (Utilities.LoginInfo.AuthenticationToken));
	            }
	            catch (WebException ex)
	            {
	                // Only a WebException carrying HTTP 401 counts; other status codes, missing
	                // responses and a successful probe fall through to false, while exceptions of
	                // other types propagate to the caller.
	                if (ex.Response != null && ex.Response is HttpWebResponse && (int) (ex.Response as HttpWebResponse).StatusCode == 401)
	                {
	                    Utilities.WriteLine("Unauthorized so generating an Unauthorized event");
						Utilities.CreateUnauthorizedAccessEvent ();
	                    return true;
	                }
	            }
	        }
	        return false;
	    }
    }
}
