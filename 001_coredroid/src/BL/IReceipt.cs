/*
 * Describes a receipt for display: store, amounts, currency and exchange rate, several date forms,
 * render URLs, tags, attachments and a backside.
 */
using System;
using System.Collections.Generic;

namespace com.torrolix.mobile.core.BL
{
    public interface IReceipt
    {
        IList<IReceiptTag> Tags { get; set; }
        /// <summary>
        /// Settable string, separate from the numeric Amount and TaxAmount.
        /// </summary>
        string AmountFormatted { get; set; }
        string ReceiptMimeType { get; set; }
        string StoreName { get; set; }
        string Location { get; set; }
        double ExchangeRate { get; set; }
        IBackside Backside { get; set; }
        string ReceiptRenderUrl { get; set; }
        string Currency { get; set; }
        double Amount { get; set; }
        string Id { get; set; }
        string StoreIconUrl { get; set; }
        double TaxAmount { get; set; }
        /// <summary>
        /// ViewDate, PurchaseDate, PurchaseDateTime and the string PurchaseDateHuman are separate
        /// members that implementations keep side by side.
        /// </summary>
        DateTime ViewDate { get; set; }
        DateTime PurchaseDate { get; set; }
        string Description { get; set; }
        DateTime PurchaseDateTime { get; set; }
        IList<IAttachment> Attachments { get; set; }
        bool HasReceiptContent { get; set; }
        string PurchaseDateHuman { get; set; }
        bool IsCustomerCreated { get; set; }
    }
}
