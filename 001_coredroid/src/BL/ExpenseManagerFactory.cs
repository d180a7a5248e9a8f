/*
 * Holds one ExpenseManagerImpl, created in the static constructor, and returns that same instance
 * from every GetManager call.
 */
namespace com.torrolix.mobile.core.BL
{
    class ExpenseManagerFactory
    {
        private static IExpenseManager _manager;
        static ExpenseManagerFactory()
        {
            _manager = new ExpenseManagerImpl();
        }

        public static IExpenseManager GetManager()
        {
            return _manager;
        }
    }
}
