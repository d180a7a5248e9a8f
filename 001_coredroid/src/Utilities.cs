/*
 * Static hub for the Android client's shared state and helpers: the persisted login record, a
 * shared cookie container, device details, paging counters and the background updater thread. The
 * first use of the class runs the static constructor, which loads the saved login record, starts
 * the updater thread and the core facade, and deletes stored images. The login handlers parse the
 * server's JSON, wipe local data and stored sync timestamps, store the new token, then restart the
 * updater and request a sync. URL helpers add the language and token query parameters, and the
 * image loaders use them when they download an image that is not in the DataManager cache. The
 * other helpers cover IBAN/BIC checks, relative-time and currency text, and one-time data wipes
 * that are guarded by preference flags.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Android.Content;
using Android.OS;
using Android.Util;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.DAL;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite.Net;
using System.Diagnostics;
using CookieContainer = System.Net.CookieContainer;
using com.torrolix.mobile.resources;
using com.torrolix.mobile.core.DL;
using System.Globalization;
using System.Threading.Tasks;
using System.Net;
using System.Text.RegularExpressions;
using Android.Preferences;

namespace com.torrolix.mobile.core
{
    public static class Utilities
    {
        /// <summary>
        /// Holds the Context passed to SetAndroidContext and returned by GetAndroidContext; it
        /// stays null until a caller sets it.
        /// </summary>
        public static Context _androidContext = null;

        /// <summary>
        /// The updater instance stays the same across restarts; StartUpdater and StopUpdater only
        /// create and discard the thread that runs its Run method.
        /// </summary>
        static readonly Updater _updater = new Updater();
        /// <summary>
        /// Non-null only while an updater thread has been started and not yet joined; always read
        /// and written under _startStopLock.
        /// </summary>
        static Thread _thread;
        /// <summary>
        /// Replaced, not cleared, by ClearApplication, so a reference taken before a clear keeps
        /// the old cookies.
        /// </summary>
        public static CookieContainer CookieContainer = new CookieContainer();

		/// <summary>
		/// Single shared login record. The login handlers and the wipe routines mutate this object
		/// in place and then persist it through DataManager.SaveLoginInfo.
		/// </summary>
		public static LoginInfo LoginInfo;

		/// <summary>
		/// Paging state as pairs of current offset and page size. In this file only ReceiptOffset
		/// is changed, and it is reset to 0 on a successful login.
		/// </summary>
		public static int ReceiptOffset = 0;
		public static int ReceiptFetchMoreCount = 20;
		
		public static int OfferOffset = 0;
		public static int OfferFetchMoreCount = 20;

		public static int NotificationOffset = 0;
		public static int NotificationFetchMoreCount = 20;

        public static int StoreOffset = 0;
        public static int StoreFetchMoreCount = 20;

        public static int ObjectFetchMoreCount = 20;

		/// <summary>
		/// Makes StartUpdater and StopUpdater mutually exclusive, so the null check and the thread
		/// assignment cannot interleave between threads.
		/// </summary>
		static readonly object _startStopLock = new object();
        public static string AppVersion = "";
        public static string OsVersion = "";
        public static string OsPlatform = "";
        public static string DeviceId = "";

		/// <summary>
		/// Runs once, on the first access to any Utilities member, so that first access pays for a
		/// database read, a thread start and an image purge.
		/// </summary>
		static Utilities()
		{
            // LoginInfo is never null after this, so members that write to LoginInfo without a
            // check rely on this fallback.
            LoginInfo = DataManager.GetLoginInfo();
            if (LoginInfo == null)
                LoginInfo = new LoginInfo();
            // The updater thread starts here even when nobody is logged in; a later StartUpdater
            // call from a login handler only logs that it is already running.
            StartUpdater();
			CoreFacade.Instance.Start();
			// Stored images are deleted on every process start, so the image cache lasts only for
			// one run of the process.
			DataManager.DeleteImages();
		}

        public static void SetAndroidContext(Context context)
        {
            Utilities._androidContext = context;
        }
        public static Context GetAndroidContext()
        {
            return Utilities._androidContext;
        }

		/// <summary>
		/// Returns false without changing any state when the response is not JSON or has no
		/// authenticationToken. Otherwise it wipes all local data before storing the new session,
		/// so data from a previous account cannot remain. The appVersion, osVersion, pushid and
		/// acceptPush parameters are not read.
		/// </summary>
		public static bool PostLoginPageFinished(string appVersion, string osVersion, string contents, string deviceId, string pushid = "", bool acceptPush = false)
		{
			
			LoginInfo loginInfo;
			JObject parsedContents = null;
			try
            {
				// parsedContents is kept so that the raw clientApplication object can be passed to
				// ParseClientApplication; the typed LoginInfo alone does not carry the nested
				// settings.
				parsedContents = JObject.Parse(contents);
				loginInfo = parsedContents.ToObject<LoginInfo>();
			}
            catch (Exception e)
            {
				loginInfo = null;
			}
			
			// loginInfo will be null if the response was NOT json, that means that
			// the webpage didn't load correctly (no network connection for example)
            if (loginInfo == null || loginInfo.AuthenticationToken == null)
            {
                Utilities.WriteLine("PostLoginPageFinished: Failed to parse json or no authenticationToken found");
                return false;

            }

			// A missing or unparseable client application does not fail the login; it is logged
			// and the login continues.
			if (loginInfo.ClientApplication == null)
            {
				Utilities.WriteLine("No client application settings found");
			}
            else
            {
				Utilities.WriteLine("Client application: {0}", loginInfo.ClientApplication.Name);
				
				try
                {
					var ca = loginInfo.ClientApplication;
					// The settings parser works on a local copy passed by ref; the result is
					// assigned back so the fields it fills land on loginInfo.
					ParseClientApplication(ref ca, (JObject) parsedContents.SelectToken("clientApplication"));
					loginInfo.ClientApplication = ca;

				} 
                catch (Exception e) 
                {
					Utilities.WriteLine("Failed to parse client application: " + e.Message);
				}
			}

            // The wipe must come before the fields are copied. ClearApplication resets timestamps
            // on this same static LoginInfo and saves it, and called after the copy it would not
            // undo the token. It is called without a context, so the cookie-clearing preference
            // flag is not set on this path.
            ClearApplication();

			// Copies selected fields into the existing static object instead of replacing it, so
			// anything holding a reference to Utilities.LoginInfo sees the new session.
			LoginInfo.AuthenticationToken = loginInfo.AuthenticationToken;
            LoginInfo.Username = loginInfo.Username;
            LoginInfo.DeviceId = deviceId;
            LoginInfo.LoggedIn = true;
            LoginInfo.ExludeFromTransferredReports = true;
            LoginInfo.ClientApplication = loginInfo.ClientApplication;
            // Persists the record before the sync starts, so the stored token is already current
            // when the sync is requested.
            DataManager.SaveLoginInfo(LoginInfo);

			// Receipt paging restarts from the first page for the new account.
			ReceiptOffset = 0;
			// Has no effect if the updater thread from the static constructor is still running; it
			// only creates a thread after StopUpdater has cleared it.
			StartUpdater();
			CoreFacade.Instance.Sync(1, true);
			return true;
		}

        /// <summary>
        /// Returns null both for text that is not valid JSON and for JSON that cannot be mapped to
        /// LoginInfo; any exception is swallowed.
        /// </summary>
        public static LoginInfo ParseLoginInfo(string contents)
        {
            LoginInfo loginInfo;
            try
            {
                loginInfo = JObject.Parse(contents).ToObject<LoginInfo>();
            }
            catch (Exception e)
            {
                loginInfo = null;
            }
            return loginInfo;
        }

		/// <summary>
		/// Lighter login path: it only replaces the token and sets LoggedIn. It does not wipe data,
		/// copy the username or device id, or reset ReceiptOffset.
		/// </summary>
		public static bool PostLoginPageFinished2(string contents)
		{
			LoginInfo loginInfo = ParseLoginInfo(contents);
			
			// loginInfo will be null if the response was NOT json, that means that
			// the webpage didn't load correctly (no network connection for example)
			if (loginInfo == null || loginInfo.AuthenticationToken == null)
			{
				Utilities.WriteLine("PostLoginPageFinished: Failed to parse json or no authenticationToken found");
				return false;
				
			}
			
			// Other fields of the existing record, including sync timestamps and client
			// application settings, are kept as they were.
			LoginInfo.AuthenticationToken = loginInfo.AuthenticationToken;
			LoginInfo.LoggedIn = true;

            DataManager.SaveLoginInfo(LoginInfo);

			StartUpdater();
			CoreFacade.Instance.Sync(1, true);
			return true;
		}

        /// <summary>
        /// Returns false when the person or the organization list is missing.
        /// </summary>
        public static bool HideAccountNumber()
        {
            if (CoreFacade.Instance.Person == null || CoreFacade.Instance.Person.Organizations == null)
            {
                return false;
            }
            // Returns true only when there is exactly one organization and that organization has
            // the flag set; with two or more organizations the result is false whatever their
            // flags.
            if (CoreFacade.Instance.Person.Organizations.Count() == 1 && CoreFacade.Instance.Person.Organizations[0].HideAccountNumber)
            {
                return true;
            } 

            return false;
        }

        /// <summary>
        /// True only when the optional services licence lists the MY_PURCHASES category. A missing
        /// licence or category list gives false.
        /// </summary>
        public static bool ShowMyPurchases()
        {
            var item = CoreFacade.Instance.GetOptionalServicesLicenses();
            bool show = false;
            if (item != null && item.OptionalServicesCategories != null)
            {
                show = item.OptionalServicesCategories.Contains("MY_PURCHASES");
            }

            return show;
        }

        /// <summary>
        /// Checks both the country-specific length and the mod-97 checksum. Separators and any
        /// other non-alphanumeric characters are removed first, so spaced input passes. A null
        /// input makes Regex.Replace throw, and the method does not catch that.
        /// </summary>
        public static bool IsValidIBANNumber(string input)
        {
            // Maps each supported two-letter prefix to the exact total length its IBAN must have;
            // a prefix that is not a key here is rejected.
            var ibanCounties = new Dictionary<string, int>
            {
                { "AD", 24 }, { "AE", 23 }, { "AT", 20 }, { "AZ", 28 }, { "BA", 20 }, { "BE", 16 },
                { "BG", 22 }, { "BH", 22 }, { "BR", 29 }, { "CH", 21 }, { "CR", 21 }, { "CY", 28 },
                { "CZ", 24 }, { "DE", 22 }, { "DK", 18 }, { "DO", 28 }, { "EE", 20 }, { "ES", 24 },
                { "FI", 18 }, { "FO", 18 }, { "FR", 27 }, { "GB", 22 }, { "GI", 23 }, { "GL", 18 },
                { "GR", 27 }, { "GT", 28 }, { "HR", 21 }, { "HU", 28 }, { "IE", 22 }, { "IL", 23 },
                { "IS", 26 }, { "IT", 27 }, { "JO", 30 }, { "KW", 30 }, { "KZ", 20 }, { "LB", 28 },
                { "LI", 21 }, { "LT", 20 }, { "LU", 20 }, { "LV", 21 }, { "MC", 27 }, { "MD", 24 },
                { "ME", 22 }, { "MK", 19 }, { "MR", 27 }, { "MT", 31 }, { "MU", 30 }, { "NL", 18 },
                { "NO", 15 }, { "PK", 24 }, { "PL", 28 }, { "PS", 29 }, { "PT", 25 }, { "QA", 29 },
                { "RO", 24 }, { "RS", 22 }, { "SA", 24 }, { "SE", 24 }, { "SI", 19 }, { "SK", 24 },
                { "SM", 27 }, { "TN", 24 }, { "TR", 26 }, { "AL", 28 }, { "BY", 28 }, { "EG", 29 },
                { "GE", 22 }, { "IQ", 23 }, { "LC", 32 }, { "SC", 31 }, { "ST", 25 }, { "SV", 28 },
                { "TL", 23 }, { "UA", 29 }, { "VA", 22 }, { "VG", 24 }, { "XK", 20 }
            };

            // Example: "de89 3704-0044" becomes "DE8937040044" after non-alphanumerics are removed
            // and the text is upper-cased.
            var iban = Regex.Replace(input, "[^a-zA-Z0-9]", "").ToUpper();
            // Two letters, two check digits, then at least one letter or digit. This also
            // guarantees Substring(4) below has at least one character.
            var regex = new Regex("^([A-Z]{2})(\\d{2})([A-Z\\d]+)$");
            if (!regex.IsMatch(iban)) return false;
            var ibanCountyCode = iban.Substring(0, 2);
            try
            {
                // A prefix not in the table raises KeyNotFoundException, and the catch turns that
                // into false.
                if (iban.Length != ibanCounties[ibanCountyCode])
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                return false;
            }
            // The first four characters (country and check digits) are moved to the end before
            // conversion: "DE89ABC" becomes "ABCDE89".
            var swappedIban = iban.Substring(4) + iban.Substring(0, 4);
            var ibanChars = new StringBuilder();
            foreach (var c in swappedIban)
            {
                int nr;
                if (char.IsLetter(c))
                {
                    // The character code minus 55 maps 'A' (65) to 10 up to 'Z' (90) to 35. Each
                    // letter becomes two digits: "DE" becomes "1314".
                    nr = c - 55;
                }
                else
                {
                    nr = int.Parse(c.ToString(), CultureInfo.InvariantCulture);
                }
                ibanChars.Append(nr);
            }
            var transformedIban = ibanChars.ToString();

            // The remainder is computed one digit at a time because the digit string is far too
            // long for any integer type. Because result stays below 97, result * 10 + 9 never goes
            // above 969 and fits in an int.
            var result = int.Parse(transformedIban.Substring(0, 1));
            // Trace for "1314": 1, then 13, then 131 % 97 = 34, then 341 % 97 = 50. Only the final
            // remainder matters.
            for (var i = 1; i < transformedIban.Length; ++i)
            {
                var x = int.Parse(transformedIban.Substring(i, 1));
                result *= 10;
                result += x;
                result %= 97;
            }
            // The number is valid only when its remainder modulo 97 is 1.
            return result == 1;
        }

        /// <summary>
        /// No trimming or upper-casing is done, so lower-case or padded input fails. Null input
        /// makes IsMatch throw.
        /// </summary>
        public static bool IsValidBICAddress(string bicAddress) {
            // Accepts 8 or 11 characters. The first 6 are letters, the 7th is a letter or a digit
            // 2–9, and the 8th is a letter other than O or a digit 1–9. The optional 3-character
            // branch is either "XXX" or a code that does not start with X.
            var bicRegex = new Regex("^([A-Z]{6}[A-Z2-9][A-NP-Z1-9])(X{3}|[A-WY-Z0-9][A-Z0-9]{2})?$");
            return bicRegex.IsMatch(bicAddress);
        }

        /// <summary>
        /// Missing settings leave the existing values untouched, except Type, which is always
        /// overwritten. The work is split into two try blocks, so a failure in the support section
        /// still lets the field settings be read. Within a block, the first failure (for example a
        /// non-boolean token cast to bool) skips the rest of that block.
        /// </summary>
        public static void ParseClientApplication(ref ClientApplication clientApplication, JObject jo)
        {
            try
            {
                if (jo.SelectToken("settings.url.uiRootUrl") != null)
                {
                    clientApplication.UiRootUrl = (string)jo.SelectToken("settings.url.uiRootUrl");
                    // Both support URLs are built from the current target's base URL, not from
                    // uiRootUrl, and they are set only when uiRootUrl is present.
                    clientApplication.SupportUrl = AppTargetSelector.Instance.CurrentTarget.BaseURL + "/ui-light/#/consumer/support";
                    clientApplication.MailReceiptSupportUrl = AppTargetSelector.Instance.CurrentTarget.BaseURL + "/ui-light/#/consumer/submit";
                    clientApplication.CongestionSupportUrl = clientApplication.UiRootUrl + "/consumer/congestion";
                    clientApplication.AdditionalServicesUrl = clientApplication.UiRootUrl + "/consumer/additional-services";
                    Utilities.WriteLine("Support url: {0}", clientApplication.SupportUrl);
                }
                if (jo.SelectToken("settings.support.email") != null)
                {
                    clientApplication.SupportEmail = (string)jo.SelectToken("settings.support.email");
                    Utilities.WriteLine("Support email: {0}", clientApplication.SupportEmail);
                }
                if (jo.SelectToken("settings.support.title") != null)
                {
                    clientApplication.Title = (string)jo.SelectToken("settings.support.title");
                }

                // Read in the support block, so a failure earlier in that block also skips this
                // flag.
                if (jo.SelectToken("settings.fieldSettings.organizationAdmin.optionalServices.showMyPurchases") != null) {
                    clientApplication.ShowMyPurchases = (bool)jo.SelectToken("settings.fieldSettings.organizationAdmin.optionalServices.showMyPurchases");
                }
                

                // Not guarded by a null check: a missing settings.support.type sets Type to null.
                clientApplication.Type = (string)jo.SelectToken("settings.support.type");
                Utilities.WriteLine("Support type: {0}", clientApplication.Type);
            }
            catch (Exception e)
            {
                Utilities.WriteLine("Failed to get support: " + e.Message);
            }

            // Each flag below is copied only when its path exists in the JSON; a missing flag
            // keeps its earlier value.
            try
            {
                if (jo.SelectToken("settings.fieldSettings.consumer.additionalServices.visible") != null)
                {
                    clientApplication.AdditionalServicesVisible = (bool)jo.SelectToken("settings.fieldSettings.consumer.additionalServices.visible");
                }
                if (jo.SelectToken("settings.fieldSettings.consumer.settings.firstName.hidden") != null)
                {
                    clientApplication.FirstNameHidden = (bool)jo.SelectToken("settings.fieldSettings.consumer.settings.firstName.hidden");
                }
                if (jo.SelectToken("settings.fieldSettings.consumer.settings.firstName.readOnly") != null)
                {
                    clientApplication.FirstNameReadOnly = (bool)jo.SelectToken("settings.fieldSettings.consumer.settings.firstName.readOnly");
                }
                if (jo.SelectToken("settings.fieldSettings.consumer.settings.lastName.hidden") != null)
                {
                    clientApplication.LastNameHidden = (bool)jo.SelectToken("settings.fieldSettings.consumer.settings.lastName.hidden");
                }
                if (jo.SelectToken("settings.fieldSettings.consumer.settings.lastName.readOnly") != null)
                {
                    clientApplication.LastNameReadOnly = (bool)jo.SelectToken("settings.fieldSettings.consumer.settings.lastName.readOnly");
                }
                if (jo.SelectToken("settings.fieldSettings.consumer.settings.phone.hidden") != null)
                {
                    clientApplication.PhoneHidden = (bool)jo.SelectToken("settings.fieldSettings.consumer.settings.phone.hidden");
                }
                if (jo.SelectToken("settings.fieldSettings.consumer.settings.phone.readOnly") != null)
                {
                    clientApplication.PhoneReadOnly = (bool)jo.SelectToken("settings.fieldSettings.consumer.settings.phone.readOnly");
                }
                if (jo.SelectToken("settings.fieldSettings.consumer.settings.email.hidden") != null)
                {
                    clientApplication.EmailHidden = (bool)jo.SelectToken("settings.fieldSettings.consumer.settings.email.hidden");
                }
                if (jo.SelectToken("settings.fieldSettings.consumer.settings.email.readOnly") != null)
                {
                    clientApplication.EmailReadOnly = (bool)jo.SelectToken("settings.fieldSettings.consumer.settings.email.readOnly");
                }
                if (jo.SelectToken("settings.fieldSettings.consumer.settings.extraEmail.readOnly") != null)
                {
                    clientApplication.ExtraEmailReadOnly = (bool)jo.SelectToken("settings.fieldSettings.consumer.settings.extraEmail.readOnly");
                }
                if (jo.SelectToken("settings.fieldSettings.consumer.settings.hideDeleteAccount") != null)
                {
                    clientApplication.DeleteAccountHidden = (bool)jo.SelectToken("settings.fieldSettings.consumer.settings.hideDeleteAccount");
                }
                if (jo.SelectToken("settings.fieldSettings.consumer.settings.password.hidden") != null)
                {
                    clientApplication.PasswordHidden = (bool)jo.SelectToken("settings.fieldSettings.consumer.settings.password.hidden");
                }
                if (jo.SelectToken("settings.fieldSettings.consumer.settings.password.readOnly") != null)
                {
                    clientApplication.PasswordReadOnly = (bool)jo.SelectToken("settings.fieldSettings.consumer.settings.password.readOnly");
                }
                if (jo.SelectToken("settings.fieldSettings.consumer.settings.personalNumber.hidden") != null)
                {
                    clientApplication.PersonalNumberHidden = (bool)jo.SelectToken("settings.fieldSettings.consumer.settings.personalNumber.hidden");
                }
                if (jo.SelectToken("settings.fieldSettings.consumer.settings.personalNumber.readOnly") != null)
                {
                    clientApplication.PersonalNumberReadOnly = (bool)jo.SelectToken("settings.fieldSettings.consumer.settings.personalNumber.readOnly");
                }
                if (jo.SelectToken("settings.fieldSettings.consumer.settings.IBAN.hidden") != null)
                {
                    clientApplication.IBANNumberHidden = (bool)jo.SelectToken("settings.fieldSettings.consumer.settings.IBAN.hidden");
                }
                if (jo.SelectToken("settings.fieldSettings.consumer.settings.IBAN.readOnly") != null)
                {
                    clientApplication.IBANNumberReadOnly = (bool)jo.SelectToken("settings.fieldSettings.consumer.settings.IBAN.readOnly");
                }
                if (jo.SelectToken("settings.fieldSettings.consumer.settings.BIC.hidden") != null)
                {
                    clientApplication.BICAddressHidden = (bool)jo.SelectToken("settings.fieldSettings.consumer.settings.BIC.hidden");
                }
                if (jo.SelectToken("settings.fieldSettings.consumer.settings.BIC.readOnly") != null)
                {
                    clientApplication.BICAddressReadOnly = (bool)jo.SelectToken("settings.fieldSettings.consumer.settings.BIC.readOnly");
                }
                if (jo.SelectToken("settings.fieldSettings.organizationAdmin.design.organizationBackgroundImage.hidden") != null)
                {
                    clientApplication.HiddenOrganizationBackgroundImage = (bool)jo.SelectToken("settings.fieldSettings.organizationAdmin.design.organizationBackgroundImage.hidden");
                }
                if (jo.SelectToken("settings.fieldSettings.organizationAdmin.design.organizationIcon.hidden") != null)
                {
                    clientApplication.OrganizationIconHidden = (bool)jo.SelectToken("settings.fieldSettings.organizationAdmin.design.organizationIcon.hidden");
                }
            }
            catch (Exception e)
            {
                Utilities.WriteLine("Failed to get account settings: " + e.Message);
            }
        }

        /// <summary>
        /// Wipes local state but keeps the login token, username and device id on LoginInfo.
        /// Callers that want to stay logged in rely on this; the login handler overwrites them
        /// right after.
        /// </summary>
        public static void ClearApplication(Android.Content.Context ctx = null) {
            // A fresh container drops all session cookies held in memory.
            CookieContainer = new System.Net.CookieContainer();

            // clear database
            DataManager.ClearTables();
            CoreFacade.Instance.Clear();
            // The flag is written only when a context is given; the login path calls this without
            // a context and so does not set it.
            if (ctx != null)
                ApplicationPreferencesFactory.Preferences(ctx)
                    .PutBoolean("CLEAR_COOKIES_BEFORE_START", true)
                    .Apply();
            // Every sync timestamp goes back to DateTime.MinValue and the script checksum to an
            // empty string, and the record is saved straight after.
            LoginInfo.LastUpdatedExpenses = DateTime.MinValue;
			LoginInfo.LastUpdatedReceipts = DateTime.MinValue;
			LoginInfo.LastUpdatedOrganizations = DateTime.MinValue;
		    LoginInfo.LastUpdatedStores = DateTime.MinValue;
            LoginInfo.LastUpdatedExpenseReports = DateTime.MinValue;
			LoginInfo.LastUpdatedCountries = DateTime.MinValue;
			LoginInfo.LastUpdatedNotifications = DateTime.MinValue;
		    LoginInfo.LastUpdatedTags = DateTime.MinValue;
		    LoginInfo.LastUpdatedOffers = DateTime.MinValue;
		    LoginInfo.LastUpdatedCardTransactions = DateTime.MinValue;
            LoginInfo.LastUpdatedCustomFieldScriptChecksum = "";
			LoginInfo.LastUpdatedCustomFieldScriptLists = DateTime.MinValue;
		    LoginInfo.LastUpdatedClientApplication = DateTime.MinValue;
		    LoginInfo.LastUpdatedDestinations = DateTime.MinValue;
            LoginInfo.LastUpdatedOptionalServicesLicenses = DateTime.MinValue;
            DataManager.SaveLoginInfo(LoginInfo);
            DiskImageCache.ClearCache(); 
        }

		/// <summary>
		/// Sends the device description to the server through the update manager first, then caches
		/// the same values in the static fields. If UpdateDevice throws, the cached values are not
		/// changed.
		/// </summary>
		public static void UpdateDeviceInfo(string appVersion, string osVersion, string deviceId, string pushid = "", bool acceptPush = false)
		{
			Device device = new Device();
            device.AcceptsPush = acceptPush;
            device.PushIdentifier = pushid;
          	device.AppVersion = appVersion;
            device.DeviceId = deviceId;
            device.LanguageCode = Constants.DEVICE_LANG;
			device.Type = "ANDROID";
			device.OsVersion = osVersion;
			UpdateManagerFactory.GetManager().UpdateDevice(device);
			// OsPlatform is taken from the device object, so it is always "ANDROID" here.
			AppVersion = appVersion;
			OsPlatform = device.Type;
			OsVersion = osVersion;
			DeviceId = deviceId;
		}

        public static void SaveLoginInfo()
        {
            DataManager.SaveLoginInfo(LoginInfo);
        }

		/// <summary>
		/// Safe to call repeatedly; a second call while a thread exists only logs.
		/// </summary>
		private static void StartUpdater()
		{
			lock(_startStopLock)
			{
				Utilities.WriteLine("Starting Updater");
				// A thread that has finished on its own is not detected here; only StopUpdater
				// resets _thread to null.
				if (_thread == null) 
                {
					_thread = new Thread(_updater.Run);
					_thread.Start();
				} 
                else 
                {
					Utilities.WriteLine("Starter is already running");
				}
			}
		}

		/// <summary>
		/// Blocks the caller until the updater's Run method returns. Calling it from inside the
		/// updater thread would make the thread wait for itself.
		/// </summary>
		public static void StopUpdater()
		{
			lock(_startStopLock)
			{
				Utilities.WriteLine("Stopping Updater");
				// Stop is signalled before Join, otherwise Join would wait for a loop that was
				// never told to end.
				_updater.Stop();
				
				if (_thread != null) 
                {
					// Clearing the reference after the join lets StartUpdater start a new thread
					// on the same updater instance.
					_thread.Join();
					_thread = null;
				}
			}
		}

		/// <summary>
		/// These four methods pass the call straight to the shared updater instance and do not
		/// touch the thread or the lock.
		/// </summary>
		internal static void DoUpload(int context)
		{
			_updater.DoUpload(context);
		}

		internal static void DoDownload()
		{
			_updater.DoDownload();
		}
		
		internal static void DoDownload(int context)
		{
			_updater.DoDownload(context);
		}

        internal static void DoDownloadInternal(int context)
        {
            _updater.DoDownloadInternal(context);
        }

		/// <summary>
		/// Returns a pattern, not formatted text. With en-US culture this gives "M/d/yyyy h:mm:ss
		/// tt"; the short variant uses the short time pattern.
		/// </summary>
		public static string GetLongFormatDateTime()
		{
			return CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + " " + CultureInfo.CurrentCulture.DateTimeFormat.LongTimePattern;
		}

		public static string GetShortFormatDateTime()
		{
			return CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + " " + CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;
		}

		public static string GetFormatDate()
		{
			return CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
		}

		/// <summary>
		/// Dates in the future are reported as "in N units", past dates as "N units ago".
		/// Convert.ToInt32 rounds to the nearest value, with halves going to the even number. For
		/// example, 1.5 hours becomes "2" with the plural word, and 400 days is 1.096 years, which
		/// becomes "1" with the singular word.
		/// </summary>
		public static string GetTimeAgo(global::System.DateTime theDate)
		{
			bool future = false;
			string result = "";
			
			// Compares against local time, so theDate is expected to be local.
			TimeSpan time = System.DateTime.Now.Subtract(theDate);
			
			if (time.Ticks < 0) // date in the future
			{
				time = time.Negate();
				future = true;
			}
			
			// The thresholds are strict. Exactly 365 days falls to the month branch and gives
			// 365/30 = 12.17, which rounds to 12 months.
			if (time.TotalDays > 365)
			{
				result = Convert.ToInt32(time.TotalDays/365) + " " + (Convert.ToInt32(time.TotalDays/365) > 1 ? StringResourceAccessor.GetString("DATE_YEAR_PLURAL") : StringResourceAccessor.GetString("DATE_YEAR_SINGULAR"));
			}
			else if (time.TotalDays > 30)
			{
				result = Convert.ToInt32(time.TotalDays/30) + " " + (Convert.ToInt32(time.TotalDays/30) > 1 ? StringResourceAccessor.GetString("DATE_MONTH_PLURAL") : StringResourceAccessor.GetString("DATE_MONTH_SINGULAR"));
			}
			else if (time.TotalDays > 1)
			{
				result = Convert.ToInt32(time.TotalDays) + " " + (Convert.ToInt32(time.TotalDays) > 1 ? StringResourceAccessor.GetString("DATE_DAY_PLURAL") : StringResourceAccessor.GetString("DATE_DAY_SINGULAR"));
			}
			else if (time.TotalHours > 1)
			{
				// Below one hour the minute branch is used, so a gap under 30 seconds rounds to 0
				// and gets the singular word.
				result = Convert.ToInt32(time.TotalHours) + " " + (Convert.ToInt32(time.TotalHours) > 1 ? StringResourceAccessor.GetString("DATE_HOUR_PLURAL") : StringResourceAccessor.GetString("DATE_HOUR_SINGULAR"));
			}
			else
			{
				result = Convert.ToInt32(time.TotalMinutes) + " " + (Convert.ToInt32(time.TotalMinutes) > 1 ? StringResourceAccessor.GetString("DATE_MINUTE_PLURAL") : StringResourceAccessor.GetString("DATE_MINUTE_SINGULAR"));
			}
			
			if (future)
			{
                result = string.Format("{0} {1}", StringResourceAccessor.GetString("IN"), result);
			}
			else
			{
				result = string.Format("{0} {1}",result, StringResourceAccessor.GetString("AGO"));
            }
			
            return result;
		}

		/// <summary>
		/// A null URI gives an empty string. The language parameter is always applied first, and
		/// the token is added only when a token exists and the text "authenticationToken" does not
		/// already appear anywhere in the URI.
		/// </summary>
		public static string UriWithAuthToken(string uri)
		{
            if (uri == null)
                return "";
            
			// The URI passed to the following checks already carries lang, so the check for "?"
			// sees the parameter just added.
			uri = UriWithLangParameter(uri);

            // The token is escaped because it is placed in a query string.
            if (Utilities.LoginInfo != null && !string.IsNullOrEmpty(Utilities.LoginInfo.AuthenticationToken) && !uri.Contains("authenticationToken"))
			{
			    if (uri.Contains("?"))
			    {
			        return uri + "&authenticationToken=" + Uri.EscapeDataString(Utilities.LoginInfo.AuthenticationToken);
			    }
                return uri + "?authenticationToken=" + Uri.EscapeDataString(Utilities.LoginInfo.AuthenticationToken);
			}

			return uri;
		}

        /// <summary>
        /// Any occurrence of the text "lang" in the URI, in the path as well as the query, counts
        /// as already present. The language value is appended without escaping.
        /// </summary>
        public static string UriWithLangParameter(string uri)
        {
            if (uri == null)
                return "";

            if (!string.IsNullOrEmpty(Constants.DEVICE_LANG) && !uri.Contains("lang"))
            {
                if (uri.Contains("?"))
                {
                    return uri + "&lang=" + Constants.DEVICE_LANG;
                }
                return uri + "?lang=" + Constants.DEVICE_LANG;
            }

            return uri;
        }

        /// <summary>
        /// Removes the token parameter together with the separator character just before it.
        /// Everything from the next "&amp;" onward is kept.
        /// </summary>
        public static string UriWithoutAuthToken(string Uri)
        {

            if (Uri.Contains("authenticationToken"))
            {
                var idx = Uri.Contains("&") ? Uri.IndexOf("&", Uri.IndexOf("authenticationToken")) : -1;
                // Example: for "h/p?a=1&authenticationToken=x&b=2", p1 is "h/p?a=1" and p2 is
                // "&b=2", which gives "h/p?a=1&b=2". When no "&" follows the token, p2 is empty
                // and the URI ends at p1.
                var p1 = Uri.Substring(0, Uri.IndexOf("authenticationToken") - 1);
                var p2 = idx > 0 ? Uri.Substring(Uri.IndexOf("&", Uri.IndexOf("authenticationToken"))) : "";
                Uri = p1 + p2;
            }

            return Uri;
        }

		/// <summary>
		/// Returns null when there is no "?" and an empty dictionary when nothing follows it.
		/// Values are not URL-decoded.
		/// </summary>
		public static Dictionary<string, string> ParseQueryString(string query)
		{
            // Only the text after the first "?" is parsed; a whole URL can be passed.
            if (query.IndexOf("?") < 0)
                return null;

            query = query.Substring(query.IndexOf("?") + 1);

			if (query.Equals(string.Empty))
			{
                return new Dictionary<string, string>();
			}

            // Example: "x?a=1&b=2" gives {a: "1", b: "2"}. A part with several "=" keeps only the
            // text between the first and second one as its value.
            return query.Split('&')
                        .Select(part => part.Split('='))
                        .ToDictionary(pair => pair[0], pair => pair[1]);
        }

        /// <summary>
        /// Returns an empty string for no usable pairs, otherwise text that starts with "?". Pairs
        /// whose key or value is null are skipped.
        /// </summary>
        public static string ConstructQueryString(Dictionary<string, string> parameters)
		{
            var sb = new StringBuilder();

            foreach (var key in parameters.Keys) {
                if (key != null && parameters[key] != null) {
                    // Only values are escaped; keys are written as they are. Example: {a: "1 2"}
                    // gives "?a=1%202".
                    sb.Append(key + "=" + Uri.EscapeDataString(parameters[key]) + "&");
                }
            }

            if (sb.Length > 0)
            {
                // Removes the trailing "&" left by the loop.
                return "?" + sb.ToString(0, sb.Length - 1);
            }

            return string.Empty;
		}

		/// <summary>
		/// Synchronous image load with three sources, checked in order: a cached file path, cached
		/// bytes, and a blocking download. A failed download returns default(T). The converter is
		/// not guarded here, so its exceptions reach the caller.
		/// </summary>
		public static T GetImage<T>(string url, bool cache, IImageConverter<T> converter)
		{
			if (string.IsNullOrEmpty(url))
            {
                return default(T);
			}

            var stopwatch = Stopwatch.StartNew();
            var image = cache ? DataManager.GetImage(url) : null;
			var img = default(T);
			var newUrl = url;

            // A cache record with a file name is handed to the converter by path, even if it also
            // has bytes.
            if (image != null && image.FileName != null) // File cache
            {
                Utilities.WriteLine("Found cached image for url: " + url);
				img = converter.Convert(image.FileName);
			}
            else if (image == null || image.Data == null || image.DataSize == 0) // Download
            {
                // Reached on a cache miss, with caching off, or when the record has no bytes.
                Utilities.WriteLine("Downloading image from url: " + url);
				
                // The token is appended only for URLs on the two service hosts checked here. The
                // unmodified url is still used as the cache key, so the token is not stored with
                // the image.
                if (url.Contains("receipts-api.example") || url.Contains("receipt-portal.example"))
                {
				    newUrl = Utilities.UriWithAuthToken(url);
				}
				
            	byte[] response;
				try 
                {
					using(var wc = new GzipWebClient())
                    {

	                	response = wc.DownloadData(newUrl);
					}
				} 
                catch (Exception e) 
                {
					Utilities.WriteLine("Failed to download image: " + e.Message);
					return default(T);
				}

             
				if (cache) 
                {
                    try 
                    {
                        // Saves only when caching is on. Unlike the async version, an empty
                        // response is saved as well.
                        DataManager.SaveImage(new Image { Url = url, Data = response, DataSize = response.Length, Created = DateTime.Now });
                        Utilities.WriteLine("Saved image from url: " + url);
					} 
                    catch (SQLiteException se) 
                    {
						// A constraint violation on save is ignored and the downloaded bytes are
						// still converted; any other SQLite error is rethrown.
						if (se.Result != global::SQLite.Net.Interop.Result.Constraint)
							throw;
					}
				}
				// Runs whether or not caching is on.
				img = converter.Convert(response);
			}
            else // Local cache
            {
                Utilities.WriteLine("Found cached image for url: " + url);
				img = converter.Convert(image.Data);
			}
			stopwatch.Stop();
			Utilities.WriteLine("GetImage took {0}ms", stopwatch.ElapsedMilliseconds);
			
			return img;
		}

		/// <summary>
		/// Async version of GetImage. It also deletes a cached file record whose conversion fails,
		/// and it skips caching and converting an empty response.
		/// </summary>
		public static async Task<T> GetImageAsync<T>(string url, bool cache, IImageConverter<T> converter)
		{
			if (string.IsNullOrEmpty(url))
			{
				return default(T);
			}
			
			var image = cache ? DataManager.GetImage(url) : null;
			var img = default(T);
			var newUrl = url;
			
            // A failed conversion here deletes the cache entry and logs, leaving img as default.
            if (image != null && image.FileName != null)
			{
				Utilities.WriteLine("Found cached image for url: " + url);

                try {
                    img = converter.Convert(image.FileName);
                } catch (Exception e) {
                    DataManager.DeleteImage(url);
                    Utilities.WriteLine("Exception: " + e.Message);
                }
			}

            // This check is separate from the file branch above, so a record with a file name but
            // no bytes is downloaded as well, and the downloaded result replaces img.
            if (image == null || image.Data == null || image.DataSize == 0)
            {
			    try
			    {
                    if (url.Contains("receipts-api.example") || url.Contains("receipt-portal.example"))
                    {
					    newUrl = Utilities.UriWithAuthToken(url);
				    }
					
                    using (var webClient = new GzipWebClient())
                    {

						var task = webClient.DownloadDataTaskAsync(newUrl);

                        Utilities.WriteLine("GetImageAsync<T>() is waiting for " + url);
                        var response = await task;
                        Utilities.WriteLine("GetImageAsync<T>() got response for " + url);
					
						// Zero-length responses are not cached, so the next call tries the
						// download again.
						if (cache && response.Length != 0) 
                        {
                            try 
                            {
                                DataManager.SaveImage(new Image { Url = url, Data = response, DataSize = response.Length, Created = DateTime.Now });
                                Utilities.WriteLine("Saved image from url: " + url);
							} 
                            catch (SQLiteException se) 
                            {
								if (se.Result != global::SQLite.Net.Interop.Result.Constraint)
									throw;
							}
						}

                        // For an empty response, img stays default(T) and no exception is raised.
                        if (response.Length == 0)
                        {
                            Utilities.WriteLine("Image {0} has zero length", url);
                        }
                        else
                        {
						    img = converter.Convert(response); 
                        }
					}
				} 
                catch (Exception e) 
                {
                    Utilities.WriteLine("GetImageAsync<T>() exception " + e.StackTrace + " URL: " + url);
                    return default(T);
				}
			}
            else
			{
                Utilities.WriteLine("Found cached image for url: " + url);
				img = converter.Convert(image.Data);
			}
			
			return img;
		}

		/// <summary>
		/// Runs GetImageAsync on a thread-pool thread and passes its result back through a
		/// TaskCompletionSource, so the caller's context is not used while the download and
		/// conversion run.
		/// </summary>
		public static async Task<T> GetImageAsyncTask<T>(string url, bool cache, IImageConverter<T> converter)
		{
			var tcs = new TaskCompletionSource<T>();
			
			// Awaiting Task.Run means that, when this await completes, SetResult has already been
			// called, and the await on tcs.Task below returns at once.
			await Task.Run(async () =>
				{
					var img = await GetImageAsync<T>(url, cache, converter);
					tcs.SetResult(img);
				});
			
			return await tcs.Task;
		}

        public static string RemoveFromQueryString(string url, string[] parameters)
        {
            // new Uri throws for a relative or malformed url, so the input must be absolute.
            var uri = new Uri(url);

            var query = Utilities.ParseQueryString(url);
            if (query != null)
            {
                foreach (var param in parameters)
                {
                    query.Remove(param);
                }
            }

            // Names missing from the query are ignored by Remove.
            return uri.AbsolutePath + (query == null ? string.Empty : Utilities.ConstructQueryString(query));
        }

		/// <summary>
		/// Logs to the Android debug log with a local timestamp prefix. The text is used as a
		/// composite format string, so braces in it must match the arguments.
		/// </summary>
		public static async void WriteLine(string format, params object[] arg)
        {
            var s = "";
            try
            {
                // A format error is caught below and only the exception message is logged in place
                // of the line.
                s = string.Format(DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff: ") + format, arg);
                Android.Util.Log.Debug("SPARAKVITTOT", s);
            }
            catch (Exception e)
            {
                Android.Util.Log.Debug("SPARAKVITTOT", "Ouch! " + e.Message);
            }
        }

        /// <summary>
        /// The input is relabelled as Local whatever its Kind and then converted. A value already
        /// marked Utc is therefore shifted again by the local offset.
        /// </summary>
        public static DateTime ToUTC(DateTime localTime)
        {
            DateTime unspecifiedTime = DateTime.SpecifyKind(localTime, 
                                       DateTimeKind.Local);
            return unspecifiedTime.ToUniversalTime();
        }

        /// <summary>
        /// Mirror of ToUTC: the value is relabelled as Utc and then converted to local time.
        /// </summary>
        public static DateTime ToLocalTime(DateTime utcTime)
        {
            DateTime unspecifiedTime = DateTime.SpecifyKind(utcTime, 
                                       DateTimeKind.Utc);
            return unspecifiedTime.ToLocalTime();
        }

        /// <summary>
        /// Walks the InnerException chain from the outermost exception inward, writes message,
        /// stack trace, source and target method name for each level, and logs the result as one
        /// entry.
        /// </summary>
        public static void LogUnhandledException(Exception ex)
		{
		 	var exceptionMessage = new StringBuilder();
            for (Exception inner = ex; inner != null; inner = inner.InnerException)
            {
				exceptionMessage.AppendFormat("{0}\r\n", inner.Message);
				exceptionMessage.AppendFormat("{0}\r\n", inner.StackTrace);
				exceptionMessage.AppendFormat("-- Source: {0}\r\n", inner.Source);
				
                if (inner.TargetSite != null)
					exceptionMessage.AppendFormat("-- Target Site: {0}\r\n", inner.TargetSite.Name);
				
                exceptionMessage.Append("----------------------\r\n");
			}
			// The text is passed as a format string; braces in a message or stack trace make
			// WriteLine log only its fallback error line.
			Utilities.WriteLine(exceptionMessage.ToString());
		}

		/// <summary>
		/// Raises UnauthorizedAccess with a null sender on the calling thread.
		/// </summary>
		public static void CreateUnauthorizedAccessEvent() 
		{
			UnauthorizedAccess(null, EventArgs.Empty);
		}

		/// <summary>
		/// The empty default handler keeps the event non-null, so raising it with no subscribers
		/// does not throw.
		/// </summary>
		public static event EventHandler UnauthorizedAccess = delegate {};

		/// <summary>
		/// Uses the current culture's number layout. The symbol is replaced by the ISO code only
		/// when it differs from the current region's currency. For example, in a region using SEK,
		/// 12.5 with "EUR" gets "EUR" as its symbol in the local pattern.
		/// </summary>
		public static string FormatCurrency(double amount, string currencyCode)
		{
			try
			{
                // CurrentInfo can be read-only, so a clone is changed instead.
                var nfi = (NumberFormatInfo)NumberFormatInfo.CurrentInfo.Clone();

                // An invalid or neutral current region can throw here; the catch then falls back
                // to the default currency format, which ignores currencyCode.
                if (RegionInfo.CurrentRegion.ISOCurrencySymbol != currencyCode)
				{
					// only change the currency symbol if it's different from the current
					nfi.CurrencySymbol = currencyCode;
				}
				
                return String.Format(nfi, "{0:C}", amount);
			} 
            catch (Exception)
            {
				// Return default format on error
				return amount.ToString("C");
			}
		}

        /// <summary>
        /// Builds one entry per distinct pair of region code and English name found across the
        /// specific cultures, sorted by English name.
        /// </summary>
        public static IList<KeyValuePair<string, string>> GetCountries()
        {
            IList<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
            foreach (CultureInfo culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
            {
                RegionInfo region = new RegionInfo(culture.Name);
                // Many cultures share a region, for example several languages for one country, so
                // duplicate pairs are skipped.
                if (region != null && !result.Contains(new KeyValuePair<string, string>(region.TwoLetterISORegionName, region.EnglishName)))
                {
                    result.Add(new KeyValuePair<string, string> (region.TwoLetterISORegionName, region.EnglishName));
                }
            }
            // Sorts by the English region name, not by the code.
            return result.OrderBy(c => c.Value).ToList();
        }

	    /// <summary>
	    /// One-time wipe of the store table. The flag is set only after the work is done, so if the
	    /// work throws it runs again on the next call.
	    /// </summary>
	    public static void ClearStores3_1_0(Context ctx)
	    {
	        // GetBoolean without a default is treated here as false for a missing key, which makes
	        // the first call do the work.
	        if (!(ApplicationPreferencesFactory.Preferences(ctx).GetBoolean("ClearedStores3_1_0")))
	        {
	            DataManager.ClearTable<BL.Store>();
	            WriteLine("***** Store table cleared *****");
                LoginInfo.LastUpdatedStores = DateTime.MinValue;
	            DataManager.SaveLoginInfo(LoginInfo);
	            // apply writes the flag asynchronously; the in-memory value changes at once, so a
	            // later check in the same process sees it.
	            ApplicationPreferencesFactory.Preferences(ctx)
	                .PutBoolean("ClearedStores3_1_0", true)
	                .Apply();
	        }
	    }

        /// <summary>
        /// One-time wipe of stores and receipts, both in the database and in the facade's in-memory
        /// copies, with their sync timestamps reset so they are reloaded.
        /// </summary>
        public static void ClearApplication3_7_0(Context ctx)
        {
            if (!ApplicationPreferencesFactory.Preferences(ctx).GetBoolean("CLEARED_APPLICATION_3_7_0"))
            {
                DataManager.ClearTable<BL.Store>();
                DataManager.ClearTable<BL.Receipt>();
                CoreFacade.Instance.ClearReceipts();
                CoreFacade.Instance.ClearStores();
                LoginInfo.LastUpdatedReceipts = DateTime.MinValue;
                LoginInfo.LastUpdatedStores = DateTime.MinValue;
                DataManager.SaveLoginInfo(LoginInfo);
                WriteLine("***** Application cleared for 3.7.0 *****");
                ApplicationPreferencesFactory.Preferences(ctx)
                    .PutBoolean("CLEARED_APPLICATION_3_7_0", true)
                    .Apply();
            }
        }

        /// <summary>
        /// Drops no rows; it only resets the expense report timestamp under its own one-time flag.
        /// </summary>
        public static void ClearExpenseReports3_9_3(Context ctx)
        {
            if (!ApplicationPreferencesFactory.Preferences(ctx).GetBoolean("CLEARED_EXPENSE_REPORTS_3_9_3"))
            {
                LoginInfo.LastUpdatedExpenseReports = DateTime.MinValue;
                DataManager.SaveLoginInfo(LoginInfo);
                WriteLine("***** Expense reports cleared for 3.9.3 *****");
                ApplicationPreferencesFactory.Preferences(ctx)
                    .PutBoolean("CLEARED_EXPENSE_REPORTS_3_9_3", true)
                    .Apply();
            }
        }

        /// <summary>
        /// The flag key differs from the method's version suffix, so it is tracked separately from
        /// any other key.
        /// </summary>
        public static void ClearApplication4_7_8(Context ctx)
        {
            if (!ApplicationPreferencesFactory.Preferences(ctx).GetBoolean("CLEARED_APPLICATION_4_7_8_25"))
            {
                DataManager.ClearTable<CustomFieldScriptListResource>();
                DataManager.ClearTable<CustomFieldScriptListResourceValue>();
                LoginInfo.LastUpdatedCustomFieldScriptChecksum = "";
                LoginInfo.LastUpdatedCustomFieldScriptLists = DateTime.MinValue;
                LoginInfo.LastUpdatedOrganizations = DateTime.MinValue;
                DataManager.ClearTable<Destination>();
                LoginInfo.LastUpdatedDestinations = DateTime.MinValue;
                DataManager.SaveLoginInfo(LoginInfo);
                WriteLine("***** Application cleared for 4.7.8 *****");
                ApplicationPreferencesFactory.Preferences(ctx)
                    .PutBoolean("CLEARED_APPLICATION_4_7_8_25", true)
                    .Apply();
            }
        }

        /// <summary>
        /// One-time full wipe keyed by versionKey. Session fields and, if requested, the stored
        /// person are saved before ClearApplication and written back after it. Without
        /// saveLoginInfo the token survives only because ClearApplication does not touch it.
        /// </summary>
        public static void ClearFullApplicationByVersionKey(string versionKey, Context ctx, bool saveLoginInfo, bool savePerson)
        {
            if (!ApplicationPreferencesFactory.Preferences(ctx).GetBoolean(versionKey))
            {

                // These four values are captured before the wipe because ClearApplication saves
                // LoginInfo itself.
                var authToken = LoginInfo.AuthenticationToken;
                var deviceId = LoginInfo.DeviceId;
                var username = LoginInfo.Username;
                var loggedIn = LoginInfo.LoggedIn;
                Person person = null;
                if (savePerson)
                {
                    person = DataManager.GetPerson();
                }
                // A context is passed, so this path also sets the preference flag for clearing
                // cookies before start.
                Utilities.ClearApplication(ctx);
                if (saveLoginInfo)
                {
                    LoginInfo.AuthenticationToken = authToken;
                    LoginInfo.DeviceId = deviceId;
                    LoginInfo.Username = username;
                    LoginInfo.LoggedIn = loggedIn;
                    // Need to also try to clear the clientApp id here or we will destroy
                    // the text in the clear status field
                    if (LoginInfo.ClientApplication != null)
                    {
                        LoginInfo.ClientApplication.Identifier = 0;
                    }
                    DataManager.SaveLoginInfo(LoginInfo);
                }
                if (savePerson && person != null)
                {
                    // Restored only if a person existed before the wipe; a null person leaves the
                    // cleared tables empty.
                    DataManager.SavePerson(person, true, true, true, true);
                }
                WriteLine("***** Application cleared for {0} *****", versionKey);
                // The flag is written last, so a failure above lets the wipe run again on the next
                // call.
                ApplicationPreferencesFactory.Preferences(ctx)
                    .PutBoolean(versionKey, true)
                    .Apply();
            }
        }

        // Ensure that all UI-bound network queries are made on the main thread
        [Conditional("DEBUG")]
        public static void ThrowIfNotOnUIThread()
        {
            // A thread with no Looper has a null MyLooper, which also differs from the main looper
            // and throws. Calls to this method are removed in builds without DEBUG defined.
            if (Looper.MyLooper() != Looper.MainLooper)
            {
                throw new InvalidOperationException("Wrong thread!!! Always call FindReceipts from the main thread");
            }
        }

        /// <summary>
        /// Looks up a country-specific variant of a string resource before the plain one. Example:
        /// key "VAT" with country code "SE" is tried as "VAT_SE" first.
        /// </summary>
        public static String GetStringByBookingCountry(String stringKey)
        {
            Organization org = CoreFacade.Instance.CurrentlySelectedOrganization;
            if (org != null && org.Services != null)
            {
                // Only the first expense management service found is used; other services of that
                // type are ignored.
                Service ems = org.Services.Where(x => x.ClassType == Service.ServiceType.EXPENSE_MANAGEMENT_SERVICE).FirstOrDefault();
                if (ems != null && !String.IsNullOrEmpty(ems.AccountingSettingsCountryCode))
                {
                    // A null or empty result for the suffixed key counts as not found.
                    String customCountryString = StringResourceAccessor.GetString(stringKey + "_" + ems.AccountingSettingsCountryCode);
                    if (!String.IsNullOrEmpty(customCountryString))
                    {
                        return customCountryString;
                    }
                }
            }
            // Fallback used when there is no selected organization, no matching service, no
            // country code, or no country-specific string.
            return StringResourceAccessor.GetString(stringKey);
        }
    }
}
