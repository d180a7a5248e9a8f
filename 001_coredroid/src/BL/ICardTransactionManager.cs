/*
 * Fetches and updates card transactions by id or by voucher id; the list method takes an optional
 * organization id that defaults to null.
 */
using System.Collections.Generic;

namespace com.torrolix.mobile.core.BL
{
    public interface ICardTransactionManager
    {
        IList<CardTransaction> GetCardTransactions(string organizationId = null);
        void UpdateCardTransaction(CardTransaction cardTransaction);
        CardTransaction GetCardTransactionByVoucherId(string voucherId);
        CardTransaction GetCardTransaction(string id);
    }
}
