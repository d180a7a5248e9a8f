/*
 * Builds one UpdateManagerImpl in the static constructor, which the runtime runs once, so every
 * GetManager call returns that same shared instance.
 */
namespace com.torrolix.mobile.core.BL
{
    static class UpdateManagerFactory
    {

        private static IUppdateManager _manager;

        static UpdateManagerFactory()
        {
            _manager = new UpdateManagerImpl();
        }

        public static IUppdateManager GetManager()
        {
            return _manager;
        }
    }
}
