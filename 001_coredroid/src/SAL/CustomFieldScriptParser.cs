/*
 * Downloads custom field scripts and custom field list resources, leaving the outcome in this
 * instance's properties for the caller's action to read. Each method creates its own RemoteParser
 * on the current target's base URL. Its completion callback either stores the result or records
 * the exception and error response, then calls action. Scripts are requested by checksum, while
 * list resources use an optional changedSince timestamp.
 */
using System;
using System.Collections.Generic;
using com.torrolix.mobile.core.BL;

namespace com.torrolix.mobile.core.SAL
{
    public class CustomFieldScriptParser
    {
        public CustomFieldScriptList CustomFieldScripts { get; set; }
        public CustomFieldScript CustomFieldScript { get; set; }
        public CustomFieldScriptListResource CustomFieldScriptsListResource { get; set; }
        public CustomFieldScriptListResourceList CustomFieldScriptListResources { get; set; }
        public Exception Exception { get; set; }
        public Response ErrorResponse { get; set; }

        public void GetCustomFieldScripts(string lastUpdateChecksum, Action action)
        {
            RemoteParser<CustomFieldScript, CustomFieldScript> parser = new RemoteParser<CustomFieldScript, CustomFieldScript>(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
            Dictionary<String, String> queryParameters = new Dictionary<String, String>();
            // The previous checksum is sent as is, with no MinValue-style check like the
            // date-based calls have.
            queryParameters.Add("updateChecksum", lastUpdateChecksum);
            
            parser.GetObjects("me/customfields/scripts", queryParameters, () => {
                if (parser.Exception == null)
                {
                    // The parser's list type here is CustomFieldScript itself, so parser.Objects
                    // holds one script, which is wrapped in a new single-item
                    // CustomFieldScriptList.
                    CustomFieldScripts = new CustomFieldScriptList();
                    CustomFieldScripts.CustomFieldScripts = new List<CustomFieldScript>();
                    CustomFieldScripts.CustomFieldScripts.Add(parser.Objects);
                }
                else
                {
                    ErrorResponse = parser.ErrorResponse;
                    CustomFieldScripts = null;
                    Exception = parser.Exception;
                }
                action();

            }, false);
        }

        public void GetCustomFieldScriptLists(DateTime lastUpdated, Action action)
        {
            RemoteParser<CustomFieldScriptListResource, CustomFieldScriptListResourceList> parser = new RemoteParser<CustomFieldScriptListResource, CustomFieldScriptListResourceList>(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
            Dictionary<String, String> queryParameters = new Dictionary<String, String>();

            // DateTime.MinValue omits changedSince and fetches every list. Other values are
            // relabelled UTC without conversion, so 09:05:00 becomes ...T09:05:00Z.
            if (lastUpdated != DateTime.MinValue)
            {
                queryParameters.Add("changedSince", DateTime.SpecifyKind(lastUpdated, DateTimeKind.Utc).ToString("yyyy'-'MM'-'ddTHH':'mm':'ssZ"));
            }

            parser.GetObjects("/me/customfields/lists", queryParameters, () =>
            {
                if (parser.Exception == null)
                {
                    CustomFieldScriptListResources = new CustomFieldScriptListResourceList();
                    // This assignment replaces the list created just above, so the stored result
                    // is exactly what parser.Objects returns.
                    CustomFieldScriptListResources = parser.Objects;
                }
                else
                {
                    ErrorResponse = parser.ErrorResponse;
                    CustomFieldScriptListResources = null;
                    Exception = parser.Exception;
                }
                action();

            }, false);
            
        }
    }
}
