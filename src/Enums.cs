/*
 * Fixed numeric codes used across the BAXI code: administration function codes, log file suffixes,
 * trace levels, HTTP header fields and request types, plus an internal list of message queues.
 */
namespace FENSAREX.BAXI
{
    /// <summary>
    /// The values are explicit and not sequential, so keep each number unchanged when adding or
    /// reordering members.
    /// </summary>
    public enum AdministrationFunctions
    {
        AdminCancel = 12594,
        END_OF_DAY = 12592,
        LastFinancialReceipt = 12604,
        AdminReversal = 12596,
        DataSetDownload = 12607,
        SoftwareDownload = 12606,
    }

    public enum BaxiLogFileNameSuffix
    {
        Appl = 0,
        Bax = 1,
        Host = 2,
        HostMSTMS = 3,
        Link = 4,
    }

    public enum EnTraceLevel
    {
        LogNever = 0,
        LogError = 1,
        LogTrace = 2,
        LogDebug = 3,
        LogAlways = 4,
    }

    public enum HTTPHeaderField
    {
        Host = 1,
        Date = 2,
        Content_Type = 3,
        Content_Length = 4,
        Connection = 5,
    }

    public enum HTTPReqTypes
    {
        GET = 1,
        POST = 2,
    }

    internal enum QueueType
    {
        DFS13_CONTROLLER = 0,
        DFS13_LOW_LEVEL = 1,
        HOST = 2,
        HOSTMSTMS = 3,
        BAXI_CTRL_MSG_REC = 4,
        BAXI_CTRL = 5,
    }
}
