/*
 * Implements ICardTransactionManager with every method throwing NotImplementedException, so any
 * call through an instance fails at once. CardTransactionManagerFactory builds
 * CardTransactionManagerImpl rather than this class.
 */
using System.Collections.Generic;
using System;

namespace com.torrolix.mobile.core.BL
{
	class CardTransactionManagerImplMock : ICardTransactionManager
	{
		public CardTransactionManagerImplMock ()
		{
		}

		public IList<CardTransaction> GetCardTransactions (string organizationId = null)
		{
            throw new System.NotImplementedException();
		}

		public void UpdateCardTransaction (CardTransaction cardTransaction)
		{
            throw new System.NotImplementedException();
        }

        public CardTransaction GetCardTransactionByVoucherId(string voucherId)
        {
            throw new System.NotImplementedException();
        }

        public CardTransaction GetCardTransaction(string id)
        {
            throw new System.NotImplementedException();
        }
	}
}
