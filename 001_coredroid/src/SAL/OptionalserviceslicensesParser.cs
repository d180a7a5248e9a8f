/*
 * Fetches the optional services licenses for the current user with a single GET. It stores them in
 * Optionalserviceslicenses, or stores the exception on failure, before invoking the caller's
 * action.
 */
using System;
using com.torrolix.mobile.core.BL;

namespace com.torrolix.mobile.core.SAL
{
    public class OptionalserviceslicensesParser
    {
        public OptionalserviceslicensesParser()
        {
        }

        public OptionalServicesLicenses Optionalserviceslicenses { get; set; }
        public Exception Exception { get; set; }
        public Response ErrorResponse { get; set; }

        public void GetOptionalserviceslicensesParser(DateTime lastupdate, Action action)
        {
            RemoteParser<OptionalServicesLicenses, OptionalServicesLicenses> parser = new RemoteParser<OptionalServicesLicenses, OptionalServicesLicenses>(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
            System.Collections.Generic.Dictionary<String, String> queryParameters = new System.Collections.Generic.Dictionary<string, string>();
            
            // A MinValue lastupdate sends no changedSince filter; any other value is labelled UTC
            // as is.
            if (lastupdate != DateTime.MinValue)
            {
                queryParameters.Add("changedSince", DateTime.SpecifyKind(lastupdate, DateTimeKind.Utc).ToString("yyyy'-'MM'-'ddTHH':'mm':'ssZ"));
            }
            // Unlike the other parsers, this uses DoGet and reads parser.Object, a single item,
            // rather than a list.
            parser.DoGet("/me/optionalserviceslicenses", queryParameters, () =>
            {
                if (parser.Exception == null)
                {
                    Optionalserviceslicenses = parser.Object;
                }
                else
                {
                    Optionalserviceslicenses = null;
                    Exception = parser.Exception;
                }

                // action runs on both paths; on failure Optionalserviceslicenses is null and
                // Exception holds the cause.
                action();

            });
        }
    }
}
