/*
 * Business-layer facade over DataManager for expense reports and expense records. Reads go
 * straight to DataManager, and any null list result is replaced by an empty list. Adds and updates
 * mark items changed, save them locally and lock them with the upload manager. Status groups
 * (ongoing, submitted, paid) are defined here as StatusType arrays and passed to DataManager for
 * both lists and counts. Server-facing operations first push pending data through UploadManager,
 * then use a new ExpenseParser per call, so calls share nothing but the local store and the upload
 * manager.
 */
using com.torrolix.mobile.core.DAL;
using com.torrolix.mobile.core.SAL;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;

namespace com.torrolix.mobile.core.BL
{
    /// <summary>
    /// Stateless static class; ExpenseManagerImpl forwards its instance methods here so callers can
    /// reach the same logic through IExpenseManager.
    /// </summary>
    static class ExpenseManager
    {
        /// <summary>
        /// Returns every stored expense record as a new List built by ToList, so callers may add or
        /// remove items freely; an empty store gives an empty list, never null.
        /// </summary>
        public static IList<ExpenseRecord> GetExpenseRecords()
        {
            IEnumerable<ExpenseRecord> records = DataManager.GetExpenseRecords();
            if (records == null)                                // SQLite seems to be returning null for empty lists, so this is just a sanity check
            {
                records = new List<ExpenseRecord>();
            }
            return records.ToList();
        }

        /// <summary>
        /// Same null-to-empty pattern, limited to the records DataManager links to the given report
        /// id.
        /// </summary>
        public static IList<ExpenseRecord> GetExpenseRecordsByExpenseReport(string expenseReportId)
        {
            IEnumerable<ExpenseRecord> records = DataManager.GetExpenseRecordsByExpenseReport(expenseReportId);
            if (records == null)                                // SQLite seems to be returning null for empty lists, so this is just a sanity check
            {
                records = new List<ExpenseRecord>();
            }
            return records.ToList();
        }

        public static IList<ExpenseReport> GetExpenseReports()
        {
            IEnumerable<ExpenseReport> reports = DataManager.GetExpenseReports();
            if (reports == null)                                // SQLite seems to be returning null for empty lists, so this is just a sanity check
            {
                reports = new List<ExpenseReport>();
            }
            return reports.ToList();
        }

        /// <summary>
        /// Counts come straight from DataManager as an int, so unlike the list methods there is no
        /// null case to normalise.
        /// </summary>
        public static int GetUnusedExpenseRecordCountByOrganization(string organizationId)
        {
            return DataManager.GetUnusedExpenseRecordCountByOrganization(organizationId);
        }

        /// <summary>
        /// By default only unused records are requested; pass getUsedRecords true, and optionally
        /// getUnusedRecords false, to include or limit to used ones. Both flags reach DataManager
        /// unchanged, and it decides how they combine.
        /// </summary>
        public static IList<ExpenseRecord> GetExpenseRecordsByVerificationTypeAndOrganization(VerificationType type, string organizationId, bool getUnusedRecords = true, bool getUsedRecords = false)
        {
            IEnumerable<ExpenseRecord> records = DataManager.GetExpenseRecordsByVerificationTypeAndOrganization(type, organizationId, getUnusedRecords, getUsedRecords);
            if (records == null)                                // SQLite seems to be returning null for empty lists, so this is just a sanity check
            {
                records = new List<ExpenseRecord>();
            }
            return records.ToList();
        }

        public static IList<ExpenseRecord> GetUnusedExpenseRecordsByOrganization(string organizationId)
        {
            IEnumerable<ExpenseRecord> records = DataManager.GetUnusedExpenseRecordsByOrganization(organizationId);
            if (records == null)                                // SQLite seems to be returning null for empty lists, so this is just a sanity check
            {
                records = new List<ExpenseRecord>();
            }
            return records.ToList();
        }

        public static IList<ExpenseRecord> GetUnusedDisconnectedExpenseRecordsByOrganization(string organizationId)
        {
            IEnumerable<ExpenseRecord> records = DataManager.GetUnusedDisconnectedExpenseRecordsByOrganization(organizationId);
            if (records == null)                                // SQLite seems to be returning null for empty lists, so this is just a sanity check
            {
                records = new List<ExpenseRecord>();
            }
            return records.ToList();
        }

        public static int GetExpenseReportCountByOrganization(string organizationId)
        {
            return DataManager.GetExpenseReportCountByOrganization(organizationId);
        }

