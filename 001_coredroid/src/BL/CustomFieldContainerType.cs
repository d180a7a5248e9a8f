namespace com.torrolix.mobile.core.BL
{
    /// <summary>
    /// Discribes to what container a CustomField blong.
    /// </summary>
    public enum CustomFieldContainerType
    {
        /// <summary>
        /// Values follow declaration order, so new members belong at the end to keep existing
        /// numbers.
        /// </summary>
        EXPENSE_RECORD,
        RECEIPT,
        
        RECEIPT_VERIFICATION,
        MILEAGE,
        ALLOWANCE,
        CONGESTION,
        FOOD_BENEFITS,
        FUEL_BENEFITS,

        EXPENSE_REPORT,
    }
}
