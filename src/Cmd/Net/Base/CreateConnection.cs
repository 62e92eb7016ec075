/*
 * Describes a request to open a TCP or UDP link from a local address and port to a remote one,
 * bundling the ICommandInterpreter, reply CommandQueue and name supplied by the requester. Fire
 * hands the request to the static Handler event; a handler can mark it with SetCanceled, and
 * TcpClientAdded keeps a reference to it as CreateRequest when a socket results.
 */
using System;
using System.ServiceProcess;
using System.Net.Sockets;
using System.Text;

using Brimerel.Exactive.Licensing;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Cmd.Net.Base
{
    public class CreateConnection : ServiceCommand
    {
        /// <summary>
        /// Stores the arguments as given; no address or port is checked here, so empty or
        /// out-of-range values reach the handlers unchanged.
        /// </summary>
        public CreateConnection(IOrigin origin, string myAddress, int myPort, string remoteAddress, int remotePort, bool isUdp,
                                ICommandInterpreter commandInterpreter, CommandQueue replyQueue, string name)
            : base(origin)
        {
            m_myAddress = myAddress;
            m_myPort = myPort;
            m_remoteAddress = remoteAddress;
            m_remotePort = remotePort;
            m_isUdp = isUdp;
            m_commandInterpreter = commandInterpreter;
            m_replyQueue = replyQueue;
            m_name = name;
        }



        /// <summary>
        /// Static, so one subscription receives every CreateConnection fired from any origin.
        /// </summary>
        public static event CreateConnectionEventHandler Handler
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
                m_handler(this, new CreateConnectionEventArgs(this));
            }
        }


        public override void Revealed()
        {
        }



        /// <summary>
        /// For Id 3, TCP, local "a":5000 and remote "b":6000 this yields CreateConnection[3, TCP:
        /// "a":5000-&gt;"b":6000].
        /// </summary>
        public override string DebugDescription
        {
            get
            {
                StringBuilder sb = new StringBuilder(256);	//HACK

                sb.Append(this.GetType().Name);
                sb.Append('[');
                sb.Append(this.Id);
                sb.Append(IsUdp ? ", UDP: \"" : ", TCP: \"");
                sb.Append(MyAddress);
                sb.Append("\":");
                sb.Append(MyPort);
                sb.Append("->\"");
                sb.Append(RemoteAddress);
                sb.Append("\":");
                sb.Append(RemotePort);
                sb.Append(']');

                return sb.ToString();
            }
        }


        public string MyAddress
        {
            get
            {
                return m_myAddress;
            }
        }


        public int MyPort
        {
            get
            {
                return m_myPort;
            }
        }


        public string RemoteAddress
        {
            get
            {
                return m_remoteAddress;
            }
        }


        public int RemotePort
        {
            get
            {
                return m_remotePort;
            }
        }


        public bool IsUdp
        {
            get
            {
                return m_isUdp;
            }
        }


        public ICommandInterpreter CommandInterpreter
        {
            get
            {
                return m_commandInterpreter;
            }
        }


        public CommandQueue ReplyQueue
        {
            get
            {
                return m_replyQueue;
            }
        }


        public string Name
        {
            get
            {
                return m_name;
            }
        }


        /// <summary>
        /// Starts false; SetCanceled is its only writer and nothing here clears it, so a canceled
        /// request stays canceled.
        /// </summary>
        public bool Canceled
        {
            get
            {
                return m_canceled;
            }
        }




        public void SetCanceled()
        {
            m_canceled = true;
        }




        private string			 m_myAddress;
        private int				 m_myPort;
        private string			 m_remoteAddress;
        private int				 m_remotePort;
        private bool			 m_isUdp;
        private CommandQueue	 m_replyQueue;
        private ICommandInterpreter m_commandInterpreter;
        private string			m_name;
        private bool			m_canceled;

        /// <summary>
        /// Shared backing delegate for Handler across all instances.
        /// </summary>
        private static event CreateConnectionEventHandler m_handler;
    }



    /// <summary>
    /// Event arguments for CreateConnection event.
    /// </summary>
    public class CreateConnectionEventArgs : EventArgs
    {
        /// <summary>
        /// Wraps the firing command itself, so handlers can read its fields and call SetCanceled on
        /// it.
        /// </summary>
        public CreateConnectionEventArgs(CreateConnection command)
        {
            m_command = command;
        }


        public CreateConnection Command
        {
            get
            {
                return m_command;
            }
        }



        private CreateConnection m_command;
    }



    public delegate void CreateConnectionEventHandler(object sender, CreateConnectionEventArgs e);
}
