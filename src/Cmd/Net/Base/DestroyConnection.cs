/*
 * Requests that a Connection be torn down, optionally with an error description and a MessageClass
 * for reporting it. Fire passes the command to the static Handler event, and DebugDescription
 * marks the summary with ERROR when a description is present.
 */
using System;

using Brimerel.Prometheus.Cmd.Net.Urgent;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Cmd.Net.Base
{
    public class DestroyConnection : ServiceCommand
    {
        /// <summary>
        /// Chains with a null description, which DebugDescription reads as a closure without error.
        /// </summary>
        public DestroyConnection(Connection connection)
            : this(connection, null)
        {
        }


        /// <summary>
        /// Leaves m_messageClass at the zero value of MessageClass, since only the three-argument
        /// constructor sets it.
        /// </summary>
        public DestroyConnection(Connection connection, string errorDescription)
            : base(connection)
        {
            m_errorDescription = errorDescription;
        }


        public DestroyConnection(Connection connection, string errorDescription, MessageClass messageClass)
            : base(connection)
        {
            m_errorDescription = errorDescription;
            m_messageClass = messageClass;
        }



        /// <summary>
        /// Static event: every subscriber sees each DestroyConnection, whichever connection it
        /// names.
        /// </summary>
        public static event DestroyConnectionEventHandler Handler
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
                m_handler(this, new DestroyConnectionEventArgs(this));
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
                // Only the presence of a description is printed, not its text; e.g. Id 2 with an
                // error gives DestroyConnection[2, ERROR, X], where X is the connection's debug
                // string.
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

        private static event DestroyConnectionEventHandler m_handler;
    }



    /// <summary>
    /// Event arguments for DestroyConnection event.
    /// </summary>
    public class DestroyConnectionEventArgs : EventArgs
    {
        public DestroyConnectionEventArgs(DestroyConnection command)
        {
            m_command = command;
        }


        public DestroyConnection Command
        {
            get
            {
                return m_command;
            }
        }



        private DestroyConnection m_command;
    }



    public delegate void DestroyConnectionEventHandler(object sender, DestroyConnectionEventArgs e);
}
