namespace com.torrolix.mobile.core.BL
{
    /// <summary>
    /// The different display styles for Dates and Times in the system.
    /// </summary>
    public enum DateDisplayType
    {
        /// <summary>
        /// TIMESTAMP is 0, so it is the value of any unset field.
        /// </summary>
        TIMESTAMP, //!< TimeStamp
        TIME_AGO //!< TimeAgo or How Long since something happend
    }
}
