namespace FENSAREX.BAXI
{
    /// <summary>
    /// Trace level enumeration.
    /// </summary>
    public enum enTraceLevel : int
    {
        /// <summary>
        /// Ordered by detail; the default TraceLevel 3 is LOG_DEBUG.
        /// </summary>
        LOG_NEVER = 0,
        LOG_ERR,
        LOG_TRACE,
        LOG_DEBUG,
        LOG_ALWAYS
    }
}