        /// <summary>
        /// Ongoing here means NEW, NORMAL or REJECTED only; APPROVAL reports are never counted,
        /// whereas GetOngoingExpenseReports can include some, so this number can be lower than that
        /// list's length for the same organization.
        /// </summary>
        public static int GetOngoingExpenseReportCountByOrganization(string organizationId)
        {
            StatusType[] statuses = { StatusType.NEW, StatusType.NORMAL, StatusType.REJECTED };
            return DataManager.GetExpenseReportCountByOrganization(organizationId, statuses);
        }

        /// <summary>
        /// Uses the same seven statuses as GetSubmittedExpenseReports, so this count and that list
        /// agree for a given organization.
        /// </summary>
        public static int GetSumbittedExpenseReportCountByOrganization(string organizationId)
        {
            StatusType[] statuses = { StatusType.SEND, StatusType.SENT, StatusType.TRANSFER, StatusType.APPROVAL, StatusType.APPROVED, StatusType.ERROR, StatusType.READY_TO_SEND };
            return DataManager.GetExpenseReportCountByOrganization(organizationId, statuses);
        }

        /// <summary>
        /// Only PAID reports are counted, matching GetPaidExpenseReports.
        /// </summary>
        public static int GetPaidExpenseReportCountByOrganization(string organizationId)
        {
            StatusType[] statuses = { StatusType.PAID };
            return DataManager.GetExpenseReportCountByOrganization(organizationId, statuses);
        }

        /// <summary>
        /// General form behind the three counts above; the caller supplies the status set.
        /// </summary>
        public static int GetExpenseReportCountByOrganization(string organizationId, StatusType[] statuses)
        {
            return DataManager.GetExpenseReportCountByOrganization(organizationId, statuses);
        }

        public static int GetExpenseRecordCountByExpenseReport(string expenseReportId)
        {
            return DataManager.GetExpenseRecordCountByExpenseReport(expenseReportId);
        }

        public static int GetExpenseRecordMarkedCompletedCountByExpenseReport(string expenseReportId)
        {
            return DataManager.GetExpenseRecordMarkedCompletedCountByExpenseReport(expenseReportId);
        }

        public static IList<ExpenseReport> GetExpenseReportsByOrganization(string organizationId)
        {
            IEnumerable<ExpenseReport> reports = DataManager.GetExpenseReportsByOrganization(organizationId);
            if (reports == null)                                // SQLite seems to be returning null for empty lists, so this is just a sanity check
            {
                reports = new List<ExpenseReport>();
            }
            return reports.ToList();
        }

        public static IList<ExpenseReport> GetExpenseReportsByStatus(StatusType[] statuses)
        {
            IEnumerable<ExpenseReport> reports = DataManager.GetExpenseReportsByStatus(statuses);
            if (reports == null)                                // SQLite seems to be returning null for empty lists, so this is just a sanity check
            {
                reports = new List<ExpenseReport>();
            }
            return reports.ToList();
        }

        /// <summary>
        /// A null or empty organizationId searches across all organizations. APPROVAL is fetched
        /// along with NEW, NORMAL and REJECTED, but an APPROVAL report stays in the result only
        /// when HasRejectedExpenseRecords is true. A report under approval therefore counts as
        /// ongoing only once one of its records has been rejected.
        /// </summary>
        public static IList<ExpenseReport> GetOngoingExpenseReports(string organizationId = null)
        {
            IList<ExpenseReport> reports = null;
            StatusType[] statuses = { StatusType.NEW, StatusType.NORMAL, StatusType.REJECTED, StatusType.APPROVAL };
            IEnumerable<ExpenseReport> fetchedReports = String.IsNullOrEmpty(organizationId) ? DataManager.GetExpenseReportsByStatus(statuses) : DataManager.GetExpenseReportsByOrganizationAndStatus(organizationId, statuses);
            if (fetchedReports == null)                                // SQLite seems to be returning null for empty lists, so this is just a sanity check. Besides, we cannot remove items from an IEnumerable collection.
            {
                fetchedReports = new List<ExpenseReport>();
                reports = new List<ExpenseReport>();
            }

            else
            {
                // Copied into a List so items can be removed; the filter below works on this copy.
                reports = fetchedReports.ToList();
                // Walks from the end so RemoveAt never shifts an index not yet visited. Example:
                // for [NEW, APPROVAL without rejected records, APPROVAL with rejected records],
                // index 2 is kept, index 1 removed and index 0 kept, leaving [NEW, APPROVAL with
                // rejected records].
                for (int index = fetchedReports.Count() - 1; index >= 0; index--)
                {
                    ExpenseReport report = reports[index];
                    if (report.Status == StatusType.APPROVAL && !report.HasRejectedExpenseRecords)
                    {
                        // remove item
                        reports.RemoveAt(index);
                    }
                }
            }
            return reports;
        }

