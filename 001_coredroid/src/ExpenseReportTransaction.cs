/*
 * Keeps an editing session over one expense report: the report plus three in-memory lists of
 * expense containers. The lists hold expenses attached to the report, unused expenses of the same
 * organization that could be attached, and expenses that now belong to another report. An Init
 * overload loads or creates the report, fills the lists and marks the session active.
 * IncludeExpenseInReport, IncludeExpenses, ExcludeExpenses and AddOrUpdateExpense then move
 * containers between the lists and flag them dirty. Commit passes the whole object to CoreFacade
 * for saving, while RollBack (or CloseTransaction) throws it away and deletes a report that was
 * created new. OnSaveInstanceState and OnRestoreInstanceState carry the report and its changed or
 * unsaved containers through an Android Bundle.
 */
using Android.Content;
using System.Collections.Generic;
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.core.DAL;
using System.Linq;
using System;
using System.Threading.Tasks;
using com.torrolix.mobile.resources;
using System.Threading;

namespace com.torrolix.mobile.core
{
    public class ExpenseReportTransaction
    {
        /// <summary>
        /// Expenses attached to Report; entries moved in by include or update calls are put at the
        /// front.
        /// </summary>
        private ExpenseContainerList _includedExpenses = new ExpenseContainerList();
        /// <summary>
        /// Unused expenses of the report's organization that can be included; also receives
        /// containers taken out of IncludedExpenses.
        /// </summary>
        private ExpenseContainerList _excludedExpenses = new ExpenseContainerList();
        /// <summary>
        /// Containers taken out of the other two lists because their record now points at another
        /// report, or because AddOrUpdateExpense was given only an identifier; GetExpenseRecord and
        /// GetReceipt still search here last.
        /// </summary>
        private ExpenseContainerList _movedExpenses = new ExpenseContainerList();

        /// <summary>
        /// Deep copy made by StartExpenseRecordTransaction; AddOrUpdateExpense uses it in place of
        /// an incoming record with the same Id unless ignoreClonedObject is set, and clears it
        /// afterwards.
        /// </summary>
        private ExpenseRecord _clonedRecord;

        private ExpenseReport _report;
        /// <summary>
        /// Set true at the end of every Init and false by Commit, RollBack and a successful
        /// DeleteExpenseReport; each Init throws while it is true.
        /// </summary>
        private bool _inTransaction;
        /// <summary>
        /// True only after the Init overload that builds a new report; RollBack then deletes the
        /// report and CommitAsync skips the remote status check.
        /// </summary>
        private bool _newReport;
        private bool _keepNewInMemory;
        /// <summary>
        /// When AddOrUpdateExpense is called with setDirtyFlag, this value becomes the Dirty flag
        /// of a container it updates; RollBack resets it, Commit does not.
        /// </summary>
        private bool _keepUpdatesInMemory;

        public bool KeepUpdatesInMemory => _keepUpdatesInMemory;
        public bool KeepNewInMemory => _keepNewInMemory;
        public bool NewReport => _newReport;

        public ExpenseReport Report
        {
            get => _report; 
            // Internal setter lets OnRestoreInstanceState replace the report without going through
            // Init.
            internal set => _report = value;
        }
        public ExpenseContainerList ExcludedExpenses => _excludedExpenses;
        public ExpenseContainerList IncludedExpenses => _includedExpenses;
        public ExpenseContainerList MovedExpenses => _movedExpenses;
        public bool InTransaction => _inTransaction;

        /// <summary>
        /// Bundle keys shared by OnSaveInstanceState and OnRestoreInstanceState; both must use the
        /// same names for a restore to find the data.
        /// </summary>
        private const string SaveParamReport = "Report";
        private const string SaveParamIncluded = "IncludedExpensesList";
        private const string SaveParamExcluded = "ExcludedExpensesList";
        private const string SaveParamMoved = "MovedExpensesList";


