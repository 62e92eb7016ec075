namespace Brimerel.Prometheus.Cmd.Net
{
    /// <summary>
    /// Status of a reply command.
    /// </summary>
    public enum ReplyStatus
    {
        /// <summary>
        /// No member is zero, so default(ReplyStatus) matches none of them.
        /// </summary>
        ReplyOk = 1800366927,			// "OkOk"
        ReplyFail = 1818845510,		// "Fail"
        ReplyUnknown = 1936943437,       // "Miss"
        ReplyTimeout = 1701669204,       // "Time"
        ReplyOutOfMemory = 5066575     // "OOM\0"
    }
}
