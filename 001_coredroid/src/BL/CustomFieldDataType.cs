namespace com.torrolix.mobile.core.BL
{
    /// <summary>
    /// To what kind of DataType the value should be interpreted as.
    /// </summary>
    public enum CustomFieldDataType
    {
        /// <summary>
        /// Values come from position, so appending new kinds keeps earlier numbers.
        /// </summary>
        INTEGER,
        STRING,
        DATE,
        BOOLEAN,
        SYSTEM,
        LIST,
        DOUBLE
    }
}
