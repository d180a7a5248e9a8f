/*
 * Declares the expense operations the app calls: synchronous queries and counts of expense records
 * and reports by organization, report or status, and the methods that add, create and update them.
 * Report status changes, sending, previews, uploading, fleet trip data and representation guest
 * search run asynchronously. Records and reports can be fetched either by integer identifier or by
 * string id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace com.torrolix.mobile.core.BL
{
    public interface IExpenseManager
    {
        IList<ExpenseRecord> GetExpenseRecords();
        IList<ExpenseRecord> GetExpenseRecordsByExpenseReport(string expenseReportId);
        IList<ExpenseRecord> GetUnusedExpenseRecordsByOrganization(string organizationId);
        /// <summary>
        /// The defaults ask for unused records and not for used ones; the two flags are set
        /// independently.
        /// </summary>
        IList<ExpenseRecord> GetExpenseRecordsByVerificationTypeAndOrganization(VerificationType type, string organizationId, bool getUnusedRecords = true, bool getUsedRecords = false);
        IList<ExpenseRecord> GetUnusedDisconnectedExpenseRecordsByOrganization(string organizationId);
        int GetUnusedExpenseRecordCountByOrganization(string organizationId);
        IList<ExpenseReport> GetExpenseReportsByOrganization(string organizationId);
        /// <summary>
        /// Takes an array so that one call can match several statuses.
        /// </summary>
        IList<ExpenseReport> GetExpenseReportsByStatus(StatusType[] statuses);
        /// <summary>
        /// organizationId defaults to null here, while the count methods below require one.
        /// </summary>
        IList<ExpenseReport> GetOngoingExpenseReports(string organizationId = null);
        IList<ExpenseReport> GetSubmittedExpenseReports(string organizationId = null);
        IList<ExpenseReport> GetPaidExpenseReports(string organizationId = null);
        int GetExpenseReportCountByOrganization(string organizationId);
        /// <summary>
        /// This overload adds a statuses filter to the plain organization count.
        /// </summary>
        int GetExpenseReportCountByOrganization(string organizationId, StatusType[] statuses);
        int GetOngoingExpenseReportCountByOrganization(string organizationId);
        int GetSumbittedExpenseReportCountByOrganization(string organizationId);
        int GetPaidExpenseReportCountByOrganization(string organizationId);
        int GetExpenseRecordCountByExpenseReport(string expenseReportId);
        int GetExpenseRecordMarkedCompletedCountByExpenseReport(string expenseReportId);
        /// <summary>
        /// Overloads keyed by int identifier and by string id.
        /// </summary>
        ExpenseRecord GetExpenseRecord(int identifier);
        ExpenseRecord GetExpenseRecord(string id);
        IList<ExpenseReport> GetExpenseReports();
        ExpenseReport GetExpenseReport(int identifier);
        ExpenseReport GetExpenseReport(string id);
        /// <summary>
        /// Returns an int, while CreateExpenseReport returns a report built from a name and an
        /// organization id.
        /// </summary>
        int AddExpenseReport(ExpenseReport expenseReport);
        ExpenseReport CreateExpenseReport(string name, string organizationId);
        int AddExpenseRecord(ExpenseRecord expenseRecord);
        void UpdateExpenseReport(ExpenseReport expenseReport);
        void UpdateExpenseRecord(ExpenseRecord expenseRecord);
        /// <summary>
        /// The response carries a success flag, message, description and the resulting report.
        /// </summary>
        Task<IExpenseResponse> ChangeExpenseReportStatus(ExpenseReport report, StatusType status);
        /// <summary>
        /// Two overloads: this one takes the report with its records and yields a bool; the next
        /// takes only an id and yields validation responses.
        /// </summary>
        Task<bool> SendExpenseReport(ExpenseReport expenseReport, IList<ExpenseRecord> expenseRecords);
        Task<List<ValidateResponse>> SendExpenseReport(string id);
        Task<PreviewExpenseReport> CreateExpenseReportPreview(ExpenseReport report, List<ExpenseRecord> expenseRecords);
        Task<FleetManagementTripList> GetFleetManagementTrips(string expenseCategoryId);
        Task<string> GetFleetManagementTripOverviewURL(string expenseCategoryId, string tripId);
        Task<bool> UploadReportsAndDependencies();
        Task<List<SearchRepresentationGuestsResult>> SearchRepresentationGuest(string query, string organizationId);
    }
}
