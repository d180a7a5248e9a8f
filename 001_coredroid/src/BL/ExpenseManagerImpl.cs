/*
 * Adapter that exposes the static ExpenseManager through IExpenseManager. Each method forwards its
 * arguments to the ExpenseManager method of the same name and returns that result. The class holds
 * no state, so instances are interchangeable, and ExpenseManagerFactory hands out a single shared
 * one. Async members await the static task, so results and exceptions reach the caller just as
 * from ExpenseManager itself.
 */
using com.torrolix.mobile.core.DAL;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace com.torrolix.mobile.core.BL
{
    class ExpenseManagerImpl : IExpenseManager
    {
        /// <summary>
        /// Empty constructor; there are no fields to set up.
        /// </summary>
        public ExpenseManagerImpl()
        {
        }

        /// <summary>
        /// The list methods return new lists that are never null, because ExpenseManager turns null
        /// query results into empty lists.
        /// </summary>
        public IList<ExpenseRecord> GetExpenseRecords() { return ExpenseManager.GetExpenseRecords(); }
        public IList<ExpenseRecord> GetExpenseRecordsByExpenseReport(string expenseReportId) { return ExpenseManager.GetExpenseRecordsByExpenseReport(expenseReportId); }
        public IList<ExpenseReport> GetExpenseReports() { return ExpenseManager.GetExpenseReports(); }
        /// <summary>
        /// Defaults match the static method's: unused records only, used ones excluded.
        /// </summary>
        public IList<ExpenseRecord> GetExpenseRecordsByVerificationTypeAndOrganization(VerificationType type, string organizationId, bool getUnusedRecords = true, bool getUsedRecords = false) { return ExpenseManager.GetExpenseRecordsByVerificationTypeAndOrganization(type, organizationId, getUnusedRecords, getUsedRecords); }
        public IList<ExpenseRecord> GetUnusedExpenseRecordsByOrganization(string organizationId) { return ExpenseManager.GetUnusedExpenseRecordsByOrganization(organizationId); }
        public IList<ExpenseRecord> GetUnusedDisconnectedExpenseRecordsByOrganization(string organizationId) { return ExpenseManager.GetUnusedDisconnectedExpenseRecordsByOrganization(organizationId); }
        public int GetUnusedExpenseRecordCountByOrganization(string organizationId) { return ExpenseManager.GetUnusedExpenseRecordCountByOrganization(organizationId); }
        public int GetExpenseRecordCountByExpenseReport(string expenseReportId) { return ExpenseManager.GetExpenseRecordCountByExpenseReport(expenseReportId); }
        public int GetExpenseRecordMarkedCompletedCountByExpenseReport(string expenseReportId) { return ExpenseManager.GetExpenseRecordMarkedCompletedCountByExpenseReport(expenseReportId); }
        public IList<ExpenseReport> GetExpenseReportsByOrganization(string organizationId) { return ExpenseManager.GetExpenseReportsByOrganization(organizationId); }
        public IList<ExpenseReport> GetExpenseReportsByStatus(StatusType[] statuses) { return ExpenseManager.GetExpenseReportsByStatus(statuses); }
        /// <summary>
        /// A null organizationId, the default, searches all organizations; APPROVAL reports appear
        /// only when they have rejected records.
        /// </summary>
        public IList<ExpenseReport> GetOngoingExpenseReports(string organizationId = null) { return ExpenseManager.GetOngoingExpenseReports(organizationId); }
        public IList<ExpenseReport> GetSubmittedExpenseReports(string organizationId = null) { return ExpenseManager.GetSubmittedExpenseReports(organizationId); }
        public IList<ExpenseReport> GetPaidExpenseReports(string organizationId = null) { return ExpenseManager.GetPaidExpenseReports(organizationId); }
        public int GetExpenseReportCountByOrganization(string organizationId) { return ExpenseManager.GetExpenseReportCountByOrganization(organizationId); }
        public int GetOngoingExpenseReportCountByOrganization(string organizationId) { return ExpenseManager.GetOngoingExpenseReportCountByOrganization(organizationId); }
        public int GetSumbittedExpenseReportCountByOrganization(string organizationId) { return ExpenseManager.GetSumbittedExpenseReportCountByOrganization(organizationId); }
        public int GetPaidExpenseReportCountByOrganization(string organizationId) { return ExpenseManager.GetPaidExpenseReportCountByOrganization(organizationId); }
        public int GetExpenseReportCountByOrganization(string organizationId, StatusType[] statuses) { return ExpenseManager.GetExpenseReportCountByOrganization(organizationId, statuses); }
        public ExpenseRecord GetExpenseRecord(int identifier) { return ExpenseManager.GetExpenseRecord(identifier); }
        public ExpenseRecord GetExpenseRecord(string id) { return ExpenseManager.GetExpenseRecord(id); }
        public ExpenseReport GetExpenseReport(int identifier) { return ExpenseManager.GetExpenseReport(identifier); }
        public ExpenseReport GetExpenseReport(string id) { return ExpenseManager.GetExpenseReport(id); }
        /// <summary>
        /// There is no shouldLock parameter, so the static default of true always applies: reports
        /// added through this class are always locked for upload right after saving.
        /// </summary>
        public int AddExpenseReport(ExpenseReport expenseReport) { return ExpenseManager.AddExpenseReport(expenseReport); }
        public ExpenseReport CreateExpenseReport(string name, string organizationId) { return ExpenseManager.CreateExpenseReport(name, organizationId); }
        /// <summary>
        /// Likewise always locks after saving, and the record's Status is forced to NORMAL by the
        /// static method.
        /// </summary>
        public int AddExpenseRecord(ExpenseRecord expenseRecord) { return ExpenseManager.AddExpenseRecord(expenseRecord); }
        public void UpdateExpenseReport(ExpenseReport expenseReport) { ExpenseManager.UpdateExpenseReport(expenseReport); }
        public void UpdateExpenseRecord(ExpenseRecord expenseRecord) { ExpenseManager.UpdateExpenseRecord(expenseRecord); }
        /// <summary>
        /// Failures reported by the parser come back as an IExpenseResponse with Success false, and
        /// the caller's report has its Status restored in that case.
        /// </summary>
        public async Task<IExpenseResponse> ChangeExpenseReportStatus(ExpenseReport report, StatusType status) { return await ExpenseManager.ChangeExpenseReportStatus(report, status); }
        public async Task<bool> SendExpenseReport(ExpenseReport report, IList<ExpenseRecord> expenseRecords) { return await ExpenseManager.SendExpenseReport(report, expenseRecords); }
        public async Task<List<ValidateResponse>> SendExpenseReport(string id) { return await ExpenseManager.SendExpenseReport(id); }
        /// <summary>
        /// Yields false instead of throwing when any upload or refresh step fails.
        /// </summary>
        public async Task<bool> UploadReportsAndDependencies() { return await ExpenseManager.UploadReportsAndDependencies(); }
        public async Task<PreviewExpenseReport> CreateExpenseReportPreview(ExpenseReport report, List<ExpenseRecord> expenseRecords) { return await ExpenseManager.CreateExpenseReportPreview(report, expenseRecords); }
        /// <summary>
        /// Fleet and guest calls go straight to a new ExpenseParser each time, with no upload
        /// beforehand.
        /// </summary>
        public async Task<FleetManagementTripList> GetFleetManagementTrips(string expenseCategoryId) { return await ExpenseManager.GetFleetManagementTrips(expenseCategoryId); }
        public async Task<string> GetFleetManagementTripOverviewURL(string expenseCategoryId, string tripId) { return await ExpenseManager.GetFleetManagementTripOverviewURL(expenseCategoryId, tripId); }
        public async Task<List<SearchRepresentationGuestsResult>> SearchRepresentationGuest(string query, string organizationId) { return await ExpenseManager.SearchRepresentationGuest(query, organizationId); }
    }
}
