/*
 * Implements IExpenseManager, and every member's body throws NotImplementedException, so nothing
 * here reads, stores or sends data. Synchronous members throw at the call itself. Members marked
 * async instead capture the exception in the returned Task, so it surfaces only when that task is
 * awaited or its result is read. The class has no access modifier and is therefore internal to its
 * assembly. It keeps no state.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace com.torrolix.mobile.core.BL
{
	class ExpenseManagerImplMock : IExpenseManager
	{
		/// <summary>
		/// The constructor takes no arguments and sets nothing, since the class declares no fields.
		/// </summary>
		public ExpenseManagerImplMock ()
		{
		}

		public IList<ExpenseRecord> GetExpenseRecords () {
			throw new NotImplementedException();
		}
		public IList<ExpenseRecord> GetExpenseRecordsByExpenseReport (string expenseReportId) {
			throw new NotImplementedException();
		}
		public IList<ExpenseReport> GetExpenseReports () {
			throw new NotImplementedException();
		}
		/// <summary>
		/// The defaults true and false apply only when the call is made through an
		/// ExpenseManagerImplMock reference. C# takes optional values from the type declared at the
		/// call site, so a call through IExpenseManager uses whatever defaults the interface
		/// declares.
		/// </summary>
		public IList<ExpenseRecord> GetExpenseRecordsByVerificationTypeAndOrganization(VerificationType type, string organizationId, bool getUnusedRecords = true, bool getUsedRecords = false) {
			throw new NotImplementedException();
		}
		public IList<ExpenseRecord> GetUnusedExpenseRecordsByOrganization(string organizationId) {
			throw new NotImplementedException();
		}
		public IList<ExpenseRecord> GetUnusedDisconnectedExpenseRecordsByOrganization(string organizationId) {
			throw new NotImplementedException();
		}

		public int GetUnusedExpenseRecordCountByOrganization(string organizationId) {
			throw new NotImplementedException();
		}
		public int GetExpenseRecordCountByExpenseReport(string expenseReportId) {
			throw new NotImplementedException();
		}

		public int GetExpenseRecordMarkedCompletedCountByExpenseReport(string expenseReportId) {
			throw new NotImplementedException();
		}

		public IList<ExpenseReport> GetExpenseReportsByOrganization(string organizationId) {
			throw new NotImplementedException();
		}

		public IList<ExpenseReport> GetExpenseReportsByStatus(StatusType[] statuses) {
			throw new NotImplementedException();
		}

		public int GetOngoingExpenseReportCountByOrganization(string organizationId) {
			throw new NotImplementedException();
		}
		public int GetSumbittedExpenseReportCountByOrganization (string organizationId) {
			throw new NotImplementedException();
		}
		public int GetPaidExpenseReportCountByOrganization(string organizationId) {
			throw new NotImplementedException();
		}
        /// <summary>
        /// The null default for organizationId follows the same call-site rule: callers holding an
        /// IExpenseManager get the interface's default, not this one.
        /// </summary>
        public IList<ExpenseReport> GetOngoingExpenseReports(string organizationId = null) {
            throw new NotImplementedException();
        }
        public IList<ExpenseReport> GetSubmittedExpenseReports(string organizationId = null) {
            throw new NotImplementedException();
        }
        public IList<ExpenseReport> GetPaidExpenseReports(string organizationId = null) {
            throw new NotImplementedException();
        }
		public int GetExpenseReportCountByOrganization(string organizationId) {
			throw new NotImplementedException();
		}
		public int GetExpenseReportCountByOrganization(string organizationId, StatusType[] statuses) {
			throw new NotImplementedException();
		}
		/// <summary>
		/// GetExpenseRecord and GetExpenseReport each have an int and a string overload chosen by
		/// argument type. Passing 5 picks the int version and "5" picks the string one, and both
		/// throw here.
		/// </summary>
		public ExpenseRecord GetExpenseRecord (int identifier) {
			throw new NotImplementedException();
		}
		public ExpenseRecord GetExpenseRecord (string id) {
			throw new NotImplementedException();
		}
		public ExpenseReport GetExpenseReport (int identifier) {
			throw new NotImplementedException();
		}
		public ExpenseReport GetExpenseReport (string id) {
			throw new NotImplementedException();
		}
		public int AddExpenseReport (ExpenseReport expenseReport) {
			throw new NotImplementedException();
		}

		public ExpenseReport CreateExpenseReport(string name, string organizationId) {
			throw new NotImplementedException();
		}

		public int AddExpenseRecord (ExpenseRecord expenseRecord) {
			throw new NotImplementedException();
		}
		public void UpdateExpenseReport (ExpenseReport expenseReport) {
			throw new NotImplementedException();
		}
		public void UpdateExpenseRecord (ExpenseRecord expenseRecord) {
			throw new NotImplementedException();
		}
		public async Task<IExpenseResponse> ChangeExpenseReportStatus(ExpenseReport report, StatusType status) {
			throw new NotImplementedException();
		}
		public async Task<bool> SendExpenseReport(ExpenseReport report, IList<ExpenseRecord> expenseRecords) {
			throw new NotImplementedException();
		}
		/// <summary>
		/// Unlike the async overload above, this one is not marked async, so
		/// NotImplementedException is thrown at the call before any Task exists. A try/catch placed
		/// only around the await would not catch it.
		/// </summary>
		public Task<List<ValidateResponse>> SendExpenseReport(string id) {
			throw new NotImplementedException();
		}
		public async Task<bool> UploadReportsAndDependencies() {
			throw new NotImplementedException();
		}
		public async Task<PreviewExpenseReport> CreateExpenseReportPreview(ExpenseReport report, List<ExpenseRecord> expenseRecords) {
			throw new NotImplementedException();
		}
		public async Task<FleetManagementTripList> GetFleetManagementTrips(string expenseCategoryId) {
			throw new NotImplementedException();
		}
		public async Task<String> GetFleetManagementTripOverviewURL(string expenseCategoryId, String tripId) {
			throw new NotImplementedException();
		}
		public async Task<List<SearchRepresentationGuestsResult>> SearchRepresentationGuest (string query, string organizationId) {
			throw new NotImplementedException();
		}
	}
}
