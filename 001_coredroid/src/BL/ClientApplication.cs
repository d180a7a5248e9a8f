/*
 * Describes a client application as delivered from the server and stored locally through
 * SQLite.Net, linked to a LoginInfo row. The first six properties map explicit JSON keys. The rest
 * have no JsonProperty attribute, so Newtonsoft matches them by property name, case-insensitively
 * when reading. Most of those are support and service URLs plus Hidden/ReadOnly boolean pairs for
 * profile fields.
 */
using Newtonsoft.Json;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;
using System;


namespace com.torrolix.mobile.core.BL
{
    public class ClientApplication : BusinessEntityBase, SAL.IRemoteObject
    {
        [JsonProperty ("id")]
        public string Id { get; set; }

        [JsonProperty ("applicationId")]
        public string ApplicationId { get; set; }

        [JsonProperty ("name")]
        public string Name { get; set; }

        [JsonProperty ("description")]
        public string Description { get; set; }

        [JsonProperty ("applicationKey")]
        public string ApplicationKey { get; set; }

        /// <summary>
        /// A missing lastUpdated leaves DateTime.MinValue, since the type is not nullable.
        /// </summary>
        [JsonProperty ("lastUpdated")]
        public DateTime LastUpdated { get; set; }

        public string SupportUrl { get; set; }

        public string SupportEmail { get; set; }

        public string Type { get; set; }

        public string Title { get; set; }

        public string UiRootUrl { get; set; }

        public string MailReceiptSupportUrl { get; set; }

        public string CongestionSupportUrl { get; set; }

        public string AdditionalServicesUrl { get; set; }

        /// <summary>
        /// Like every bool below, this defaults to false when the JSON has no matching name.
        /// </summary>
        public bool AdditionalServicesVisible { get; set; }

        public bool HiddenOrganizationBackgroundImage { get; set; }

        public bool OrganizationIconHidden { get; set; }

        public bool FirstNameHidden { get; set; }

        public bool FirstNameReadOnly { get; set; }

        public bool LastNameHidden { get; set; }

        public bool LastNameReadOnly { get; set; }

        public bool PhoneHidden { get; set; }

        public bool PhoneReadOnly { get; set; }

        public bool EmailHidden { get; set; }

        public bool EmailReadOnly { get; set; }

        public bool ExtraEmailReadOnly { get; set; }

        public bool PasswordHidden { get; set; }

        public bool PasswordReadOnly { get; set; }

        public bool PersonalNumberHidden { get; set; }
        public bool PersonalNumberReadOnly { get; set; }
        public bool IBANNumberHidden { get; set; }
        public bool IBANNumberReadOnly { get; set; }
        public bool BICAddressHidden { get; set; }
        public bool BICAddressReadOnly { get; set; }

        public bool ShowMyPurchases { get; set; }

        public bool DeleteAccountHidden { get; set; }

        /// <summary>
        /// Kept out of JSON. It is set locally to attach this record to its LoginInfo in the
        /// database.
        /// </summary>
        [JsonIgnore]
        [ForeignKey (typeof (LoginInfo))]
        public int LoginInfoId { get; set; }
    }
}
