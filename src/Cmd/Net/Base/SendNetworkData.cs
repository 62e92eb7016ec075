/*
 * Carries bytes to send over the connection of the command they answer. The constructor takes the
 * Connection from the source command, Fire raises the static Handler event, and DebugDescription
 * nests the source command's own description. ICommandInterpreter.NetAcknowledgement receives this
 * type as its output.
 */
using System;
using System.Net.Sockets;

using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Cmd.Net.Base
{
    public class SendNetworkData : ServiceCommand
    {
        /// <summary>
        /// Reads sourceCommand.Connection before anything is stored, so sourceCommand must not be
        /// null; the new command carries the same Connection as its source.
        /// </summary>
        public SendNetworkData(byte[] data, ServiceCommand sourceCommand)
            : base(sourceCommand.Connection)
        {
            m_data = data;
            m_sourceCommand = sourceCommand;
        }



        /// <summary>
        /// Static: one subscription receives sends for every connection.
        /// </summary>
        public static event SendNetworkDataEventHandler Handler
        {
            add
            {
                m_handler += value;
            }

            remove
            {
                m_handler -= value;
            }
        }



        public override void Fire()
        {
            DebugFire();
            if (m_handler != null)
            {
                m_handler(this, new SendNetworkDataEventArgs(this));
            }
        }


        public override void Revealed()
        {
        }


        public override string DebugDescription
        {
            get
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder(256);	//HACK

                sb.Append(this.GetType().Name);
                sb.Append('[');
                sb.Append(this.Id);
                sb.Append(", ");

                if (this.Connection != null)
                {
                    sb.Append(this.Connection.DebugString);
                    sb.Append(", ");
                }

                if (this.Data != null)
                {
                    sb.Append(this.Data.Length);
                    sb.Append(" byte");
                }
                else
                {
                    sb.Append("nothing");
                }

                // For 12 bytes and a source, the text ends with "12 byte from ", the source's own
                // bracketed summary, and the closing bracket.
                if (this.SourceCommand != null)
                {
                    sb.Append(" from ");
                    sb.Append(this.SourceCommand.DebugDescription);
                }
                sb.Append(']');

                return sb.ToString();
            }
        }


        public byte[] Data
        {
            get
            {
                return m_data;
            }
        }


        public ServiceCommand SourceCommand
        {
            get
            {
                return m_sourceCommand;
            }
        }



        private byte[] m_data;
        private ServiceCommand m_sourceCommand;


        /// <summary>
        /// Shared backing delegate for Handler.
        /// </summary>
        private static event SendNetworkDataEventHandler m_handler;
    }
    
    
    
    /// <summary>
    /// Event arguments for SendNetworkData event.
    /// </summary>
    public class SendNetworkDataEventArgs : EventArgs
    {
        public SendNetworkDataEventArgs(SendNetworkData command)
        {
            m_command = command;
        }


        public SendNetworkData Command
        {
            get
            {
                return m_command;
            }
        }



        private SendNetworkData m_command;
    }

    
    
    public delegate void SendNetworkDataEventHandler(object sender, SendNetworkDataEventArgs e);
}