        /// <summary>
        /// Submitted covers every status from sending through approval, including ERROR and
        /// READY_TO_SEND; a null or empty organizationId selects from all organizations.
        /// </summary>
        public static IList<ExpenseReport> GetSubmittedExpenseReports(string organizationId = null)
        {
            StatusType[] statuses = { StatusType.SEND, StatusType.SENT, StatusType.TRANSFER, StatusType.APPROVAL, StatusType.APPROVED, StatusType.ERROR, StatusType.READY_TO_SEND };
            IEnumerable<ExpenseReport> reports = String.IsNullOrEmpty(organizationId) ? DataManager.GetExpenseReportsByStatus(statuses) : DataManager.GetExpenseReportsByOrganizationAndStatus(organizationId, statuses);
            if (reports == null)                                // SQLite seems to be returning null for empty lists, so this is just a sanity check
            {
                reports = new List<ExpenseReport>();
            }
            return reports.ToList();
        }

        /// <summary>
        /// Only PAID reports; a null or empty organizationId means all organizations.
        /// </summary>
        public static IList<ExpenseReport> GetPaidExpenseReports(string organizationId = null)
        {
            StatusType[] statuses = { StatusType.PAID };
            IEnumerable<ExpenseReport> reports = String.IsNullOrEmpty(organizationId) ? DataManager.GetExpenseReportsByStatus(statuses) : DataManager.GetExpenseReportsByOrganizationAndStatus(organizationId, statuses);
            if (reports == null)                                // SQLite seems to be returning null for empty lists, so this is just a sanity check
            {
                reports = new List<ExpenseReport>();
            }
            return reports.ToList();
        }

        /// <summary>
        /// Two lookups per type: by the int Identifier or by the string Id, each passed unchanged
        /// to DataManager.
        /// </summary>
        public static ExpenseRecord GetExpenseRecord(int identifier)
        {
            return DataManager.GetExpenseRecord(identifier);
        }

        public static ExpenseRecord GetExpenseRecord(string id)
        {
            return DataManager.GetExpenseRecord(id);
        }

        public static ExpenseReport GetExpenseReport(int identifier)
        {
            return DataManager.GetExpenseReport(identifier);
        }

        public static ExpenseReport GetExpenseReport(string id)
        {
            return DataManager.GetExpenseReport(id);
        }

        /// <summary>
        /// Gives the report a 32-hex-digit Guid Id (format N, no hyphens) only if it has none,
        /// marks it changed and saves it. The lock comes after saving because it is keyed on the
        /// int that SaveExpenseReport returns. Pass shouldLock false to skip locking; the same int
        /// is returned either way.
        /// </summary>
        public static int AddExpenseReport(ExpenseReport expenseReport, bool shouldLock = true)
        {
            if (string.IsNullOrEmpty(expenseReport.Id))
            {
                expenseReport.Id = Guid.NewGuid().ToString("N");
            }
            expenseReport.IsChanged = true;
            Utilities.WriteLine("Saving new expense report with id: {0}", expenseReport.Id);
            int newExpenseReportIdentifier = DataManager.SaveExpenseReport(expenseReport);
            if (shouldLock)
            {
                UploadManagerFactory.GetManager().Lock(newExpenseReportIdentifier, UploadType.ExpenseReports);
            }
            return newExpenseReportIdentifier;
        }

        /// <summary>
        /// Builds the report in memory only, with a fresh Guid Id; nothing is saved or locked until
        /// it goes through AddExpenseReport, which keeps this Id because it is not empty.
        /// </summary>
        public static ExpenseReport CreateExpenseReport(string name, string organizationId)
        {
            return new ExpenseReport
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = name,
                OrganizationId = organizationId
            };
        }

