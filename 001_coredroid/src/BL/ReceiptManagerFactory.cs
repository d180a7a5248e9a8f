/*
 * Creates one ReceiptManagerImpl in the static constructor and returns that same shared instance
 * from every GetManager call.
 */
namespace com.torrolix.mobile.core.BL
{
    internal static class ReceiptManagerFactory
    {
        private static IReceiptManager _manager;

        static ReceiptManagerFactory()
        {
            _manager = new ReceiptManagerImpl();
        }

        public static IReceiptManager GetManager()
        {
            return _manager;
        }
    }
}