        /// <summary>
        /// The report is written every time; each list is written only if it is non-empty, and then
        /// only its Dirty or InMemory containers, so a list whose containers are all unchanged and
        /// stored produces an empty array while an empty list writes no key at all.
        /// </summary>
        public void OnSaveInstanceState(Android.OS.Bundle outState)
        {
            outState.PutString(SaveParamReport, com.torrolix.mobile.core.SAL.Helpers.SerializeAll(Report));

            string serializedObj = "";
            if (IncludedExpenses.Size() > 0)
            {
                var expenseContainerList = new List<string>();
                for (int i = 0; i < IncludedExpenses.Size(); ++i)
                {
                    // The container is looked up by the Id of the i-th record rather than taken by
                    // position.
                    ExpenseContainer container = IncludedExpenses.GetContainer(IncludedExpenses.Get(i).Id);
                    if (container.Dirty || container.InMemory)
                    {
                        serializedObj = com.torrolix.mobile.core.SAL.Helpers.SerializeAll(container);
                        expenseContainerList.Add(serializedObj);
                    }
                }
                outState.PutStringArrayList(SaveParamIncluded, expenseContainerList);
            }

            if (ExcludedExpenses.Size() > 0)
            {
                var expenseContainerList = new List<string>();
                for (int i = 0; i < ExcludedExpenses.Size(); ++i)
                {
                    ExpenseContainer container= ExcludedExpenses.GetContainer(ExcludedExpenses.Get(i).Id);
                    if (container.Dirty || container.InMemory)
                    {
                        serializedObj = com.torrolix.mobile.core.SAL.Helpers.SerializeAll(container);
                        expenseContainerList.Add(serializedObj);
                    }
                }
                outState.PutStringArrayList(SaveParamExcluded, expenseContainerList);
            }

            if (MovedExpenses.Size() > 0)
            {
                var expenseContainerList = new List<string>();
                for (int i = 0; i < MovedExpenses.Size(); ++i)
                {
                    ExpenseContainer container = MovedExpenses.GetContainer(MovedExpenses.Get(i).Id);
                    if (container.Dirty || container.InMemory)
                    {
                        serializedObj = com.torrolix.mobile.core.SAL.Helpers.SerializeAll(container);
                        expenseContainerList.Add(serializedObj);
                    }
                }
                outState.PutStringArrayList(SaveParamMoved, expenseContainerList);
            }
        }

        /// <summary>
        /// Nothing is restored unless a report string was saved; containers are merged into the
        /// current lists with AddOrUpdate rather than into cleared lists, and a list key that was
        /// never written returns null and is skipped.
        /// </summary>
        public void OnRestoreInstanceState(Android.OS.Bundle inState)
        {
            string val = inState.GetString(SaveParamReport, "");
            if (!string.IsNullOrEmpty(val))
            {
                Report = com.torrolix.mobile.core.SAL.Helpers.deserializeAll<ExpenseReport>(val);

                var expenseContainerList = inState.GetStringArrayList(SaveParamIncluded);
                if (expenseContainerList != null)
                {
                    foreach (string s in expenseContainerList)
                    {
                        var expense = com.torrolix.mobile.core.SAL.Helpers.deserializeAll<ExpenseContainer>(s);
                        IncludedExpenses.AddOrUpdate(expense);
                    }
                }
                expenseContainerList = inState.GetStringArrayList(SaveParamExcluded);
                if (expenseContainerList != null)
                {
                    foreach (string s in expenseContainerList)
                    {
                        var expense = com.torrolix.mobile.core.SAL.Helpers.deserializeAll<ExpenseContainer>(s);
                        ExcludedExpenses.AddOrUpdate(expense);
                    }
                }
                expenseContainerList = inState.GetStringArrayList(SaveParamMoved);
                if (expenseContainerList != null)
                {
                    foreach (string s in expenseContainerList)
                    {
                        var expense = com.torrolix.mobile.core.SAL.Helpers.deserializeAll<ExpenseContainer>(s);
                        MovedExpenses.AddOrUpdate(expense);
                    }
                }
            }
        }
        /// <summary>
        /// The keep flags are stored before the null check, so a null report leaves them changed
        /// while InTransaction stays false.
        /// </summary>
        internal void Init(ExpenseReport report, bool keepNewInMemory, bool keepUpdatesInMemory = false)
        {
            if (InTransaction)
                throw new InvalidOperationException("ExpenseReportTransaction is already in transaction state. Call Commit or RollBack before calling this method again.");

            _keepNewInMemory = keepNewInMemory;
            _keepUpdatesInMemory = keepUpdatesInMemory;
            _report = report;

            if (_report == null)
                throw new ArgumentException("Argument report is null");

            // Lists are filled before the session is marked active, so an exception while loading
            // leaves InTransaction false; custom fields are loaded only after the report and lists
            // are in place.
            InitExpenseReportTransactionExpenses();
            _inTransaction = true;
            InitializeCustomFields();
        }

