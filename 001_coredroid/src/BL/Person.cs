/*
 * Models the signed-in user's profile as both a JSON payload and a local SQLite row, with devices,
 * organizations, content, preferences and permissions linked through relation attributes. Most
 * properties map one-to-one to server JSON names. FullName and Ranking are computed from other
 * fields and are skipped by both JSON and SQLite. HomeCurrency falls back to the current culture's
 * currency when none has been stored.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SQLite.Net.Attributes;
using SQLiteNetExtensions.Attributes;
using System.Globalization;
using com.torrolix.mobile.core.SAL;
using System.Threading;

namespace com.torrolix.mobile.core.BL
{
	public class Person: BusinessEntityBase, IRemoteObject
	{
		/// <summary>
		/// Ranking labels returned by the Ranking property, listed from the lowest to the highest
		/// receipt count.
		/// </summary>
		public const string NEWBORN = "Newborn";
        public const string NEWBIE = "Newbie";
        public const string JUNIOR = "Junior";
        public const string SENIOR = "Senior";
        public const string AMBASSADEUR = "Ambassadeur";
        public const string ELITE = "Elite";
        public const string MASTER = "Master";
        public const string VIP_MASTER = "V.I.P Master";
			
		[IndexedAttribute, JsonProperty("id")]
		public string Id{ get; set;}
		[JsonProperty("email")]
		public string Email{ get; set;}
		[JsonProperty("firstName")]
		public string FirstName{ get; set;}
		[JsonProperty("lastName")]
		public string LastName{ get; set;}
		/// <summary>
		/// Joins the names with one space; a null part becomes empty, so a missing last name leaves
		/// a trailing space.
		/// </summary>
		[JsonIgnore, Ignore]
		public string FullName {
			get {
				return String.Format("{0} {1}", FirstName, LastName);
			}
		}
		[JsonProperty("phone")]
		public string Phone{ get; set;}
		[JsonProperty("mobilePhone")]
		public string MobilePhone{ get; set;}
		[JsonProperty("personalIdIsSet")]
		public bool PersonalIdIsSet{ get; set;}
		[JsonProperty("gender")]
		public string Gender{ get; set;}
		[JsonProperty("acceptOffers")]
		public bool AcceptOffers{ get; set;}
		/// <summary>
		/// Backing field for HomeCurrency; null or empty means no currency was stored.
		/// </summary>
		private string _homeCurrency;
		[JsonProperty("homeCurrency")]
		public string HomeCurrency {
			get {
				// For backwards compatibility, if there's no currency set, get it from the current culture's region
	            if (!String.IsNullOrEmpty(_homeCurrency))
	                return _homeCurrency;
	            try {
	                // Builds a region from the UI culture name, e.g. sv-SE gives SEK; neutral or
	                // invariant culture names make RegionInfo throw ArgumentException.
	                return new RegionInfo(Thread.CurrentThread.CurrentUICulture.Name).ISOCurrencySymbol;
	            } catch (ArgumentException) {
	                // Falls back to the system's current region when the UI culture has no usable
	                // region.
	                return RegionInfo.CurrentRegion.ISOCurrencySymbol;
	            }
			}
			// Storing null or empty here brings back the culture fallback on the next read.
			set { _homeCurrency = value; }
		}
		[JsonProperty("serviceIdRenderUrl")]
		public string ServiceIdRenderUrl{ get; set;}
		[JsonProperty("receiptCount")]
		public int ReceiptCount{ get; set;}
		[JsonProperty("storeCount")]
		public int StoreCount{ get; set;}
		[JsonProperty("newReceiptCount")]
		public int NewReceiptCount{ get; set;}
		[JsonProperty("offerCount")]
		public int OfferCount{ get; set;}
		[JsonProperty("newOfferCount")]
		public int NewOfferCount{ get; set;}
		[JsonProperty("notificationCount")]
		public int NotificationCount { get; set; }
		[JsonProperty("newNotificationCount")]
		public int NewNotificationCount { get; set; }
		[JsonProperty("todosCount")]
		public int TodosCount { get; set; }
		[OneToMany]
		public List<OrganizationCounter> OrganizationCounters{ get; set;}

		[JsonProperty("devices"), OneToMany]
		public List<Device> Devices{ get; set;}
		[JsonProperty("password")]
		public string Password{ get; set;}
		[JsonProperty("confirmPassword")]
		public string ConfirmPassword{ get; set;}
		[JsonProperty("organizations"), OneToMany]
		public List<Organization> Organizations { get; set; }
		/// <summary>
		/// Maps ReceiptCount onto tiers with upper bounds 20, 100, 600, 4000, 10000 and 25000; e.g.
		/// 150 is under 600 but not under 100, giving Senior, exactly 0 gives Newborn, and a
		/// negative count falls into Newbie.
		/// </summary>
		[JsonIgnore, Ignore]
		public string Ranking {
			get {
				if (ReceiptCount == 0) 
					return NEWBORN;
				else if (ReceiptCount < 20) 
					return NEWBIE;
				else if (ReceiptCount < 100) 
					return JUNIOR;
				else if (ReceiptCount < 600) 
					return SENIOR;
				else if (ReceiptCount < 4000) 
					return AMBASSADEUR;
				else if (ReceiptCount < 10000) 
					return ELITE;
				else if (ReceiptCount < 25000) 
					return MASTER;
				else
					return VIP_MASTER;
			}
		}

		[JsonProperty("lastUpdated")]
		public DateTime LastUpdated { get; set; }
        [JsonProperty("content"), OneToMany]
        public List<Content> Content { get; set; }
        [JsonProperty("preferences"), OneToOne]
        public Preferences Preferences { get; set; }
        [JsonProperty("mobilePhoneVerified")]
        public bool MobilePhoneVerified { get; set; }
        [JsonProperty("permissions"), OneToOne]
        public Permissions Permissions { get; set; }
        [JsonProperty("bankAccountNumber")]
        public string BankAccountNumber { get; set; }
        [JsonProperty("showUserBICAndIBAN")]
        public bool ShowUserBICAndIBAN { get; set; }
        [JsonProperty("IBAN")]
        public string IBANNumber { get; set; }
        [JsonProperty("BIC")]
        public string BICAddress { get; set; }
	}
}