        /// <summary>
        /// Works like AddExpenseReport but also forces Status to NORMAL, whatever the caller set.
        /// When both the receipt verification and its card transaction exist, the transaction's
        /// VoucherId is pointed at the verification's Id and the transaction is marked changed.
        /// </summary>
        public static int AddExpenseRecord(ExpenseRecord expenseRecord, bool shouldLock = true)
        {
            if (string.IsNullOrEmpty(expenseRecord.Id))
            {
                expenseRecord.Id = Guid.NewGuid().ToString("N");
            }
            expenseRecord.IsChanged = true;
            expenseRecord.Status = StatusType.NORMAL;
            if (expenseRecord.ReceiptVerification != null && expenseRecord.ReceiptVerification.CardTransaction != null)
            {
                expenseRecord.ReceiptVerification.CardTransaction.VoucherId = expenseRecord.ReceiptVerification.Id;
                expenseRecord.ReceiptVerification.CardTransaction.IsChanged = true;
                // Save card transaction once we have a expense report to relate it to.
            }
            Utilities.WriteLine("Saving new expense record with id: {0}", expenseRecord.Id);
            int newExpenseRecordIdentifier = DataManager.SaveExpenseRecord(expenseRecord);
            if (shouldLock)
            {
                UploadManagerFactory.GetManager().Lock(newExpenseRecordIdentifier, UploadType.ExpenseRecords);
            }
            return newExpenseRecordIdentifier;
        }

        /// <summary>
        /// Locks on the report's existing Identifier before saving, the reverse of
        /// AddExpenseReport's order, since an existing report already has that number.
        /// </summary>
        public static void UpdateExpenseReport(ExpenseReport expenseReport)
        {
            UploadManagerFactory.GetManager().Lock(expenseReport.Identifier, UploadType.ExpenseReports);
            expenseReport.IsChanged = true;
            DataManager.SaveExpenseReport(expenseReport);
        }

        /// <summary>
        /// Keeps the card transaction link in step with the record. With a card transaction
        /// attached, its VoucherId is set to the verification Id. With a verification but no
        /// attached transaction, any stored transaction whose VoucherId is still that
        /// verification's Id gets it cleared and is saved, detaching it. With no verification, card
        /// transactions are left alone.
        /// </summary>
        public static void UpdateExpenseRecord(ExpenseRecord expenseRecord)
        {
            UploadManagerFactory.GetManager().Lock(expenseRecord.Identifier, UploadType.ExpenseRecords);
            expenseRecord.IsChanged = true;
            if (expenseRecord.ReceiptVerification != null && expenseRecord.ReceiptVerification.CardTransaction != null)
            {
                expenseRecord.ReceiptVerification.CardTransaction.VoucherId = expenseRecord.ReceiptVerification.Id;
                expenseRecord.ReceiptVerification.CardTransaction.IsChanged = true;
            }
            else if (expenseRecord.ReceiptVerification != null)
            {
                CardTransaction cardTransaction = CoreFacade.Instance.GetCardTransactionByVoucherId(expenseRecord.ReceiptVerification.Id);
                if (cardTransaction != null)
                {
                    cardTransaction.VoucherId = null;
                    DataManager.SaveCardTransaction(cardTransaction);
                }
            }
            DataManager.SaveExpenseRecord(expenseRecord);
        }

        /// <summary>
        /// Pushes pending expense records first, then sets the new status on the report and sends
        /// it through ExpenseParser.UpdateExpenseReport. A TaskCompletionSource turns the parser's
        /// callback into an awaitable result. On success the parser's report is saved locally and
        /// returned in Report. On failure the caller's report gets its old Status back.
        /// </summary>
        public static async Task<IExpenseResponse> ChangeExpenseReportStatus(ExpenseReport report, StatusType status)
        {
            await UploadManager.UploadExpenseRecords();

            // Kept so both failure branches can undo the status change on the caller's object.
            StatusType oldStatus = report.Status;
            report.Status = status;

            TaskCompletionSource<IExpenseResponse> tcs = new TaskCompletionSource<IExpenseResponse>();
            ExpenseParser parser = new ExpenseParser();
            parser.UpdateExpenseReport(report, () =>
            {
                if (parser.Exception == null)
                {
                    // The parser's copy, not the caller's report object, is what gets stored; the
                    // caller sees it through Report.
                    DataManager.SaveExpenseReport(parser.ExpenseReport);
                    tcs.SetResult(new ExpenseResponse()
                    {
                        Success = true,
                        Message = "",
                        Description = "",
                        Report = parser.ExpenseReport
                    });
                }
                else if (parser.ErrorResponse != null && !parser.ErrorResponse.IsException)
                {
                    report.Status = oldStatus;
                    tcs.SetResult(new ExpenseResponse()
                    {
                        Success = false,
                        Message = parser.ErrorResponse.Message,
                        Description = parser.ErrorResponse.Description
                    });
                }
                else
                {
                    // Reached when Exception is set and ErrorResponse is null or flagged
                    // IsException, so the exception's Message and Source are reported instead.
                    report.Status = oldStatus;
                    tcs.SetResult(new ExpenseResponse()
                    {
                        Success = false,
                        Message = parser.Exception.Message,
                        Description = parser.Exception.Source
                    });
                }
            });

            return await tcs.Task;
        }