        /// <summary>
        /// Loads the report by its string Id through CoreFacade and throws KeyNotFoundException
        /// when none is found.
        /// </summary>
        internal void Init(string id, bool keepNewInMemory, bool keepUpdatesInMemory = false)
        {
            if (InTransaction)
                throw new InvalidOperationException("ExpenseReportTransaction is already in transaction state. Call Commit or RollBack before calling this method again.");

            _keepNewInMemory = keepNewInMemory;
            _keepUpdatesInMemory = keepUpdatesInMemory;
            _report = CoreFacade.Instance.GetExpenseReport(id);

            if (_report == null)
                throw new KeyNotFoundException("ExpenseReport doesn't exist");

            InitExpenseReportTransactionExpenses();
            _inTransaction = true;
            InitializeCustomFields();
        }

        /// <summary>
        /// Same as the string overload but looks the report up by its integer identifier.
        /// </summary>
        internal void Init(int id, bool keepNewInMemory, bool keepUpdatesInMemory = false)
        {
            if (InTransaction)
                throw new InvalidOperationException("ExpenseReportTransaction is already in transaction state. Call Commit or RollBack before calling this method again.");

            _keepNewInMemory = keepNewInMemory;
            _keepUpdatesInMemory = keepUpdatesInMemory;
            _report = CoreFacade.Instance.GetExpenseReport(id);

            if (_report == null)
                throw new KeyNotFoundException("ExpenseReport doesn't exist");

            InitExpenseReportTransactionExpenses();
            _inTransaction = true;
            InitializeCustomFields();
        }

        /// <summary>
        /// Builds an unsaved report with a 32-hex-digit GUID Id (the "N" format has no hyphens),
        /// the facade's temporary identifier and a UTC creation time, and returns that Id;
        /// _newReport makes a later RollBack delete it.
        /// </summary>
        internal string Init(string organizationId, string reportName, bool keepNewInMemory, bool keepUpdatesInMemory = false)
        {
            if (InTransaction)
                throw new InvalidOperationException("ExpenseReportTransaction is already in transaction state. Call Commit or RollBack before calling this again.");

            _keepNewInMemory = keepNewInMemory;
            _keepUpdatesInMemory = keepUpdatesInMemory;
            _newReport = true;
            _report = new ExpenseReport();
            _report.Id = Guid.NewGuid().ToString("N");
            _report.Name = reportName;
            _report.Identifier = CoreFacade.Instance.UniqueTempIdentifier;
            _report.OrganizationId = organizationId;
            _report.DateCreated = Utilities.ToUTC(DateTime.Now);

            InitExpenseReportTransactionExpenses();
            _inTransaction = true;
            InitializeCustomFields();

            return _report.Id;
        }
        /// <summary>
        /// Fresh lists are created instead of clearing the old ones, so a list reference taken
        /// earlier through a property keeps its old contents.
        /// </summary>
        internal void ClearExpenseLists()
        {
           _includedExpenses = new ExpenseContainerList();
           _excludedExpenses = new ExpenseContainerList();
           _movedExpenses = new ExpenseContainerList();
        }

        /// <summary>
        /// Selects the expense-report custom-field container for the report's organization and
        /// loads the report's values into it; Commit copies them back with PopulateContainer before
        /// saving.
        /// </summary>
        private void InitializeCustomFields()
        {
            CoreFacade.Instance.SetContainer(CustomFieldContainerType.EXPENSE_REPORT);
            CoreFacade.Instance.SetOrginsationAndCategoryName(_report.OrganizationId, null, null);
            CoreFacade.Instance.LoadFromContainer(_report);
        }

