/*
 * Enumerates expense category kinds such as representation, mileage, allowances and benefits, plus
 * UNDEFINED.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace com.torrolix.mobile.core.BL
{
    public enum ExpenseCategoryType
    {
        REPRESENTATION,
        MILEAGE,
        OTHER,
        SUBSISTENCE_ALLOWANCE,
        BENEFIT,
        FOOD_BENEFIT,
        FUEL_BENEFITS,
        UNDEFINED
    }
}
