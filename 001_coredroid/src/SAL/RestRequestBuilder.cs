/*
 * Fluent wrapper around a RestSharp RestRequest. The constructor or CreateNewRestRequest fixes the
 * resource and method. Each Add method puts a header or parameter on the same request and returns
 * the builder for chaining. GetRequest hands out the built request. Each Add method first checks
 * that the request exists.
 */
using System;
using RestSharp;
using System.Collections.Generic;

namespace com.torrolix.mobile.core.SAL
{
	public class RestRequestBuilder
	{
		RestRequest _request;

		public RestRequestBuilder(string resourceUrl, Method requestMethod)
		{
			_request = new RestRequest (resourceUrl, requestMethod);
		}

		public static RestRequestBuilder CreateNewRestRequest(string resourceUrl, Method requestMethod)
		{
			return new RestRequestBuilder (resourceUrl, requestMethod);
		}

		public RestRequest GetRequest()
		{
			return _request;
		}

		/// <summary>
		/// With no argument this is the same as AddContentTypeApplicationJsonHeader.
		/// </summary>
		public RestRequestBuilder AddContentTypeHeader(string contentType = "application/json")
		{
			if (_request != null) {
				AddHeader ("Content-Type", contentType);
			}
			return this;
		}

		public RestRequestBuilder AddContentTypeApplicationJsonHeader()
		{
			return AddContentTypeHeader ("application/json");
		}
		public RestRequestBuilder AddAcceptLanguageHeader()
		{
			if (_request != null) {
				AddHeader ("Accept-Language", Constants.DEVICE_LANG);
			}
			return this;
		}

		/// <summary>
		/// The token is read from Utilities.LoginInfo at the moment of the call, so a later login
		/// does not update a request that is already built.
		/// </summary>
		public RestRequestBuilder AddAutheticationHeader()
		{
			if (_request != null) {
				AddHeader ("X-Torrolix-AuthenticationToken", Utilities.LoginInfo.AuthenticationToken);
			}
			return this;
		}

		public RestRequestBuilder AddAcceptApplicationJsonHeader()
		{
			if (_request != null) {
				AddHeader ("Accept", "application/json");
			}
			return this;
		}

		public RestRequestBuilder AddAcceptApplicationHtmlHeader()
		{
			if (_request != null) {
				AddHeader ("Accept", "application/html");
			}
			return this;
		}

		public RestRequestBuilder AddAcceptEncodingDeflateGZipHeader()
		{
			if (_request != null) {
				AddHeader ("Accept-Encoding", "gzip,deflate");
			}
			return this;
		}

		public RestRequestBuilder AddHeader(string key, string value)
		{
			if (_request != null) {
				_request.AddHeader (key, value);
			}
			return this;
		}

		/// <summary>
		/// Without a type, values go to the query string.
		/// </summary>
		public RestRequestBuilder AddParameter(string key, string value, ParameterType paramType = ParameterType.QueryString)
		{
			if (_request != null) {
				_request.AddParameter (key, value, paramType);
			}
			return this;
		}

		/// <summary>
		/// Every pair becomes a query-string parameter. A null dictionary adds nothing.
		/// </summary>
		public RestRequestBuilder AddParameters(Dictionary<string, string> parameters)
		{
			if (_request != null && parameters != null) {
				foreach(var pair in parameters) {
					AddParameter (pair.Key, pair.Value);
				}
			}
			return this;
		}

		public RestRequestBuilder AddLanguageParameter()
		{
			if (_request != null) {
				AddParameter ("lang", Constants.DEVICE_LANG);
			}
			return this;
		}

		/// <summary>
		/// Converts the local clock to UTC and formats it with a trailing Z, the same pattern
		/// ReceiptParser uses for changedSince.
		/// </summary>
		public RestRequestBuilder AddRightNowParameter()
		{
			if (_request != null) {
				AddParameter ("rightNow", DateTime.SpecifyKind(DateTime.Now.ToUniversalTime(), DateTimeKind.Utc).ToString ("yyyy'-'MM'-'ddTHH':'mm':'ssZ"));
			}
			return this;
		}

		/// <summary>
		/// Only the millisecond part of the local clock is used, so the value is 0 to 999 and can
		/// repeat.
		/// </summary>
		public RestRequestBuilder AddRandomParameter()
		{
			if (_request != null) {
				AddParameter ("random", DateTime.Now.Millisecond.ToString());
			}
			return this;
		}
	}
}
