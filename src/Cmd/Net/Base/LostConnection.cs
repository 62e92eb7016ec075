/*
 * Reports a Connection that has dropped, with the error description and MessageClass taken from
 * its single constructor. Fire raises the static Handler event with the command wrapped in
 * LostConnectionEventArgs, and DebugDescription gives a one-line summary.
 */
using System;

using Brimerel.Prometheus.Cmd.Net.Urgent;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Cmd.Net.Base
{
    /// <summary>
    /// This command is supposed to be forwarded through the entire network and wherever a connection is registered,
    /// it is supposed to be appended to the command that registered the connection and sent back to where the command came from.
    /// </summary>
    public class LostConnection : ServiceCommand
    {
        /// <summary>
        /// Unlike DestroyConnection there is no overload without a class; a null description is
        /// still accepted and drops the ERROR mark from the summary.
        /// </summary>
        public LostConnection(Connection connection, string errorDescription, MessageClass messageClass)
            : base(connection)
        {
            m_errorDescription = errorDescription;
            m_messageClass = messageClass;
        }



        /// <summary>
        /// Static, so handlers receive lost-connection reports from every connection.
        /// </summary>
        public static event LostConnectionEventHandler Handler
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
                m_handler(this, new LostConnectionEventArgs(this));
            }
        }


        public override void Revealed()
        {
        }


        /// <summary>
        /// For Id 5 with a description and a connection this prints LostConnection[5, ERROR, X],
        /// where X is the connection's debug string; without a connection, nothing follows the
        /// prefix.
        /// </summary>
        public override string DebugDescription
        {
            get
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder(256);	//HACK

                sb.Append(this.GetType().Name);
                sb.Append('[');
                sb.Append(this.Id);
                sb.Append(", ");
                if (this.ErrorDescription != null)
                {
                    sb.Append("ERROR, ");
                }
                if (this.Connection != null)
                {
                    sb.Append(this.Connection.DebugString);
                }
                sb.Append(']');

                return sb.ToString();
            }
        }


        public MessageClass MessageClass
        {
            get
            {
                return m_messageClass;
            }
        }


        public string ErrorDescription
        {
            get
            {
                return m_errorDescription;
            }
        }




        MessageClass m_messageClass;
        string m_errorDescription;
        
        /// <summary>
        /// Backing delegate for Handler, shared by the whole type.
        /// </summary>
        private static event LostConnectionEventHandler m_handler;
    }

    
    
    /// <summary>
    /// Event arguments for LostConnection event.
    /// </summary>
    public class LostConnectionEventArgs : EventArgs
    {
        /// <summary>
        /// Holds the fired command, so handlers read ErrorDescription and MessageClass from it.
        /// </summary>
        public LostConnectionEventArgs(LostConnection command)
        {
            m_command = command;
        }


        public LostConnection Command
        {
            get
            {
                return m_command;
            }
        }



        private LostConnection m_command;
    }



    public delegate void LostConnectionEventHandler(object sender, LostConnectionEventArgs e);
}
