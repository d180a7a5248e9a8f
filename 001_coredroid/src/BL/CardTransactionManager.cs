/*
 * Static operations over locally stored card transactions, all routed through DataManager.
 * UpdateCardTransaction is the one that writes. It locks the transaction in the upload manager and
 * marks it changed. It attaches the transaction to the expense record reached through its
 * VoucherId, then saves the transaction itself.
 */
using System.Collections.Generic;
using com.torrolix.mobile.core.DAL;
using RestSharp;
using Newtonsoft.Json;
using System.Linq;

namespace com.torrolix.mobile.core.BL
{
    static class CardTransactionManager
    {
        static CardTransactionManager()
        {
        }

        public static IList<CardTransaction> GetCardTransactions(string organizationId = null)
        {
            // ToList materializes the result into a list, and a null organizationId is passed to
            // DataManager as it is.
            return DataManager.GetCardTransactions(organizationId).ToList();
        }

        public static void UpdateCardTransaction(CardTransaction cardTransaction)
        {
            UploadManagerFactory.GetManager().Lock(cardTransaction.Identifier, UploadType.CardTransactions);

            cardTransaction.IsChanged = true;
            if (!string.IsNullOrEmpty(cardTransaction.VoucherId))
            {
                ReceiptVerification verification = DataManager.GetReceiptVerification(cardTransaction.VoucherId);
                if (verification != null)
                {
                    ExpenseRecord record = CoreFacade.Instance.GetExpenseRecord(verification.ExpenseRecordId);
                    if (record != null)
                    {
                        // Assumes the loaded record has a non-null ReceiptVerification. The record
                        // is saved with this transaction attached before the transaction row
                        // itself is saved.
                        record.ReceiptVerification.CardTransaction = cardTransaction;
                        DataManager.SaveExpenseRecord(record);
                    }
                }
            }

            DataManager.SaveCardTransaction(cardTransaction);
        }

        public static CardTransaction GetCardTransactionByVoucherId(string voucherId)
        {
            return DataManager.GetCardTransactionByVoucherId(voucherId);
        }

        public static CardTransaction GetCardTransaction(string id)
        {
            return DataManager.GetCardTransaction(id);
        }

        public static double GetReceiptVerificationAmount(int id)
        {
            ReceiptVerification receiptVerification = DataManager.GetReceiptVerification(id);
            if (receiptVerification != null)
            {
                if (receiptVerification.Amount.HasValue)
                {
                    return receiptVerification.Amount.Value;
                }
            }
            // Returns 0 both when no verification has this id and when its Amount is null, so
            // callers cannot tell those cases apart from a real 0.
            return 0;
        }
    }
}
