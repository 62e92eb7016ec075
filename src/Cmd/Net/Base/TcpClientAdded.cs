/*
 * Announces a Socket obtained for a CreateConnection request, pairing the socket with the request
 * that asked for it. It takes its origin from that request, raises the static Handler event when
 * fired, and describes itself by the socket's local and remote endpoints.
 */
using System.Net.Sockets;
using System;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Cmd.Net.Base
{
    public class TcpClientAdded : ServiceCommand
    {
        /// <summary>
        /// Dereferences createConnection for its Origin, so the request must be non-null; the
        /// socket is stored without a check.
        /// </summary>
        public TcpClientAdded(CreateConnection createConnection, Socket socket)
            : base(createConnection.Origin)
        {
            m_createConnection = createConnection;
            m_socket = socket;
        }




        /// <summary>
        /// Static event shared by all instances.
        /// </summary>
        public static event TcpClientAddedEventHandler Handler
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
                m_handler(this, new TcpClientAddedEventArgs(this));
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
                // Reads both endpoints from the socket, so Socket must be non-null when the
                // description is built.
                sb.Append(this.Socket.LocalEndPoint);
                sb.Append("->");
                sb.Append(this.Socket.RemoteEndPoint);

                sb.Append(" from ");
                // Prefers the connection's debug string and falls back to the request's
                // description; with neither, the text ends in " from ]".
                if (this.Connection != null)
                {
                    sb.Append(this.Connection.DebugString);
                }
                else if (this.CreateRequest != null)
                {
                    sb.Append(this.CreateRequest.DebugDescription);
                }
                sb.Append(']');

                return sb.ToString();
            }
        }


        public CreateConnection CreateRequest
        {
            get
            {
                return m_createConnection;
            }
        }


        public Socket Socket
        {
            get
            {
                return m_socket;
            }
        }



        private CreateConnection m_createConnection;
        private Socket m_socket;

        private static event TcpClientAddedEventHandler m_handler;
    }
    
    
    
    /// <summary>
    /// Event arguments for TcpClientAdded event.
    /// </summary>
    public class TcpClientAddedEventArgs : EventArgs
    {
        /// <summary>
        /// Wraps the fired command so handlers reach both Socket and CreateRequest.
        /// </summary>
        public TcpClientAddedEventArgs(TcpClientAdded command)
        {
            m_command = command;
        }


        public TcpClientAdded Command
        {
            get
            {
                return m_command;
            }
        }



        private TcpClientAdded m_command;
    }
    
    
    
    public delegate void TcpClientAddedEventHandler(object sender, TcpClientAddedEventArgs e);
}
