/*
 * A base for typed entries with a type string and sort order, each tied to an AccountingSettings
 * row. The five empty subclasses give each AccountingSettings list its own class, and therefore
 * its own SQLite.Net table.
 */
using Newtonsoft.Json;
using SQLiteNetExtensions.Attributes;


namespace com.torrolix.mobile.core.BL
{
    public class GenericType : BusinessEntityBase
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("sortOrder")]
        public int SortOrder { get; set; }

        [JsonIgnore]
        [ForeignKey(typeof(AccountingSettings))]
        public int AccountingSettingsId { get; set; }
    }

    public class AccommodationDeductionType : GenericType
    {
    }

    public class AccommodationType : GenericType
    {
    }

    public class BreakfastDeductionType : GenericType
    {
    }

    public class DinnerDeductionType : GenericType
    {
    }

    public class LunchDeductionType : GenericType
    {
    }
}
