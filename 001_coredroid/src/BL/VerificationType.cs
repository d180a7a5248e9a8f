/*
 * Classifies the kind of a verification.
 */
namespace com.torrolix.mobile.core.BL
{
    public enum VerificationType
    {
        UNKNOWN = 0,
        /// <summary>
        /// NONE is another name for 0, so it equals UNKNOWN.
        /// </summary>
        NONE = UNKNOWN,
        RECEIPT = 1,
        CAR_SPECIFICATION = 2,
        SUBSISTENCE_ALLOWANCE = 3,
        FOOD_BENEFIT = 4,
        BENEFIT = 5,
        FUEL_BENEFITS = 6
    }

}
