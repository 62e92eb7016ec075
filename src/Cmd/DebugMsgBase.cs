using System.Diagnostics;

namespace Brimerel.Prometheus.Cmd
{
    /// <summary>
    /// A named debug log: messages go to System.Diagnostics.Trace under the log's name.
    /// </summary>
    public class DebugMsgBase
    {
        #region Members

        /// <summary>Name of the log, used as the trace category</summary>
        private string m_name;
        /// <summary>True if all messages are collected, not only the forced ones</summary>
        private bool m_collecting;

        #endregion Members

        /// <summary>
        /// Creates a debug log.
        /// </summary>
        /// <param name="name">Name of the log</param>
        /// <param name="collecting">True to collect all messages, false for forced ones only</param>
        public DebugMsgBase(string name, bool collecting)
        {
            m_name = name;
            m_collecting = collecting;
        }

        /// <summary>True if all messages are collected</summary>
        public bool Collecting { get { return m_collecting; } }

        /// <summary>
        /// Writes the message to the log when it is forced or messages are collected.
        /// </summary>
        /// <param name="msg">The message</param>
        /// <param name="force">True to write it even if messages are not collected</param>
        public void Msg(string msg, bool force)
        {
            if (force || m_collecting)
            {
                Trace.WriteLine(msg, m_name);
            }
        }
    }
}