        /// <summary>
        /// Fills ExcludedExpenses from the organization's unused records and IncludedExpenses from
        /// records linked to this report, each ordered newest first by verification date.
        /// </summary>
        private void InitExpenseReportTransactionExpenses()
        {
            Receipt receipt = null;

            var records = CoreFacade.Instance.GetUnusedExpenseRecordsByOrganization(_report.OrganizationId).OrderByDescending(e => e.Verification?.Date).ToList();
            foreach (var record in records)
            {
                // In an APPROVAL report only rejected unused records are offered; in any other
                // status every unused record is. Example: status APPROVAL with a record that is
                // not rejected means the record is skipped.
                if (_report.Status == StatusType.APPROVAL && record.IsRejected ||
                    _report.Status != StatusType.APPROVAL)
                {
                    receipt = null;
                    var recordTmp = record;
                    bool fromCardFtg = false;

                    // For a receipt verification the container holds the receipt's own
                    // ExpenseRecord together with the receipt; if the receipt is not found, the
                    // original record is used with a null receipt.
                    if (record.Verification != null && record.VerificationType == VerificationType.RECEIPT && record.Verification.Id != null)
                    {
                        receipt = CoreFacade.Instance.GetReceipt(record.Verification.Id);
                        if (receipt != null)
                        {
                            recordTmp = receipt.ExpenseRecord;
                        }
                    }

                    if (recordTmp != null && recordTmp.ReceiptVerification != null && recordTmp.ReceiptVerification.CardTransaction != null)
                    {
                        // Records whose card transaction is IsFtg and not IsFtgDebet are kept out
                        // of ExcludedExpenses.
                        fromCardFtg = recordTmp.ReceiptVerification.CardTransaction.IsFtg && !recordTmp.ReceiptVerification.CardTransaction.IsFtgDebet;
                    }

                    if (!fromCardFtg)
                    {
                        try
                        {
                            // An ArgumentException from Add is taken as a duplicate entry and the
                            // record is then skipped.
                            ExcludedExpenses.Add(recordTmp, receipt, false);
                        }
                        catch (ArgumentException) // make sure that we are not adding the same object twice and item is not in db
                        {
                            // Only a duplicate with Identifier 0 is deleted from storage, and it
                            // is the loaded record that is deleted, not the receipt's record that
                            // was added.
                            if (record.Identifier == 0)
                            {
                                DataManager.DeleteItem<ExpenseRecord>(record); // this is the case when expense was created noot saved, app closed without saving then and than again creating a new expense.
                            }
                        }
                    }
                }
            }

            // Included records get no status or card filter, unlike the unused ones above.
            var includedRecords = CoreFacade.Instance.GetExpenseRecordsByExpenseReport(_report.Id).OrderByDescending(e => e.Verification?.Date).ToList();
            foreach (var record in includedRecords)
            {
                receipt = null;
                var recordTmp = record;
                if (record.Verification != null && record.VerificationType == VerificationType.RECEIPT && record.Verification.Id != null)
                {
                    receipt = CoreFacade.Instance.GetReceipt(record.Verification.Id);
                    if (receipt != null)
                    {
                        recordTmp = receipt.ExpenseRecord;
                    }
                }
                try
                {
                    IncludedExpenses.Add(recordTmp, receipt, false);
                }
                catch (ArgumentException) // make sure that we are not adding the same object twice and item is not in db
                {
                    if (record.Identifier == 0)
                    {
                        DataManager.DeleteItem<ExpenseRecord>(record); // this is the case when expense was created noot saved, app closed without saving then and than again creating a new expense.
                    }
                }
            }
        }

        /// <summary>
        /// MovedExpenses is not consulted here.
        /// </summary>
        internal bool ExpenseInMemory(string id)
        {
            var result = IncludedExpenses.ExpenseExistInMemory(id);
            return result || ExcludedExpenses.ExpenseExistInMemory(id);
        }

        /// <summary>
        /// Searches included, then excluded, then moved, and the first match wins; inMemory is
        /// reset first because FindRecord takes it by ref and sets it for the list that matched.
        /// </summary>
        internal ExpenseRecord GetExpenseRecord(string id, out bool inMemory)
        {
            inMemory = false;
            ExpenseRecord record = IncludedExpenses.FindRecord(id, ref inMemory);
            if (record != null)
            {
                return record;
            }
            record = ExcludedExpenses.FindRecord(id, ref inMemory);
            if (record != null)
            {
                return record;
            }
            return MovedExpenses.FindRecord(id, ref inMemory);
        }

