/*
 * Holds one shared IStoreManager, created as a StoreManagerImpl by the static constructor.
 * GetManager returns that same instance on every call.
 */
namespace com.torrolix.mobile.core.BL
{
    class StoreManagerFactory
    {
        static IStoreManager _manager;

        static StoreManagerFactory()
        {
            _manager = new StoreManagerImpl();
        }

        public static IStoreManager GetManager()
        {
            return _manager;
        }
    }
}
