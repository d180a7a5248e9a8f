/*
 * Lists the field kinds a custom field can stand for, covering description, amounts, dates, store,
 * tags, accounting links and card transactions, plus CUSTOM and NONE entries.
 */
namespace com.torrolix.mobile.core.BL
{
    public enum CustomFieldType
    {
        DESCRIPTION,
        STORE,
        PURCHASE_DATE,
        AMOUNT,
        TAX_AMOUNT,
        CURRENCY,
        TAGS,
        COMMENT,
        CUSTOM,
        TIP,
        NONE,
        ATTACHMENTS,
        ACCOUNTING,
        REPRESENTATION,
        EXCHANGE_RATE,
        ORGANIZATION,
        EXPENSE_REPORT,
        EXPENSE_CATEGORY,
        VERIFICATION_NUMBER,
        PAYMENT_TYPE,
        STORE_NAME,
        CARD_TRANSACTION,
        COST_CENTER, 
        PROJECT,
        CARD_TRANSACTION_CURRENCY,
        FUEL_BENEFITS_COST, //Totalt drivmedelskostnad
    }
}
