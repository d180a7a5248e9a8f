/*
 * Pairs an expense report with its sync status and maps UPDATED and LOCKED to localized messages;
 * any other status gives the UNKNOWN string.
 */
using com.torrolix.mobile.core.BL;
using com.torrolix.mobile.resources;


namespace com.torrolix.mobile.core
{
    public class ReportAndSyncStatus
    {
        public ExpenseReport Report { get; set; }

        public ReportSyncStatus SyncStatus { get; set; }

        public string GetSyncStatusMessage()
        {
            if (SyncStatus == ReportSyncStatus.UPDATED)
            {
                return StringResourceAccessor.GetString("SYNC_ERROR_MESSAGE_REPORT_UPDATED_REMOTE");
            }

            if (SyncStatus == ReportSyncStatus.LOCKED)
            {
                return StringResourceAccessor.GetString("SYNC_ERROR_MESSAGE_REPORT_LOCKED");
            }

            return StringResourceAccessor.GetString("UNKNOWN");
        }
    }
}
