using System;

using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Cmd.Net.InstrumentData
{
    /// <summary>
    /// Base class for all commands routed from/to Ucp=>Ici.
    /// </summary>
    public abstract class BaseCommand: ServiceCommand
    {
        private ulong? m_netId;



        /// <summary>
        /// Constructor that takes a Connection argument.
        /// </summary>
        /// <param name="connection">
        /// A Connection instance specifying the Connection to forward the response to or
        /// the connection to route the command to.
        /// </param>
        public BaseCommand(Connection connection, UInt64 requestId)
            : base(connection)
        {
            // The request id becomes the command Id and is also kept in NetId. NetId has no
            // setter, so it keeps the id if Id is later changed.
            Id = requestId;
            m_netId = requestId;
        }


        /// <summary>
        /// Constructor that takes a Connection argument.
        /// </summary>
        /// <param name="connection">
        /// A Connection instance specifying the Connection to forward the response to or
        /// the connection to route the command to.
        /// </param>
        public BaseCommand(Connection connection)
            : base(connection)
        {
            // Without a request id, NetId is null and Id keeps whatever the base assigned.
            m_netId = null;
        }



        public UInt64? NetId
        {
            get
            {
                return m_netId;
            }
        }
    }
}
