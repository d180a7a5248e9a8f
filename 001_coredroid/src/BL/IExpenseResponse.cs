/*
 * Result of an expense call: success flag, message, description and report.
 */
namespace com.torrolix.mobile.core.BL
{
    public interface IExpenseResponse
    {
        bool Success { get; set; }
        string Message { get; set; }
        string Description { get; set; }
        ExpenseReport Report { get; set; }
    }
}