        internal ExpenseRecord GetExpenseRecord(int identifier, out bool inMemory)
        {
            inMemory = false;
            ExpenseRecord record = IncludedExpenses.FindRecord(identifier, ref inMemory);
            if (record != null)
            {
                return record;
            }
            record = ExcludedExpenses.FindRecord(identifier, ref inMemory);
            if (record != null)
            {
                return record;
            }
            return MovedExpenses.FindRecord(identifier, ref inMemory);
        }

        /// <summary>
        /// Same search order as GetExpenseRecord; when no list has the receipt, inMemory is false
        /// and null is returned.
        /// </summary>
        internal Receipt GetReceipt(string receiptId, out bool inMemory)
        {
            ExpenseContainer container = IncludedExpenses.GetReceiptContainer(receiptId);
            if (container != null)
            {
                inMemory = container.InMemory;
                return container.Receipt;
            }
            container = ExcludedExpenses.GetReceiptContainer(receiptId);
            if (container != null)
            {
                inMemory = container.InMemory;
                return container.Receipt;
            }
            container = MovedExpenses.GetReceiptContainer(receiptId);
            if (container != null)
            {
                inMemory = container.InMemory;
            }
            else
            {
                inMemory = false;
            }
            return container?.Receipt;
        }

        /// <summary>
        /// Integer-identifier version of the lookup above with the same order and result rules.
        /// </summary>
        internal Receipt GetReceipt(int receiptIdentifier, out bool inMemory)
        {
            ExpenseContainer container = IncludedExpenses.GetReceiptContainer(receiptIdentifier);
            if (container != null)
            {
                inMemory = container.InMemory;
                return container.Receipt;
            }
            container = ExcludedExpenses.GetReceiptContainer(receiptIdentifier);
            if (container != null)
            {
                inMemory = container.InMemory;
                return container.Receipt;
            }
            container = MovedExpenses.GetReceiptContainer(receiptIdentifier);
            if (container != null)
            {
                inMemory = container.InMemory;
            }
            else
            {
                inMemory = false;
            }
            return container?.Receipt;
        }


        /// <summary>
        /// The work runs on a new thread and reports back through a TaskCompletionSource. An
        /// unknown id faults the awaited task with KeyNotFoundException. Success returns an empty
        /// list, and a validation failure returns the error responses with nothing moved.
        /// </summary>
        public async Task<IList<ValidateResponse>> IncludeExpenseInReport(string id, bool include)
        {
            var validateResponses = new TaskCompletionSource<IList<ValidateResponse>>();
            var thread = new System.Threading.Thread(delegate ()
            {
                IList<ValidateResponse> results = new List<ValidateResponse>();
                ExpenseContainer container;
                if (include)
                {
                    container = ExcludedExpenses.GetContainer(id);
                    if (container != null)
                    {
                        // An expense whose fuel-benefit period is not completed produces an error
                        // response, and the expense stays in the excluded list.
                        if (container.Record.FuelBenefitsSpecificationVerification != null &&
                            container.Record.FuelBenefitsSpecificationVerification.IsNotCompletedPeriod)
                        {
                            ValidateResponse response = new ValidateResponse();
                            response.Error = ValidateResponse.ErrorCode.UNKNOWN;
                            response.ErrorText = StringResourceAccessor.GetString("CANNOT_ADD_NOT_COMPLETED_FUEL_BENEFIT_PERIOD_TO_REPORT");
                            results.Add(response);
                        }

                        if (results.Count == 0)
                        {
                            // The container was fetched with GetContainer first so validation
                            // could run before it is removed from the list.
                            ExcludedExpenses.GetAndRemove(id);
                            container.Dirty = true;
                            // Linking the record to this report and marking it dirty and changed
                            // is what lets the save write the new attachment.
                            container.Record.ExpenseReportId = Report.Id;
                            container.Record.IsChanged = true;
                            IncludedExpenses.AddOrUpdateFirst(container);
                        }

                        validateResponses.SetResult(results);
                    }
                    else
                    {
                        validateResponses.SetException(new KeyNotFoundException("Expense was not in excluded expense list."));
                    }
                }
                else
                {
                    // Exclusion has no validation; the record is detached from the report and
                    // moved to the front of the excluded list.
                    container = IncludedExpenses.GetAndRemove(id);
                    if (container != null)
                    {
                        container.Dirty = true;
                        container.Record.ExpenseReportId = null;
                        container.Record.IsChanged = true;
                        ExcludedExpenses.AddOrUpdateFirst(container);

                        validateResponses.SetResult(results);
                    }
                    else
                    {
                        validateResponses.SetException(new KeyNotFoundException("Expense was not in excluded expense list."));
                    }
                }
            });
            thread.Start();
            return await validateResponses.Task;
        }

