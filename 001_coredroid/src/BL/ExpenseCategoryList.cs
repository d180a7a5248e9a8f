/*
 * Wrapper for a JSON response whose categories array holds ExpenseCategory items.
 */
using Newtonsoft.Json;
using System.Collections.Generic;


namespace com.torrolix.mobile.core.BL
{
    public class ExpenseCategoryList
    {
        [JsonProperty ("categories")]
        public List<ExpenseCategory> ExpenseCategories { get; set; }
    }
}
