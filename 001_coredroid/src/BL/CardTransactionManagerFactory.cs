/*
 * Holds one CardTransactionManagerImpl, created in the static constructor, and GetManager returns
 * that same instance on every call.
 */
namespace com.torrolix.mobile.core.BL
{
    class CardTransactionManagerFactory
    {
        private static ICardTransactionManager _manager;

        static CardTransactionManagerFactory()
        {
            _manager = new CardTransactionManagerImpl();
        }

        public static ICardTransactionManager GetManager()
        {
            return _manager;
        }
    }
}