        /// <summary>
        /// Synchronous exclude; throws KeyNotFoundException when the id is not in IncludedExpenses.
        /// </summary>
        public void ExcludeExpenses(string id)
        {
            ExpenseContainer container = IncludedExpenses.GetAndRemove(id);
            if (container != null)
            {
                container.Dirty = true;
                container.Record.ExpenseReportId = null;
                container.Record.IsChanged = true;
                ExcludedExpenses.AddOrUpdateFirst(container);
            }
            else
            {
                throw new KeyNotFoundException("Expense was not in excluded expense list.");
            }
        }

        /// <summary>
        /// Synchronous include without the fuel-benefit check that IncludeExpenseInReport performs.
        /// </summary>
        public void IncludeExpenses(string id)
        {
            ExpenseContainer container = ExcludedExpenses.GetContainer(id);
            if (container != null)
            {
                ExcludedExpenses.GetAndRemove(id);
                container.Dirty = true;
                container.Record.ExpenseReportId = Report.Id;
                container.Record.IsChanged = true;
                IncludedExpenses.AddOrUpdateFirst(container);
            }
            else
            {
                throw new KeyNotFoundException("Expense was not in excluded expense list.");
            }
        }

        /// <summary>
        /// Places a record in the list that matches its report link: this report goes to included,
        /// another report to moved, and none to excluded (subject to the approval rule). A null
        /// record with a non-zero identifier only moves that container to MovedExpenses, and a null
        /// record with identifier 0 does nothing. Records of another organization change nothing
        /// except clearing _clonedRecord.
        /// </summary>
        internal void AddOrUpdateExpense(ExpenseRecord record, Receipt receipt, bool setDirtyFlag = true, bool ignoreClonedObject = false, int identifier = 0)
        {
            ExpenseContainer container = null;
            if (record == null && identifier != 0)
            {
                container = IncludedExpenses.GetAndRemove(identifier);
                if (container == null)
                {
                    container = ExcludedExpenses.GetAndRemove(identifier);
                }
                if (container != null)
                {
                    MovedExpenses.AddOrUpdate(container);
                }
                return;
            }
            else if (record == null && identifier == 0)
            {
                return;
            }
            // Example: after StartExpenseRecordTransaction("x") an update for a record with Id "x"
            // stores the clone, unless ignoreClonedObject is true.
            ExpenseRecord expenseRecord = ignoreClonedObject ? record : ((_clonedRecord != null && _clonedRecord.Id == record.Id) ? _clonedRecord : record);

            if (expenseRecord.OrganizationId == this.Report.OrganizationId)
            {
                if (expenseRecord.ExpenseReportId == this.Report.Id)
                {
                    // If the record is already included, the container stays set and the final
                    // block updates it in place.
                    container = IncludedExpenses.GetContainer(expenseRecord.Id);
                    if (container == null)
                    {
                        container = ExcludedExpenses.GetAndRemove(expenseRecord.Id);
                        if (container == null)
                        {
                            IncludedExpenses.AddFirst(expenseRecord, receipt, false);
                        }
                        else
                        {
                            // Dirty becomes KeepUpdatesInMemory when setDirtyFlag is true and
                            // false otherwise. Example: setDirtyFlag true with KeepUpdatesInMemory
                            // false gives Dirty false.
                            container.Dirty = setDirtyFlag ? this.KeepUpdatesInMemory : false;
                            container.Record = expenseRecord;
                            container.Receipt = receipt;
                            IncludedExpenses.AddOrUpdateFirst(container);
                        }
                        // Cleared so the final update block does not touch the container again.
                        container = null;
                    }
                }
                else if (!string.IsNullOrEmpty(expenseRecord.ExpenseReportId))
                {
                    // The record now belongs to another report; the container stays non-null, so
                    // after the move the final block refreshes its record and receipt.
                    container = IncludedExpenses.GetAndRemove(expenseRecord.Id);
                    if (container == null)
                    {
                        container = ExcludedExpenses.GetAndRemove(expenseRecord.Id);
                    }
                    if (container != null)
                    {
                        MovedExpenses.AddOrUpdate(container);
                    }
                }
                else
                {
                    // Mirrors the initial load: in an APPROVAL report a record that is not
                    // rejected is left wherever it already is.
                    if (this.Report.Status != StatusType.APPROVAL || expenseRecord.IsRejected)
                    {
                        // Already excluded means the container falls through to the final block
                        // for an in-place update.
                        container = ExcludedExpenses.GetContainer(expenseRecord.Id);
                        if (container == null)
                        {
                            container = IncludedExpenses.GetAndRemove(expenseRecord.Id);
                            if (container == null)
                            {
                                ExcludedExpenses.AddFirst(expenseRecord, receipt, false);
                            }
                            else
                            {
                                container.Dirty = setDirtyFlag ? this.KeepUpdatesInMemory : false;
                                container.Record = expenseRecord;
                                container.Receipt = receipt;
                                ExcludedExpenses.AddOrUpdateFirst(container);
                            }
                            container = null;
                        }
                    }
                }
            }
            // In-place update for containers found in their correct list or just moved to
            // MovedExpenses.
            if (container != null)
            {
                container.Dirty = setDirtyFlag ? this.KeepUpdatesInMemory : false;
                container.Record = expenseRecord;
                container.Receipt = receipt;
            }
            // The clone is dropped on every path that reaches here; the early returns for a null
            // record leave it set.
            _clonedRecord = null;
        }

