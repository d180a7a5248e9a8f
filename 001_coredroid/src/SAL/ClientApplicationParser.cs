/*
 * Fetches the client application settings for the current target and exposes them through
 * ClientApplication, Exception and ErrorResponse once the caller's action runs.
 */
using System;
using System.Collections.Generic;
using com.torrolix.mobile.core.BL;
using Newtonsoft.Json.Linq;
using static System.String;

namespace com.torrolix.mobile.core.SAL
{
    public class ClientApplicationParser
    {
        public ClientApplication ClientApplication { get; set; }
        public Exception Exception { get; set; }
        public Response ErrorResponse { get; set; }

        public void GetClientApplication(DateTime lastUpdate, Action action)
        {
            RemoteParser<ClientApplication, ClientApplication> parser = new RemoteParser<ClientApplication, ClientApplication>(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
            Dictionary<String, String> queryParameters = new Dictionary<string, string>();

            // With DateTime.MinValue the changedSince filter is omitted; otherwise the time is
            // labelled UTC unchanged and sent with literal T and Z.
            if (lastUpdate != DateTime.MinValue)
            {
                queryParameters.Add("changedSince", DateTime.SpecifyKind(lastUpdate, DateTimeKind.Utc).ToString("yyyy'-'MM'-'ddTHH':'mm':'ssZ"));
            }
            parser.GetObjects("/clientapplication", queryParameters, () =>
            {
                if (parser.Exception == null)
                {
                    // The raw response text is parsed here rather than read from parser.Objects,
                    // because the JObject is passed along with the deserialized instance to
                    // Utilities.ParseClientApplication by ref.
                    var data = JObject.Parse(parser.Content);
                    var ca = data?.ToObject<ClientApplication>();
                    // If deserialization yields null, ClientApplication keeps its previous value
                    // and no error is recorded, but action still runs.
                    if (ca != null)
                    {
                        Utilities.ParseClientApplication(ref ca, data);
                        ClientApplication = ca;

                    }

                }
                else
                {
                    ErrorResponse = parser.ErrorResponse;
                    ClientApplication = null;
                    Exception = parser.Exception;
                }

                action();

            }, true);
        }
    }
}
