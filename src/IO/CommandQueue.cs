using Brimerel.Prometheus.Cmd;
using Brimerel.Prometheus.Data;

namespace Brimerel.Prometheus.IO
{
    /// <summary>
    /// Class represents a command queue, which implements a queue to store commands which are transferred to
    /// the Exactive Server to tore the commands to the instrument via the C3PO mechanism
    /// </summary>
    public class CommandQueue : NotifyingQueue<Command>
    {

        #region ctor

        /// <summary>Creates a command queue object with a specified method for the reaction on instrument transfers</summary>
        /// <param name="newData">Method for handling the feedback of the instrument datatransfer</param>
        public CommandQueue(ChangedDataDelegate newData)
            : base(newData)
        {        
        }

        #endregion

    }
}