        /// <summary>
        /// Tries included first, then excluded; MovedExpenses is untouched and an unknown id does
        /// nothing.
        /// </summary>
        internal void RemoveExpense(string id)
        {
            if (IncludedExpenses.GetAndRemove(id) == null)
            {
                ExcludedExpenses.GetAndRemove(id);
            }
        }

        /// <summary>
        /// The report is deleted only when the remote copy's sync status is NORMAL; otherwise false
        /// is returned and nothing changes.
        /// </summary>
        public async Task<bool> DeleteExpenseReportAsync()
        {
            var remoteReport = await CoreFacade.Instance.GetExpenseReportAsync(_report.Id);
            if (remoteReport.SyncStatus == ReportSyncStatus.NORMAL)
            {
                return DeleteExpenseReport();
            }
            return false;
        }

        /// <summary>
        /// Returns false without changing anything while an upload or delete sync is running.
        /// Otherwise it detaches the stored included records and the dirty stored excluded records
        /// from the report and saves each one. It then deletes the report, starts the delete
        /// synchronization and empties the lists. Containers that exist only in memory are not
        /// written.
        /// </summary>
        public bool DeleteExpenseReport()
        {
            if (CoreFacade.Instance.IsSynchronizing(SyncOption.UploadExpenseReport, SyncOption.DeleteExpenseReport))
            {
                return false;
            }
            _inTransaction = false;
            for (int i = 0; i < IncludedExpenses.Size(); ++i)
            {
                ExpenseContainer container = IncludedExpenses.GetContainer(i);
                if (!container.InMemory)
                {
                    container.Record.ExpenseReportId = null;
                    CoreFacade.Instance.UpdateExpenseRecord(container.Record, false, false);
                }
            }

            for (int i = 0; i < ExcludedExpenses.Size(); ++i)
            {
                ExpenseContainer container = ExcludedExpenses.GetContainer(i);
                // Only excluded containers that are stored and dirty are written back.
                if (!container.InMemory && container.Dirty)
                {
                    container.Record.ExpenseReportId = null;
                    CoreFacade.Instance.UpdateExpenseRecord(container.Record, false, false);
                }
            }

            CoreFacade.Instance.DeleteExpenseReport(_report, false);
            CoreFacade.Instance.DeleteExpenseReportSynchronize();
            ClearExpenseLists();
            return true;
        }