        /// <summary>
        /// Pending expense records are uploaded before the report is sent; the parser's bool result
        /// is returned unchanged.
        /// </summary>
        public static async Task<bool> SendExpenseReport(ExpenseReport report, IList<ExpenseRecord> expenseRecords)
        {
            await UploadManager.UploadExpenseRecords();

            ExpenseParser parser = new ExpenseParser();
            return await parser.SendExpenseReport(report, expenseRecords);
        }

        /// <summary>
        /// Same upload-then-send order, addressed by report Id only; the result is the parser's
        /// list of ValidateResponse items.
        /// </summary>
        public static async Task<List<ValidateResponse>> SendExpenseReport(string id)
        {
            await UploadManager.UploadExpenseRecords();

            ExpenseParser parser = new ExpenseParser();
            return await parser.SendExpenseReport(id);
        }

        /// <summary>
        /// Uploads pending reports, then pending records, waits 1.5 seconds, then fetches each
        /// uploaded report from the server and saves the returned copy locally, skipping any that
        /// come back null. Any exception in these steps ends the run and yields false; uploads
        /// already done and reports already saved stay as they are.
        /// </summary>
        public static async Task<bool> UploadReportsAndDependencies()
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            try
            {
                // UploadExpenseReports returns the ids of the reports it uploaded; only those are
                // refreshed below.
                IList<string> reports = await UploadManager.UploadExpenseReports();
                await UploadManager.UploadExpenseRecords();
                System.Threading.Thread.Sleep(1500);        // Let's wait a little bit and give Manager.Gold a chance to handle dependencies.

                foreach (string uploadedReportId in reports)
                {
                    ExpenseReport remoteExpenseReport = await CoreFacade.Instance.GetRemoteExpenseReport(uploadedReportId);
                    if (remoteExpenseReport != null)
                    {
                        DataManager.SaveExpenseReport(remoteExpenseReport);
                    }
                }
                tcs.SetResult(true);
            }
            catch
            {
                tcs.SetResult(false);
            }

            return await tcs.Task;
        }

        /// <summary>
        /// Both report and record uploads run first. The preview is then built from the passed
        /// report's fields and the given records, without reading anything back from the server or
        /// the local store, and it is not saved.
        /// </summary>
        public static async Task<PreviewExpenseReport> CreateExpenseReportPreview(ExpenseReport report, List<ExpenseRecord> expenseRecords)
        {
            await UploadManager.UploadExpenseReports();
            await UploadManager.UploadExpenseRecords();

            return new PreviewExpenseReport()
            {
                ExpenseRecords = expenseRecords,

                Comment = report.Comment,
                DateCreated = report.DateCreated,
                Id = report.Id,
                LastUpdated = report.LastUpdated,
                Name = report.Name,
                OrganizationId = report.OrganizationId,
                Owner = report.Owner,
                Recipients = report.Recipients,
                Status = report.Status
            };
        }

        /// <summary>
        /// These last calls each create a new ExpenseParser and return its result unchanged, with
        /// no upload step first.
        /// </summary>
        public static async Task<FleetManagementTripList> GetFleetManagementTrips(string expenseCategoryId)
        {
            ExpenseParser parser = new ExpenseParser();
            return await parser.GetFleetManagementTrips(expenseCategoryId);
        }

        public static async Task<string> GetFleetManagementTripOverviewURL(string expenseCategoryId, string tripId)
        {
            ExpenseParser parser = new ExpenseParser();
            return await parser.GetFleetManagementTripOverviewURL(expenseCategoryId, tripId);
        }

        public static async Task<List<SearchRepresentationGuestsResult>> SearchRepresentationGuest(string query, string organizationId)
        {
            ExpenseParser parser = new ExpenseParser();
            return await parser.SearchRepresentationGuest(query, organizationId);
        }
    }
}
