/*
 * Wraps the store and country endpoints of the current target's API and keeps the latest results
 * in the shared Stores, Store, Countries and Exception properties. Callback-style methods fill
 * these properties and then invoke the caller's action whether the request succeeded or failed, so
 * callers read the properties inside that action. Awaitable methods return the parsed result and
 * also update the shared state. After each store fetch or save, tags spread over tag groups are
 * flattened into each store's Tags list. Before a save, per-tag delete flags are copied from the
 * store onto its tags.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using com.torrolix.mobile.core.BL;
using RestSharp;
using Newtonsoft.Json;

namespace com.torrolix.mobile.core.SAL
{
	public class StoreParser
	{
		/// <summary>
		/// Starts with an empty store list so the save methods can append to Stores.Stores before
		/// any fetch has run.
		/// </summary>
		public StoreParser ()
		{
			Stores = new StoreList();
			Stores.Stores = new List<Store>();
		}

        /// <summary>
        /// GetSortParameter maps these onto the sort query value; any value other than NAME and
        /// FREQUENCEY sends position.
        /// </summary>
        public enum SortParameter
        {
            NAME = 0,
            FREQUENCEY = 1,
            POSITION = 2
        }

        public CountryList Countries { get; set; }
		public StoreList Stores { get; set; }
		public Store Store { get; set; }
		public Exception Exception { get; set; }
        public Response Response { get; set; }

        /// <summary>
        /// Transfers all tags from all tag groups directly under a store. This is only to have an easier handling with assigning tags to a store
        /// </summary>
        void TransferTags()
        {
            // Returns quietly when no list is loaded, for example after a failed fetch has set
            // Stores to null.
            if (Stores == null || Stores.Stores == null) return;

            foreach (Store store in Stores.Stores)
            {
                // Rebuilt from scratch on each call, so running it again after a later fetch or
                // save does not duplicate tags.
                store.Tags = new List<Tag>();
                int tagIndex = 0;
                if (store.TagGroups != null)
                {
                    foreach (TagGroup tagGroup in store.TagGroups)
                    {
                        // Not Sorting allowed within store --> correct order is there int he store object, tags which are accessed directly within a tag group
                        store.Tags.InsertRange(tagIndex, tagGroup.Tags);
                        // Keeps groups in order by appending: with groups of 2 and 3 tags the
                        // index goes 0, then 2, then 5, so each group's tags follow the previous
                        // group's.
                        tagIndex = store.Tags.Count;
                    }
                }
            }
        }

        /// <summary>
        /// Transfers the deleted flag which is retrieved from triggered buttons into the tags, so that they can be handled on creating a jsonized dictionary
        /// </summary>
        /// <param name="store"></param>
        void TransferTagsDeleteFlag(Store store)
        {
            if (store == null || store.Tags == null) return;

            foreach (Tag tag in store.Tags)
            {
                // set delete flags on child objects according to stores' deleted flag information
                if (store.TagIsToBeDeleted(tag.Id))
                {
                    // Only sets the flag; nothing here clears Delete, so a tag already marked
                    // stays marked.
                    tag.Delete = true;
                }
            }
        }

        /// <summary>
        /// Copies Identifier values from an earlier store object onto matching tags of the current
        /// Store, matching groups by Id and tags within a group by Name; groups or tags with no
        /// counterpart keep their values.
        /// </summary>
        void TransferTagIDs(Store origin)
        {
            if (origin == null || origin.TagGroups == null) return;
            if (this.Store == null || this.Store.TagGroups == null) return;

            foreach (TagGroup tg in this.Store.TagGroups)
            {
                TagGroup otg = origin.TagGroups.Find(g => g.Id == tg.Id);
                if (otg == null) continue;

                foreach (Tag t in tg.Tags)
                {
                    // Name is the key, so when two tags in a group share a name, each takes the
                    // Identifier of the first match.
                    Tag to = otg.Tags.Find(x => x.Name == t.Name);
                    if (to == null) continue;

                    t.Identifier = to.Identifier;
                }
            }
        }

        /// <summary>
        /// Fetches either stores changed since lastUpdate or, when lastUpdate is DateTime.MinValue,
        /// the first page of StoreFetchMoreCount stores starting at offset 0.
        /// </summary>
        public void GetStores(DateTime lastUpdate, Action action)
        {
            RemoteParser<Store, StoreList> parser = new RemoteParser<Store, BL.StoreList> (AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
            Dictionary<string, string> dict = new Dictionary<string, string> ();
            if (lastUpdate != DateTime.MinValue) {
                // SpecifyKind relabels the value as UTC without converting it, so 14:30 in
                // lastUpdate goes out as T14:30:00Z whatever its Kind.
                dict.Add ("changedSince", DateTime.SpecifyKind(lastUpdate, DateTimeKind.Utc).ToString ("yyyy'-'MM'-'ddTHH':'mm':'ssZ"));
            } 
            else {
                dict.Add ("max", Utilities.StoreFetchMoreCount.ToString ());
                dict.Add ("offset", "0");
            }
            // On failure Stores becomes null and Exception holds the error; Exception is not
            // cleared on success, so a value from an earlier failed call stays.
            parser.GetObjects ("stores", dict, () => {
                if (parser.Exception == null) {
                    Stores = parser.Objects;
                    TransferTags();
                } else {
                    Stores = null;
                    Exception = parser.Exception;
                }
                // Runs on both paths, so the action must check Exception or a null Stores.
                action ();
            }, false, -1, -1);
        }

        /// <summary>
        /// Pages through stores with no change filter; max 20 with offset 40 asks for the third
        /// page of 20.
        /// </summary>
        public void GetStores (int max, int offset, Action action)
        {
            RemoteParser<Store, StoreList> parser = new RemoteParser<Store, BL.StoreList> (AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
			Dictionary<string, string> dict = new Dictionary<string, string> ();
			dict.Add ("max", max.ToString ());
			dict.Add ("offset", offset.ToString ());
			parser.GetObjects ("stores", dict, () => {
				if (parser.Exception == null) {
					Stores = parser.Objects;
                    TransferTags();
               	} else {
					Stores = null;
					Exception = parser.Exception;
				}
				action ();
			}, false, -1, -1);
		}

        /// <summary>
        /// Search variant that also sends coordinates, sort order and a change date; unlike the
        /// first overload, changedSince is always sent, including for DateTime.MinValue.
        /// </summary>
        public void GetStores (string query, bool includeUserStores,
            double longitude, double latitude, int max, int offset, SortParameter sort, DateTime lastUpdate, Action action)
		{
			RemoteParser<Store, StoreList> parser = new RemoteParser<Store, BL.StoreList> (AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
            KeyValuePair<string, string> sortParameter = GetSortParameter(sort);
			Dictionary<string, string> dict = new Dictionary<string, string> ();
			dict.Add ("q", query);
            dict.Add("includeUserStores", includeUserStores ? "true" : "false");
			// Invariant culture keeps the decimal separator a dot, so 8.5 is not sent as 8,5 on a
			// device with a comma locale.
			dict.Add ("longitude", longitude.ToString (System.Globalization.CultureInfo.InvariantCulture));
			dict.Add ("latitude", latitude.ToString (System.Globalization.CultureInfo.InvariantCulture));
			dict.Add ("max", max.ToString ());
			dict.Add ("offset", offset.ToString ());
            dict.Add(sortParameter.Key, sortParameter.Value);
            dict.Add("changedSince", DateTime.SpecifyKind(lastUpdate, DateTimeKind.Utc).ToString("yyyy'-'MM'-'ddTHH':'mm':'ssZ"));
			parser.GetObjects ("stores", dict, () => {
				if (parser.Exception == null) {
					Stores = parser.Objects;
                    TransferTags();
				} else {
					Stores = null;
					Exception = parser.Exception;
				}
				action ();
			}, false, -1, -1);
		}

		/// <summary>
		/// Awaitable search that sends either coordinates or a place name in near, never both; the
		/// result replaces Stores and gets its tags flattened.
		/// </summary>
		public async Task<StoreList> FindStores (string query, double longitude, double latitude, string near, int offset, int max)
		{
			RemoteParser<Store, StoreList> parser = new RemoteParser<Store, BL.StoreList> (AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
			Dictionary<string, string> dict = new Dictionary<string, string> ();
			dict.Add ("q", query);
			if (string.IsNullOrEmpty (near)) {
				// Only the dot separator matters here: NumberDecimalDigits affects formats such as
				// N, not the default ToString, so 8.12345 is still sent in full.
				System.Globalization.NumberFormatInfo info = new System.Globalization.NumberFormatInfo ();
				info.NumberDecimalDigits = 2;
				info.NumberDecimalSeparator = ".";
				dict.Add ("longitude", longitude.ToString (info));
				dict.Add ("latitude", latitude.ToString (info));
			} else {
				dict.Add ("near", near);
			}
			dict.Add ("max", max.ToString ());
			dict.Add ("offset", offset.ToString ());
			var t = parser.GetObjects ("stores", dict);
			await t;
			Stores = t.Result;
            TransferTags();
            return t.Result;
		}

        /// <summary>
        /// Sends a new store; on success the server's copy replaces Store, is appended to
        /// Stores.Stores, and gets Identifier values copied back from the submitted object.
        /// </summary>
        public void AddStore(Store store, Action action)
        {
            TransferTagsDeleteFlag(store);

			this.Store = store;
			RemoteParser<Store, StoreList> parser = new RemoteParser<Store, BL.StoreList>(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
			parser.AddObject ("stores", store, ()=> {
				if (parser.Exception == null) {
                    // The submitted store is held in origin before Store is overwritten, because
                    // TransferTagIDs reads the server copy from this.Store and the submitted copy
                    // from origin.
                    Store origin = this.Store;

                    this.Store = parser.Object;
					this.Stores.Stores.Add (parser.Object);
                    // Flattening runs before identifiers are copied; both work on the same Tag
                    // objects, so the new Identifier values also show in Store.Tags.
                    TransferTags();
                    TransferTagIDs(origin);
                    action();
				} else {
					this.Store = null;
					this.Exception = parser.Exception;
					action ();
				}
			});
		}

        /// <summary>
        /// Same flow as the callback AddStore but sends an update; the returned store is appended
        /// to Stores.Stores.
        /// </summary>
        public void UpdateStore(Store store, Action action)
        {
            TransferTagsDeleteFlag(store);

			this.Store = store;
			RemoteParser<Store, StoreList> parser = new RemoteParser<Store, BL.StoreList> (AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
			parser.UpdateObject ("stores", store, ()=> {
				if (parser.Exception == null) {
                    Store origin = this.Store;
					this.Store = parser.Object;
					this.Stores.Stores.Add (parser.Object);
                    TransferTags();
                    TransferTagIDs(origin);
                    action();
				} else {
					this.Store = null;
					this.Exception = parser.Exception;
					action ();
				}
			});
		}

		/// <summary>
		/// Awaitable add; unlike the callback form it does not set the submitted object as Store
		/// beforehand or copy Identifier values back.
		/// </summary>
		public async Task<Store> AddStore(Store store)
		{
            TransferTagsDeleteFlag(store);

			RemoteParser<Store, StoreList> parser = new RemoteParser<Store, BL.StoreList> (AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
			var t = parser.AddObject ("stores", store);
			await t;
			
			this.Stores.Stores.Add (parser.Object);
			this.Store = parser.Object;
            TransferTags();

            Utilities.WriteLine("****************** StoreParser::AddStore done for store {0} - {1}", parser.Object.Name, parser.Object.Status.ToString());

            return t.Result;
		}

        /// <summary>
        /// Appends the returned store to Stores.Stores and flattens tags, but leaves Store
        /// unchanged.
        /// </summary>
        public async Task<Store> UpdateStore(Store store)
        {
            TransferTagsDeleteFlag(store);

            RemoteParser<Store, StoreList> parser = new RemoteParser<Store, BL.StoreList>(AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
			var t = parser.UpdateObject ("stores", store);
			await t;

			this.Stores.Stores.Add (parser.Object);
            TransferTags();

            Utilities.WriteLine("****************** StoreParser::UpdateStore done for store {0} - {1}", parser.Object.Name, parser.Object.Status.ToString());

            return t.Result;
		}

        /// <summary>
        /// Fetches all countries, or only those changed since lastUpdate when it is not
        /// DateTime.MinValue, without paging; failures set Countries to null and store Exception.
        /// </summary>
        public void GetCountries (DateTime lastUpdate, Action action)
        {
			RemoteParser<Country, CountryList> parser = new RemoteParser<Country, BL.CountryList> (AppTargetSelector.Instance.CurrentTarget.BaseAPIURL);
			Dictionary<string, string> dict = new Dictionary<string, string> ();
            if (lastUpdate != DateTime.MinValue)
            {
                dict.Add("changedSince", DateTime.SpecifyKind(lastUpdate, DateTimeKind.Utc).ToString("yyyy'-'MM'-'ddTHH':'mm':'ssZ"));
            }
			parser.GetObjects ("countries", dict, () => {
				if (parser.Exception == null) {
					Countries = parser.Objects;
				} else {
					Countries = null;
					Exception = parser.Exception;
				}
				action ();
			}, false, -1, -1);
        }

        /// <summary>
        /// The posting call's result is neither awaited nor returned, and no property here is
        /// updated.
        /// </summary>
        public void TriggerBeacon(Beacon beacon)
        {
            Helpers.PostObject("stores/triggerBeacon", beacon);
        }

        /// <summary>
        /// Maps NAME to name and FREQUENCEY to frequency; POSITION and any other value fall through
        /// to position.
        /// </summary>
        KeyValuePair<string, string> GetSortParameter(SortParameter sortParameter)
        {
            switch (sortParameter)
            {
                case SortParameter.NAME:
                    return new KeyValuePair<string, string>("sort", "name");
                case SortParameter.FREQUENCEY:
                    return new KeyValuePair<string, string>("sort", "frequency");
                default:
                    return new KeyValuePair<string, string>("sort", "position");
            }
        }
    }
}