        /// <summary>
        /// Order matters: custom fields go into the report first, then the session is marked
        /// inactive. The whole object, lists included, is passed to SaveExpenseReportTransaction,
        /// and state is reset only after that call returns, because an earlier reset would hand it
        /// an empty transaction.
        /// </summary>
        public void Commit(bool doUpload, Action<Content> prepareContentBeforeSaving = null, Action<int, int> saveProcessCallback = null)
        {
            CoreFacade.Instance.PopulateContainer(_report);
            _inTransaction = false;
            CoreFacade.Instance.SaveExpenseReportTransaction(this, doUpload, prepareContentBeforeSaving, saveProcessCallback);
            _report = new ExpenseReport();
            ClearExpenseLists();
            _newReport = false;
            _keepNewInMemory = false;
        }

        /// <summary>
        /// A new report skips the remote check. For an existing report a sync status other than
        /// NORMAL rolls the session back and returns false without saving.
        /// </summary>
        public async Task<bool> CommitAsync(bool doUpload, Action<Content> prepareContentBeforeSaving = null, Action<int, int> saveProcessCallback = null)
        {
            if (!_newReport)
            {
                var remoteReport = await CoreFacade.Instance.GetExpenseReportAsync(_report.Id);
                if (remoteReport.SyncStatus != ReportSyncStatus.NORMAL)
                {
                    CloseTransaction();
                    return false;
                }
            }
            Commit(doUpload, prepareContentBeforeSaving, saveProcessCallback);

            return true;
        }

        public bool CloseTransaction()
        {
            return RollBack();
        }

        /// <summary>
        /// For a new report the report must be deleted first; if deletion is refused because a sync
        /// is running, false is returned and the whole session stays as it was.
        /// </summary>
        public bool RollBack()
        {
            if (_newReport && !DeleteExpenseReport())
            {
                return false;
            }

            _inTransaction = false;
            _report = new ExpenseReport();
            _includedExpenses = new ExpenseContainerList();
            _excludedExpenses = new ExpenseContainerList();
            _movedExpenses = new ExpenseContainerList();
            _newReport = false;
            _keepNewInMemory = false;
            _keepUpdatesInMemory = false;

            return true;
        }


        /// <summary>
        /// The record is deep-copied only while the facade's current transaction is active, and the
        /// copy becomes _clonedRecord. Otherwise the stored record itself is returned, or null when
        /// the id is unknown.
        /// </summary>
        public ExpenseRecord StartExpenseRecordTransaction(string id)
        {
            ExpenseRecord record = CoreFacade.Instance.GetExpenseRecord(id);
            if (CoreFacade.Instance.ExpenseReportTransaction.InTransaction && record != null)
            {
                record = _clonedRecord = ExpenseRecordDeepCopy(record);
            }
            return record;
        }

        public ExpenseRecord StartExpenseRecordTransaction(int id)
        {
            ExpenseRecord record = CoreFacade.Instance.GetExpenseRecord(id);
            if (CoreFacade.Instance.ExpenseReportTransaction.InTransaction && record != null)
            {
                record = _clonedRecord = ExpenseRecordDeepCopy(record);
            }
            return record;
        }

        /// <summary>
        /// The copy is made by serializing and deserializing with
        /// ContractResolverAllExceptIVerification, so which members reach the copy depends on that
        /// resolver.
        /// </summary>
        internal ExpenseRecord ExpenseRecordDeepCopy(ExpenseRecord obj)
        {
            return com.torrolix.mobile.core.SAL.Helpers.deserializeAll<ExpenseRecord>(com.torrolix.mobile.core.SAL.Helpers.SerializeAll(obj,
                new SAL.Helpers.ContractResolverAllExceptIVerification(), null));
        }

        /// <summary>
        /// Drops the clone so the next AddOrUpdateExpense uses the record it is given.
        /// </summary>
        public void CancelExpenseRecordTransaction()
        {
            _clonedRecord = null;
        }

        /// <summary>
        /// MovedExpenses is not considered.
        /// </summary>
        public bool IsDirty()
        {
            return IncludedExpenses.IsDirty() || ExcludedExpenses.IsDirty();
        }

        /// <summary>
        /// True only for an included container that exists in memory; excluded, moved and unknown
        /// ids give false.
        /// </summary>
        public bool IsNew(string recordId)
        {
            var container = IncludedExpenses.GetContainer(recordId);
            if (container != null)
            {
                return container.InMemory ? true : false;
            }

            return false;
        }
    }
}
