/*
 * Enumerates the controls a custom field value can be shown with, from plain text, number and date
 * entry to pickers for stores, tags, accounting and card transactions.
 */
namespace com.torrolix.mobile.core.BL
{
    /// <summary>
    /// What control the value should use to present itself.
    /// </summary>
    public enum CustomFieldControlType
    {
        HEADER,
        STORE,
        TAGS,
        ATTACHMENTS,
        ACCOUNTING,
        REPRESENTATION,
        ORGANIZATION,
        EXPENSE_REPORT,
        EXPENSE_CATEGORY,
        VERIFICATION_NUMBER,
        CARD_TRANSACTION,
        LIST,
        LIST_SEARCHABLE,
        EMAIL,
        PHONE_NUMBER,
        DATE,
        DATE_TIME,
        TEXT,
        MULTI_LINE_TEXT,
        INTEGER,
        DOUBLE,
        /// <summary>
        /// Read-only counterpart to the editable TEXT and MULTI_LINE_TEXT entries.
        /// </summary>
        READONLY_TEXT
    }
}
