namespace com.torrolix.mobile.core
{
    /// <summary>
    /// Values follow position, so NORMAL is 0 and is the value of any unset field.
    /// </summary>
    public enum RecordSyncStatus
    {
        NORMAL, //!< Everything is okey
        UPDATED, //!< Local verification has been updated, but not sent
        REPORT_LOCKED, //!< Local verification has been updated, remote verification is locked due to report being submitted. Will warn when updating report
        REPORT_MOVED, //!< ExpenseRecord has been moved from an (ERS)Expense Report. Will prompt when moving verification back to new/open Expense Report
        REMOVED //!< ExpenseRecord has been Removed from an (ERS)Expense Report must move this verification back to new/open Expense Report
    }

    public enum ReportSyncStatus
    {
        NORMAL, //!< Everything is OK
        UPDATED, //!< Local ExpenseReport has been updated, but not sent
        LOCKED //!< Expense Report has been submitted. Will prompt when updating report
    }
    
    /// <summary>
    /// NOP is 0, so an unset direction means no transfer either way.
    /// </summary>
    public enum SyncQueueItemDirection
    {
        NOP, //!< Never mind, recived a record that seems to be new, old and unchanged
        UP, //!< Upload RecordLike
        DOWN //!< Download RecordLike
    }
}
