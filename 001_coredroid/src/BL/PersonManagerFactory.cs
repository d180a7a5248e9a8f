/*
 * Creates one PersonManagerImpl when the class is first used and returns that same instance from
 * every GetManager call.
 */
namespace com.torrolix.mobile.core.BL
{
    class PersonManagerFactory
    {
        private static IPersonManager _manager;

        static PersonManagerFactory()
        {
            _manager = new PersonManagerImpl();
        }

        public static IPersonManager GetManager()
        {
            return _manager;
        }
    }
}
