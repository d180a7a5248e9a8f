/*
 * Session record for the signed-in user. The token, username, person id and client application map
 * to explicit JSON names. Device id, login state and the per-kind LastUpdated markers carry no
 * explicit JSON name and are kept in the same SQLite row. ClientApplication is stored as a related
 * one-to-one row.
 */
using System;
using Newtonsoft.Json;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;
using com.torrolix.mobile.core.SAL;

namespace com.torrolix.mobile.core.BL
{
    public class LoginInfo : BusinessEntityBase, IRemoteObject
    {
        [Indexed]
        public string Id { get; set; }

        [JsonProperty("authenticationToken")]
		public string AuthenticationToken { get; set; }

        [JsonProperty("username")]
		public string Username { get; set; }

        [JsonProperty("personId")]
		public string PersonId { get; set; }

        [JsonProperty("clientApplication"), OneToOne]
        public ClientApplication ClientApplication { get; set; }

        public string DeviceId { get; set; }

        public bool LoggedIn { get; set; }

        /// <summary>
        /// One timestamp per kind of data. Each is set on its own, so advancing one leaves the
        /// others unchanged.
        /// </summary>
        public DateTime LastUpdatedReceipts { get; set; }
        public DateTime LastUpdatedExpenses { get; set; }
        public DateTime LastUpdatedExpenseReports { get; set; }
        public DateTime LastUpdatedOrganizations { get; set; }
        public DateTime LastUpdatedStores { get; set; }
        public DateTime LastUpdatedOffers { get; set; }
        public DateTime LastUpdatedNotifications { get; set; }
        public DateTime LastUpdatedTags { get; set; }
        public DateTime LastUpdatedCountries { get; set; }
        public DateTime LastUpdatedDestinations { get; set; }
        public DateTime LastUpdatedCardTransactions { get; set; }
        /// <summary>
        /// Unlike its neighbours, this marker is a checksum string rather than a DateTime, so it
        /// cannot be ordered by time.
        /// </summary>
        public string LastUpdatedCustomFieldScriptChecksum { get; set; }
        public DateTime LastUpdatedCustomFieldScriptLists { get; set; }
        public DateTime LastUpdatedClientApplication { get; set; }
        public DateTime LastUpdatedOptionalServicesLicenses { get; set; }
        public bool ExludeFromTransferredReports { get; set; }
    }
}
