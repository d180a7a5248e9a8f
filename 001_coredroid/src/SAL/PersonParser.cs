/*
 * Wraps the REST calls about the signed-in person, their tags, devices, organizations, feeds,
 * counters, phone number and destinations, all sent to the current target's BaseAPIURL through
 * RemoteParser or Helpers. Two styles sit side by side. The callback methods store their result in
 * one of the public properties, or store null there and copy the error into Exception, and then
 * invoke the given Action, so callers read the property inside that action. The async methods
 * return their result directly and touch none of the properties. Because one instance shares these
 * properties across calls, overlapping callback calls of the same kind overwrite each other's
 * result.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using com.torrolix.mobile.core.BL;
using Newtonsoft.Json.Linq;
using Android.Provider;
using com.torrolix.mobile.core.DAL;

namespace com.torrolix.mobile.core.SAL
{
    /// <summary>
    /// One instance keeps the outcome of the latest callback call of each kind, and nothing resets
    /// these properties between calls.
    /// </summary>
    public class PersonParser
    {


        public Person Person { get; set; }

        public Response Response { get; set; }

        public TagList TagList { get; set; }

        public Tag Tag { get; set; }

        public OrganizationList Organizations { get; set; }

        /// <summary>
        /// Set by every callback method when its call fails. A later successful call leaves it
        /// unchanged, so check the matching result property for null before trusting it.
        /// </summary>
        public Exception Exception { get; set; }

        public DestinationList Destinations { get; set; }

        /// <summary>
        /// Fetches the signed-in person from "me/" with maxAdminOrgs=50. Passing DateTime.MinValue
        /// leaves out changedSince, so the request is not limited to changes since lastUpdate.
        /// </summary>
        public void GetPerson(DateTime lastUpdate, Action action)
        {
            var parser = new RemoteParser<Person, Person>(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
            var parameters = new Dictionary<string, string>();
            // DateTime.MinValue means there was no earlier sync. SpecifyKind only relabels the
            // value as UTC without shifting its clock time. The format then writes year-month-day,
            // a literal T, hour:minute:second and a literal Z.
            if (lastUpdate != DateTime.MinValue)
            {
                parameters.Add("changedSince", DateTime.SpecifyKind(lastUpdate, DateTimeKind.Utc).ToString("yyyy'-'MM'-'ddTHH':'mm':'ssZ"));
            }
            parameters.Add("maxAdminOrgs", "50");
            // The lambda runs once the request finishes, and both branches call action so the
            // caller is always notified. The caller must then read Person, which is null on
            // failure, and Exception.
            parser.DoGet("me/", parameters, () =>
            {
                if (parser.Exception == null)
                {
                    this.Person = parser.Object;
                    action();
                }
                else
                {
                    this.Person = null;
                    this.Exception = parser.Exception;
                    action();
                }
            });
        }


        /// <summary>
        /// Sends person to "me/" through UpdateObject with PostWithoutId set. On success it
        /// replaces Person with the object the parser returns.
        /// </summary>
        public void UpdatePerson(Person person, Action action)
        {
            var parser = new RemoteParser<Person, Person>(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
            parser.PostWithoutId = true;
            parser.UpdateObject("me/", person, () =>
            {
                if (parser.Exception == null)
                {
                    this.Person = parser.Object;

                    action.Invoke();
                }
                else
                {
                    this.Person = null;
                    this.Exception = parser.Exception;
                    action.Invoke();
                }
            });
        }


        /// <summary>
        /// Loads the tag list, optionally only the tags changed since lastUpdate. The result lands
        /// in TagList, or TagList becomes null and Exception is set.
        /// </summary>
        public void GetTags(DateTime lastUpdate, Action action)
        {
            var parser = new RemoteParser<Tag, TagList>(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
            var parameters = new Dictionary<string, string>();
            if (lastUpdate != DateTime.MinValue)
            {
                parameters.Add("changedSince", DateTime.SpecifyKind(lastUpdate, DateTimeKind.Utc).ToString("yyyy'-'MM'-'ddTHH':'mm':'ssZ"));
            }
            parser.GetObjects("tags", parameters, () =>
            {
                if (parser.Exception == null)
                {
                    this.TagList = parser.Objects;

                    action.Invoke();
                }
                else
                {
                    this.TagList = null;
                    this.Exception = parser.Exception;
                    action.Invoke();
                }
            });

        }


        /// <summary>
        /// Stores the single tag the parser returns in Tag. AddTag below is identical except that
        /// it calls AddObject instead of UpdateObject on "tags".
        /// </summary>
        public void UpdateTag(Tag tag, Action action)
        {
            var parser = new RemoteParser<Tag, TagList>(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
            parser.UpdateObject("tags", tag, () =>
            {
                if (parser.Exception == null)
                {
                    this.Tag = parser.Object;

                    action.Invoke();
                }
                else
                {
                    this.Tag = null;
                    this.Exception = parser.Exception;
                    action.Invoke();
                }
            });

        }

        /// <summary>
        /// Same result handling as UpdateTag; a success overwrites Tag with the tag as the server
        /// returns it.
        /// </summary>
        public void AddTag(Tag tag, Action action)
        {
            var parser = new RemoteParser<Tag, TagList>(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
            parser.AddObject("tags", tag, () =>
            {
                if (parser.Exception == null)
                {
                    this.Tag = parser.Object;

                    action.Invoke();
                }
                else
                {
                    this.Tag = null;
                    this.Exception = parser.Exception;
                    action.Invoke();
                }
            });

        }
        /// <summary>
        /// Posts the device record to "me/devices". Unlike the other callback methods it ignores
        /// the parsed object and turns the raw response content into a Response through
        /// Helpers.DeserializeResponse.
        /// </summary>
        public void UpdateDevice(Device device, Action action)
        {
            var parser = new RemoteParser<Device, Device>(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
            parser.DoPostObject("me/devices", device, () =>
            {
                if (parser.Exception == null)
                {
                    this.Response = Helpers.DeserializeResponse(parser.Content);
                    action.Invoke();
                }
                else
                {
                    this.Response = null;
                    this.Exception = parser.Exception;
                    action.Invoke();
                }
            });
        }

        public void GetOrganizations(DateTime lastUpdate, Action action)
        {
            var parser = new RemoteParser<Organization, OrganizationList>(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
            var parameters = new Dictionary<string, string>();
            // Requests the full organization format with congestion, food and fuel benefit
            // categories and without accounting numbers. JintHttpClient.Get sends the same flags
            // for a single organization.
            parameters.Add("format", "full");
            parameters.Add("includeAccountingNumbers", "false");
            parameters.Add("includeCongestionBenefitCategories", "true");
            parameters.Add("includeFoodBenefitsCategories", "true");
            parameters.Add("includeFuelBenefitCategories", "true");
            if (lastUpdate != DateTime.MinValue)
            {
                parameters.Add("changedSince", DateTime.SpecifyKind(lastUpdate, DateTimeKind.Utc).ToString("yyyy'-'MM'-'ddTHH':'mm':'ssZ"));
            }
            parser.GetObjects("organizations", parameters, () =>
            {
                if (parser.Exception == null)
                {
                    this.Organizations = parser.Objects;
                    action.Invoke();
                }
                else
                {
                    this.Organizations = null;
                    this.Exception = parser.Exception;
                    action.Invoke();
                }
            });

        }
        /// <summary>
        /// Builds the path organizations/{id}/feeds, so an organizationId of "abc" gives
        /// "organizations/abc/feeds", and returns the parsed list.
        /// </summary>
        public async Task<List<Feed>> GetFeeds(String organizationId)
        {
            var parser = new RemoteParser<Feed, List<Feed>>(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
            
            string command = string.Format("{0}/{1}/feeds", "organizations", organizationId);
            var task = parser.GetObjects(command);
            // Awaiting first means task.Result below reads an already finished task and does not
            // block. A faulted task throws here at the await.
            await task;

            return task.Result;
        }


        /// <summary>
        /// Follows the same pattern as GetFeeds, for the person's own feed items at "me/feeds".
        /// </summary>
        public async Task<List<FeedItem>> GetPersonalFeedItems()
        {
            var parser = new RemoteParser<FeedItem, List<FeedItem>>(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
            var task = parser.GetObjects("me/feeds");
            await task;

            return task.Result;
        }


        public async Task<Counters> GetCounters()
        {
            // Counters is both the item type and the result type, so the parser yields one
            // Counters object from "me/counters".
            var parser = new RemoteParser<Counters, Counters>(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
            var task = parser.GetObjects("me/counters");
            await task;

            return task.Result;
        }

        /// <summary>
        /// Deletes the account through Helpers.DoDeleteObject on "/me/", which has a leading slash
        /// unlike the other paths. The reply maps to true only when its result equals "success",
        /// and to false for any other or missing reply.
        /// </summary>
        public async Task<bool> DeleteAccount()
        {   
            var tcs = new TaskCompletionSource<bool>();

            var task = Helpers.DoDeleteObject("/me/", null);
            try
            {
                await task;
                var response = task.Result;
                if (response != null && response["result"] != null && response["result"].ToString() == "success")
                {
                    tcs.SetResult(true);
                }
                else
                {
                    tcs.SetResult(false);
                }
            }
            catch (Exception ex)
            {
                // A failed request is put on the completion source, so awaiting the returned task
                // rethrows it to the caller.
                tcs.SetException(ex);
            }
            return await tcs.Task;
            
        }

        /// <summary>
        /// Posts phoneNumber and region to "me/phoneNumber". The task ends with true when result is
        /// "success", and faults with an Exception carrying the server's message when the reply has
        /// one. Otherwise it ends with false.
        /// </summary>
        public async Task<bool> SetPhoneNumber(string phoneNumber, string region){
            var tcs = new TaskCompletionSource<bool>();

            var body = new JObject();
            body["phoneNumber"] = phoneNumber;
            body["region"] = region;
            var task = Helpers.DoPostObject("me/phoneNumber", body);
            try
            {
                await task;
                var response = task.Result;
                if (response != null && response["result"] != null && response["result"].ToString() == "success")
                {
                    tcs.SetResult(true);
                }
                else if (response != null && response["message"] != null)
                {
                    // Each call sets the source once, by exactly one of these branches or the
                    // catch.
                    tcs.TrySetException(new Exception(response["message"].ToString()));
                }
                else
                {
                    tcs.SetResult(false);
                }
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
            return await tcs.Task;
        }


        /// <summary>
        /// Set the verificationCode to confirm the phone number
        /// Will return base on success the new confirmed phoneNumber or null.
        /// If it failes it will throw an exception with details.
        /// </summary>
        /// <returns>The phone number.</returns>
        /// <param name="verificationCode">Verification code.</param>
        public async Task<string> ConfirmPhoneNumber(string verificationCode){
            var tcs = new TaskCompletionSource<string>();

            var body = new JObject();
            body["verificationCode"] = verificationCode;
            // Posts to the same "me/phoneNumber" path as SetPhoneNumber, but with only
            // verificationCode in the body.
            var task = Helpers.DoPostObject("me/phoneNumber", body);
            try
            {
                await task;
                var response = task.Result;
                // A success reply that lacks newPhoneNumber still yields null, just like a failed
                // result.
                if (response != null && response["result"] != null && response["result"].ToString() == "success" && response["newPhoneNumber"] != null)
                {
                    tcs.SetResult(response["newPhoneNumber"].ToString());
                }
                else
                {
                    tcs.SetResult(null);
                }
            }
            catch (Exception ex)
            {
                tcs.TrySetException(ex);
            }
            return await tcs.Task;
        }


        /// <summary>
        /// Async twin of the callback overload below. It sends the same changedSince and
        /// organizationId parameters to "countries/destinations", but returns the list instead of
        /// storing it in Destinations.
        /// </summary>
        public async Task<DestinationList> GetDestinations(DateTime lastUpdate, string organizationId)
        {
            var parser = new RemoteParser<Destination, DestinationList>(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
            var parameters = new Dictionary<string, string>();
            if (lastUpdate != DateTime.MinValue)
            {
                parameters.Add("changedSince", DateTime.SpecifyKind(lastUpdate, DateTimeKind.Utc).ToString("yyyy'-'MM'-'ddTHH':'mm':'ssZ"));
            }
            parameters.Add("organizationId", organizationId);
            var task = parser.GetObjects("countries/destinations", parameters);
            await task;
            return task.Result;
        }

        /// <summary>
        /// Callback form: stores the list in Destinations, or sets it to null and records
        /// Exception, before invoking action.
        /// </summary>
        public void GetDestinations(DateTime lastUpdate, String organizationId, Action action)
        {
            var parser = new RemoteParser<Destination, DestinationList>(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
            var parameters = new Dictionary<string, string>();
            if (lastUpdate != DateTime.MinValue)
            {
                parameters.Add("changedSince", DateTime.SpecifyKind(lastUpdate, DateTimeKind.Utc).ToString("yyyy'-'MM'-'ddTHH':'mm':'ssZ"));
            }
            parameters.Add("organizationId", organizationId);
            parser.GetObjects("countries/destinations", parameters, () =>
            {
                if (parser.Exception == null)
                {
                    this.Destinations = parser.Objects;
                    action.Invoke();
                }
                else
                {
                    this.Destinations = null;
                    this.Exception = parser.Exception;
                    action.Invoke();
                }
            });
        }
    }
}
