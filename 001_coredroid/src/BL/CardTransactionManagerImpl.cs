/*
 * Adapts the static CardTransactionManager to ICardTransactionManager by forwarding each of the
 * four methods unchanged. Instances handed out by CardTransactionManagerFactory therefore behave
 * exactly like the static calls.
 */
using System.Collections.Generic;

namespace com.torrolix.mobile.core.BL
{
    class CardTransactionManagerImpl : ICardTransactionManager
    {
        public CardTransactionManagerImpl()
        {
        }

        public IList<CardTransaction> GetCardTransactions(string organizationId = null)
        {
            return CardTransactionManager.GetCardTransactions(organizationId);
        }

        public void UpdateCardTransaction(CardTransaction cardTransaction)
        {
            CardTransactionManager.UpdateCardTransaction(cardTransaction);
        }

        public CardTransaction GetCardTransactionByVoucherId(string voucherId)
        {
            return CardTransactionManager.GetCardTransactionByVoucherId(voucherId);
        }

        public CardTransaction GetCardTransaction(string id)
        {
            return CardTransactionManager.GetCardTransaction(id);
        }
    }
}
