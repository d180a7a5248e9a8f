/*
 * Pairs an expense record with its sync status and turns that status into a localized message for
 * the user. For a moved report, the record's current report is looked up through CoreFacade by its
 * id, while the previous report is held in ReportOld. Which of the two exist picks the message.
 * Statuses without a case fall back to the UNKNOWN string.
 */
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.resources;


namespace com.torrolix.mobile.core
{
    public class RecordAndSyncStatus
    {
        public ExpenseRecord Record { get; set; }

        public ExpenseReport ReportOld { get; set; }

        public RecordSyncStatus SyncStatus { get; set; }

        public string GetSyncStatusMessage()
        {
            switch (SyncStatus)
            {
                case RecordSyncStatus.REMOVED:
                    return StringResourceAccessor.GetString("SYNC_ERROR_MESSAGE_RECORD_REMOVED");

                case RecordSyncStatus.UPDATED:
                    return StringResourceAccessor.GetString("SYNC_ERROR_MESSAGE_RECORD_UPDATED_REMOTE");

                case RecordSyncStatus.REPORT_MOVED:
                    // Moved into a report: there is no old report, so only the new report's name
                    // fills the format, and a failed lookup leaves that name empty.
                    if ((ReportOld == null) && !string.IsNullOrEmpty(Record.ExpenseReportId))
                    {
                        var report = CoreFacade.Instance.GetExpenseReport(Record.ExpenseReportId);
                        return string.Format(StringResourceAccessor.GetString("SYNC_ERROR_MESSAGE_REPORT_MOVED_ON_RECORD_TO_EX"), report?.Name);
                    }
                    if ((ReportOld != null) && string.IsNullOrEmpty(Record.ExpenseReportId))
                    {                       
                        return string.Format(StringResourceAccessor.GetString("SYNC_ERROR_MESSAGE_REPORT_MOVED_ON_RECORD_FROM_EX"), ReportOld.Name);
                    }
                    if ((ReportOld != null) && !string.IsNullOrEmpty(Record.ExpenseReportId))
                    {
                        var report = CoreFacade.Instance.GetExpenseReport(Record.ExpenseReportId);
                        return string.Format(StringResourceAccessor.GetString("SYNC_ERROR_MESSAGE_REPORT_MOVED_ON_RECORD_FROM_TO_EX"), ReportOld.Name, report?.Name);
                    }

                    // Neither an old report nor a current report id: there is nothing to name.
                    return StringResourceAccessor.GetString("UNKNOWN");

                case RecordSyncStatus.REPORT_LOCKED:
                    return StringResourceAccessor.GetString("SYNC_ERROR_MESSAGE_REPORT_LOCKED");
            }

            return StringResourceAccessor.GetString("UNKNOWN");
        }
    }
}
