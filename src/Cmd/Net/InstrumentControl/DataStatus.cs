using System;
using Brimerel.Prometheus.Cmd.Net;



namespace Brimerel.Prometheus.Cmd.Net.InstrumentControl
{
    /// <summary>
    /// Status of an item according to its background color in the shell program, used in Notify() commands from the Ici.
    /// </summary>
    [Flags]
    [Serializable]
    public enum DataStatus
    {
        /// <summary>
        /// Levels are plain numbers, not bits. StatusError | ShowMessageBox is 0x80000003, and Mask
        /// brings it back to 3.
        /// </summary>
        StatusUnknown = -1,
        StatusOk = 0,
        StatusInfo = 1,
        StatusWarning = 2,
        StatusError = 3,
        StatusFatal = 4,

        Mask = 0x7fffffff,
        ShowMessageBox = unchecked((int)0x80000000)
    }
}
