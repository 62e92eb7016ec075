using System;

using Brimerel.Prometheus.Cmd.Net.Urgent;

namespace Brimerel.Prometheus.Cmd.Net.Urgent
{
    /// <summary>
    /// Message types reported from Ici=>Ucp.
    /// </summary>
    [Flags]
    public enum InstrumentMessageClass //HACK: duplicate definition also in Urgent.MessageClass
    {
        /// <summary>
        /// Levels are plain numbers, so combine at most one with ShowMessageBox: Error |
        /// ShowMessageBox is 0x80000003, and Mask brings it back to 3. DebugOnly has every bit set,
        /// so a ShowMessageBox test on it reads true.
        /// </summary>
        DebugOnly = -1, // Only for debugging purposes, never shown to the customer! Overrides LogOnly!
        LogOnly = 0, // No error dialog, no list in the message window, but logged to file. 
        Info = 1, // Information  message but shown in the dialog, logged to file and shown in the message window.
        Warning = 2, // Warning message shown in the dialog, logged to file and in the messages dialog.
        Error = 3, // Error message shown in the dialog, logged to file and in the messages dialog.
        Fatal = 4, // Fatal message shown in the dialog, logged to file and in the messages dialog.

        Mask = 0x7fffffff, // "Unknown" message, will be ignored
        ShowMessageBox = unchecked((int)0x80000000) // A message dialog will be shown if this flag is combined with the above flags.
    }
}
