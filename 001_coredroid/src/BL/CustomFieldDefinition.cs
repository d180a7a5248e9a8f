/*
 * Describes one server-defined custom field and carries its on-screen state. The JsonProperty
 * members come from the server's JSON and are stored in SQLite. Members marked both JsonIgnore and
 * Ignore exist only in memory and hold what the user picked and how the field is drawn.
 * Placeholder and GetPlaceholder build the label from localized resources or a server translation,
 * adding " *" for mandatory fields. DateInLocalTime, DateTimeInLocalTime, HasValue and Date all
 * read SelectedValue as text, and the Date setter rewrites it, so its format is state they share.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using SQLite.Net.Attributes;
using System;
using System.Linq;
using System.Text;
using System.Web;
using SQLiteNetExtensions.Attributes;
using Jint.Native;
using System.Globalization;
using com.torrolix.mobile.core.SAL;

namespace com.torrolix.mobile.core.BL
{
    /// <summary>
    /// A defintion of a custom field that server defines to app.
    /// </summary>
    public class CustomFieldDefinition : BusinessEntityBase, IRemoteObject
    {
        [JsonProperty("id")]
        [Indexed]
        public string Id { get; set; }

        /// <summary>
        /// Read and written by name through StringEnumConverter rather than as a number;
        /// Placeholder also compares it with CUSTOM and uses its name as a resource key.
        /// </summary>
        [JsonProperty("type")]
        [JsonConverter(typeof(StringEnumConverter))]
        public CustomFieldType Type { get; set; }

        [JsonProperty("container")]
        [JsonConverter(typeof(StringEnumConverter))]
        public CustomFieldContainerType Container { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("dataType")]
        [JsonConverter(typeof(StringEnumConverter))]
        public CustomFieldDataType DataType { get; set; }

        [JsonProperty("visible")]
        public bool Visible { get; set; }

        [JsonProperty("mandatory")]
        public bool Mandatory { get; set; }

        [JsonProperty("showSpinner")]
        public bool ShowSpinner { get; set; }

        [JsonProperty("setActive")]
        public bool SetActive { get; set; }

        [JsonProperty("disable")]
        public bool Disabled { get; set; }

        [JsonProperty("customKey")]
        public string CustomKey { get; set; }            

        [JsonProperty("containerObjectProperty")]
        public string ContainerObjectProperty { get; set; }

        /// <summary>
        /// Read only by GetPlaceholder, which passes it to CoreFacade.Instance.Translate for CUSTOM
        /// fields; when null the label falls back to Placeholder.
        /// </summary>
        [JsonProperty("translationKey")]        
        public string TranslationKey { get; set; }

        /// <summary>
        /// Stores if the OCR has value for this property
        /// </summary>
        [JsonIgnore]
        [Ignore]
        public int EqualsOcrValue { get; set; }

        /// <summary>
        /// And selected value = Followup menu value.
        /// </summary>
        [JsonIgnore]
        [Ignore]
        public CustomFieldValueTag selectedItem { get; set; }

        /// <summary>
        /// Used to control visibility of one field
        /// </summary>
        [JsonIgnore]
        [Ignore]
        public bool Hidden { get; set; }

        /// <summary>
        /// The field's current value as text; the date and HasValue properties parse it, so
        /// whatever writes it must use a form those parsers accept.
        /// </summary>
        [JsonIgnore]
        [Ignore]
        public string SelectedValue { get; set; }

        [JsonIgnore]
        [Ignore]
        public string HintError { get; set; }

        /// <summary>
        /// This are properties needed for the app to work.
        /// </summary>
        [JsonIgnore]
        [Ignore]
        public CustomFieldControlType ControlType { get; set; }

        [JsonIgnore]
        [Ignore]
        public int SortOrder { get; set; }

        [JsonIgnore]
        [Ignore]
        public string CategoryClassType { get; set; }

        [JsonIgnore]
        [Ignore]
        public string ListId { get; set; }

        /// <summary>
        /// Second name for ListId: reading or writing either one touches the same value.
        /// </summary>
        [JsonIgnore]
        [Ignore]
        public string ListKey
        {
            get
            {
                return this.ListId;
            }
            set
            {
                this.ListId = value;
            }
        }

        [JsonIgnore]
        [Ignore]
        public bool UserUpdated { get; set; }

        /// <summary>
        /// When true, Placeholder builds the label from Name only and skips the lookup by Type.
        /// </summary>
        [JsonIgnore]
        [Ignore]
        public bool OverrideName { get; set; }

        /// <summary>
        /// Events
        /// </summary>

        [JsonIgnore]
        [Ignore]
        public Func<JsValue, JsValue[], JsValue> OnChange { get; set; }
        /// <summary>
        /// These handlers take the Jint function shape, a this-value plus an argument array
        /// returning a JsValue; they are neither serialized nor stored, so an instance loaded from
        /// JSON or the database starts with them null.
        /// </summary>
        [JsonIgnore]
        [Ignore]
        public Func<JsValue, JsValue[], JsValue> OnClick { get; set; }
        [JsonIgnore]
        [Ignore]
        public Func<JsValue, JsValue[], JsValue> OnClickResponse { get; set; }

        [JsonIgnore]
        [Ignore]
        public Func<JsValue, JsValue[], JsValue> OnSearch { get; set; }
                
        /// <summary>
        /// True once a script has set OnClick; HasOnSearchHandler does the same for OnSearch.
        /// </summary>
        [JsonIgnore]
        [Ignore]
        public bool HasOnClickHandler
        {
            get
            {
                return this.OnClick != null;
            }
        }

        [JsonIgnore]
        [Ignore]
        public bool HasOnSearchHandler
        {
            get
            {
                return this.OnSearch != null;
            }
        }

        /// <summary>
        /// Alternative way of fetching placeholder.
        /// </summary>
        [JsonIgnore]
        [Ignore]
        public string Placeholder
        {
            // Builds the label in up to two lookups, the second winning. Example: a CUSTOM field
            // named "Project" with OverrideName false first looks up "Project", keeping "Project"
            // itself if no resource exists, then looks up "CUSTOM" and replaces the text if that
            // resource is non-empty.
            get
            {
                string k = string.Empty;

                try
                {
                    if (this.Type == CustomFieldType.CUSTOM || OverrideName == true)
                    {
                        // A null Name throws here, and the catch below turns that into
                        // "<UNKNOWN>".
                        string localisedPlaceholder = com.torrolix.mobile.resources.StringResourceAccessor.GetString(this.Name.ToString());
                        if (!string.IsNullOrEmpty(localisedPlaceholder))
                        {
                            k = localisedPlaceholder;
                        }
                        else
                        {
                            k = this.Name;
                        }
                    }
                    // Runs for every type when OverrideName is false, CUSTOM included; if no
                    // resource exists k keeps its earlier value, which is still empty for
                    // non-CUSTOM fields.
                    if (!OverrideName)
                    {
                        string localisedPlaceholder = com.torrolix.mobile.resources.StringResourceAccessor.GetString(this.Type.ToString());
                        if (!string.IsNullOrEmpty(localisedPlaceholder))
                        {
                            k = localisedPlaceholder;
                        }
                    }
                }
                catch
                {
                    k = "<UNKNOWN>";
                }

                // Applied after the catch, so a mandatory field whose lookups failed shows
                // "<UNKNOWN> *".
                if (this.Mandatory)
                {
                    k += " *";
                }

                return k;
            }

            // Assignments are accepted and discarded; the getter always recomputes the label.
            set
            {
            }
        }

        [ForeignKey(typeof(Organization))]
        [JsonIgnore]
        public int OrganizationId { get; set; }

        [JsonIgnore]
        [Ignore]
        public string DateInLocalTime
        {
            get
            {
                // Only DATE and DATE_TIME fields give text; any other control type, or text that
                // DateTime.TryParse rejects under the current culture, gives an empty string.
                if (ControlType == CustomFieldControlType.DATE || ControlType == CustomFieldControlType.DATE_TIME)
                {
                    DateTime newDate;
                    if (DateTime.TryParse(this.SelectedValue, out newDate))
                    {
                        DateTime localTime = Utilities.ToLocalTime(newDate);
                        // A conversion that yields DateTime.MinValue is shown as empty rather than
                        // as that minimum date.
                        if (localTime == DateTime.MinValue)
                        {
                            return "";
                        }
                        else
                        {
                            return localTime.ToString(Utilities.GetFormatDate());
                        }
                    }
                }
                return "";
            }

            protected set
            {
            }
        }

        [JsonIgnore]
        [Ignore]
        public string DateTimeInLocalTime
        {
            get
            {
                DateTime newDate;
                // Unlike DateInLocalTime, plain DATE fields give an empty string here; only
                // DATE_TIME values are formatted, and with the long date-time format.
                if (ControlType == CustomFieldControlType.DATE_TIME && DateTime.TryParse(this.SelectedValue, out newDate))
                {
                    DateTime localTime = Utilities.ToLocalTime(newDate);
                    if (localTime == DateTime.MinValue)
                    {
                        return "";
                    }
                    else
                    {
                        return localTime.ToString(Utilities.GetLongFormatDateTime());
                    }                    
                }

                return "";
            }

            protected set
            {
            }
        }

        [JsonIgnore]
        [Ignore]
        public bool HasValue
        {
            // A numeric field counts as filled only when SelectedValue parses under the current
            // culture and is non-zero. Examples: "7" gives true on a DOUBLE or INTEGER field, "0"
            // or "abc" gives false, and any other control type always gives false.
            get
            {
                double dV = 0.0;
                long lV = 0;

                if (ControlType == CustomFieldControlType.DOUBLE)
                {
                    //Try parse the double
                    bool result = double.TryParse(this.SelectedValue, out dV);

                    if (result == false)
                    {
                        return false;
                    }
                    else
                    {
                        //If there is no value then return false (the field is empty)                    
                        if (dV == 0.0)
                        {
                            return false;
                        }

                        return true;
                    }
                }
                else if (ControlType == CustomFieldControlType.INTEGER)
                {
                    //Try parse the long
                    bool result = long.TryParse(this.SelectedValue, out lV);

                    if (result == false)
                    {
                        return false;
                    }
                    else
                    {
                        //If there is no value then return false (the field is empty)                    
                        if (lV == 0)
                        {
                            return false;
                        }

                        return true;
                    }
                }

                return false;
            }

            protected set
            {
            }
        }

        /// <summary>
        /// Get or set the date for this custom field definition. Only works if the control type is a date or datetime value.
        /// </summary>
        [JsonIgnore]
        [Ignore]
        public DateTime Date
        {
            // DateTime.MinValue stands for no date: it is returned for non-date control types and
            // for text that does not parse.
            get
            {
                if (ControlType == CustomFieldControlType.DATE || ControlType == CustomFieldControlType.DATE_TIME)
                {
                    DateTime newDate;
                    // AssumeUniversal makes text without an offset count as UTC.
                    if (DateTime.TryParse(this.SelectedValue, CultureInfo.CurrentUICulture, DateTimeStyles.AssumeUniversal, out newDate))
                    {
                        return newDate;
                    }
                }

                return DateTime.MinValue;
            }
            set
            {
                // On a non-date field the setter does nothing and SelectedValue stays as it was.
                if (ControlType == CustomFieldControlType.DATE || ControlType == CustomFieldControlType.DATE_TIME)
                {
                    //First try to parse it to get the time (we don't care about date since we're going to set that from value parameter)
                    DateTime newDate;
                    DateTime newDateWithTime;
                    if (DateTime.TryParse(this.SelectedValue, CultureInfo.CurrentUICulture, DateTimeStyles.AssumeUniversal, out newDate))
                    {
                        // Keeps the stored time of day and takes only the calendar day from value.
                        // Example: stored 14:30:00 and a value on another day give that other day
                        // at 14:30:00. The new DateTime has Kind Unspecified, which
                        // ToUniversalTime treats as local time.
                        newDateWithTime = new DateTime(value.Year, value.Month, value.Day, newDate.Hour, newDate.Minute, newDate.Second);
                    }
                    else
                    {
                        // With no parsable stored value the whole of value, time included, is
                        // used; either way the result goes to UTC and back into SelectedValue in
                        // the long date-time format.
                        newDateWithTime = value;
                    }

                    //Set it to our model variable in proper format
                    SelectedValue = newDateWithTime.ToUniversalTime().ToString(Utilities.GetLongFormatDateTime());
                }
            }
        }
        
        /// <summary>
        /// Prefers a server translation for CUSTOM fields that have a TranslationKey, passing
        /// containerObject through to Translate; otherwise, or when that translation is empty, it
        /// returns Placeholder as is.
        /// </summary>
        public string GetPlaceholder(object containerObject)
        {
            string k = string.Empty;

            try
            {
                if (this.Type == CustomFieldType.CUSTOM && TranslationKey != null)
                {
                    k = CoreFacade.Instance.Translate(TranslationKey, Constants.DEVICE_LANG, containerObject);
                }
                if (string.IsNullOrEmpty(k))
                {
                    // Returns early because Placeholder has already appended " *"; falling through
                    // would mark a mandatory field twice.
                    return this.Placeholder;
                }
            }
            catch (Exception)
            {
                // A failing Translate call gives "<UNKNOWN>", which still gets the mandatory
                // marker below.
                k = "<UNKNOWN>";
            }

            if (this.Mandatory)
            {
                k += " *";
            }

            return k;
        }
    }
}
