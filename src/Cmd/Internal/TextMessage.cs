/*
 * Represents a text message as a ServiceCommand: it records the text, a MessageClass combining a
 * visible class with flag bits, an optional exception and endpoint, and the caller info current at
 * construction. Firing invokes one static Handler event shared by all instances, so every
 * subscriber sees every message. DebugDescription renders a single-line summary for logs, and
 * Synchronize produces a copy with identical data that is marked Synchronized.
 */
using System;
using System.Net;

using Brimerel.Prometheus.Cmd.Net.Urgent;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Cmd.Internal
{
    public class TextMessage : ServiceCommand
    {
        /// <summary>
        /// Stamps CreationTime with Command.GetNow only when the base constructor left it at zero,
        /// so a time already set there is kept.
        /// </summary>
        public TextMessage(IOrigin origin, string message, MessageClass messageClass, Exception exception)
            : base(origin)
        {
            if (CreationTime == 0)
            {
                CreationTime = Command.GetNow();
            }

            m_message = message;
            m_messageClass = messageClass;
            m_exception = exception;
            m_callerInfo = CallerInfo.Current;
        }


        public TextMessage(IOrigin origin, string message, MessageClass messageClass)
            : base(origin)
        {
            if (CreationTime == 0)
            {
                CreationTime = Command.GetNow();
            }

            m_message = message;
            m_messageClass = messageClass;
            m_callerInfo = CallerInfo.Current;
        }


        /// <summary>
        /// Routes by Connection instead of IOrigin; as in the three-argument IOrigin form, the
        /// exception stays null.
        /// </summary>
        public TextMessage(Connection connection, string message, MessageClass messageClass)
            : base(connection)
        {
            if (CreationTime == 0)
            {
                CreationTime = Command.GetNow();
            }

            m_message = message;
            m_messageClass = messageClass;
            m_callerInfo = CallerInfo.Current;
        }





        #region Events

        /// <summary>
        /// Subscribing adds to a static delegate, so a handler stays attached for every TextMessage
        /// until it is removed explicitly.
        /// </summary>
        public static event TextMessageEventHandler Handler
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

        #endregion




        #region Implemented Methods

        /// <summary>
        /// Calls the TextMessage event
        /// </summary>
        public override void Fire()
        {
            // DebugFire runs before the handlers, so the debug trace is recorded even when nobody
            // is subscribed.
            DebugFire();
            if (m_handler != null)
            {
                m_handler(this, new TextMessageEventArgs(this));
            }
        }   // end Fire


        public override void Revealed()
        {
        }   // end Revealed


        public override string DebugDescription
        {
            get
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder(256);	//HACK
                // Falls back to the registry name when the origin has no instrument name; if both
                // are null, no name is printed.
                string instrumentName = Origin.InstrumentName ?? Origin.RegistryName;

                sb.Append(this.GetType().Name);
                sb.Append('[');
                sb.Append(this.Id);
                if (this.ShowMessageBox)
                {
                    sb.Append("Popup, ");
                }
                // Switches on VisibleClass, not Class, so flag bits such as ShowMessageBox don't
                // hide the class label; a value outside the listed cases adds no label.
                switch (this.VisibleClass)
                {
                    case MessageClass.DebugOnly:
                        sb.Append(", debugOnly: ");
                        break;
                    case MessageClass.LogOnly:
                        sb.Append(", logOnly: ");
                        break;
                    case MessageClass.Info:
                        sb.Append(", info: ");
                        break;
                    case MessageClass.Warning:
                        sb.Append(", warning: ");
                        break;
                    case MessageClass.Error:
                        sb.Append(", error: ");
                        break;
                    case MessageClass.Fatal:
                        sb.Append(", FATAL: ");
                        break;
                }
                // Connection wins over Endpoint, which wins over a bare instrument name; e.g. no
                // connection, endpoint E and name A gives "A (E): " before the text.
                if (this.Connection != null)
                {
                    sb.Append(this.Connection);
                    sb.Append(": ");
                }
                else if (this.Endpoint != null)
                {
                    if (instrumentName != null)
                    {
                        sb.Append(instrumentName);
                        sb.Append(" (");
                        sb.Append(this.Endpoint);
                        sb.Append("): ");
                    }
                    else
                    {
                        sb.Append(this.Endpoint);
                        sb.Append(": ");
                    }
                }
                else if (instrumentName != null)
                {
                    sb.Append(instrumentName);
                    sb.Append(": ");
                }

                // Newlines become spaces and carriage returns are removed, so "a\r\nb" prints as
                // "a b" and the summary stays on one line.
                sb.Append(this.Message.Replace('\n', ' ').Replace("\r", ""));
                sb.Append(']');

                return sb.ToString();
            }
        }

        #endregion


        public string Message
        {
            get
            {
                return m_message;
            }
        }


        /// <summary>
        /// The setter replaces the whole value, including the flag bits read by DontPublish,
        /// DontPublishInSameUi and ShowMessageBox.
        /// </summary>
        public MessageClass Class
        {
            get
            {
                return m_messageClass;
            }
            set
            {
                m_messageClass = value;
            }
        }
        
        public MessageClass VisibleClass
        {
            get
            {
                // Masks off the flag bits so only the class itself remains; the flag properties
                // below test single bits of the same value instead.
                return m_messageClass & MessageClass.Mask;
            }
        }

        public bool DontPublishInSameUi
        {
            get
            {
                return (m_messageClass & MessageClass.DontPublishInSameUi) != 0;
            }
        }

        public bool DontPublish
        {
            get
            {
                return (m_messageClass & MessageClass.DontPublish) != 0;
            }
        }

        public bool ShowMessageBox
        {
            get
            {
                return (m_messageClass & MessageClass.ShowMessageBox) != 0;
            }
        }


        public IPEndPoint Endpoint
        {
            get
            {
                return m_endpoint;
            }
            set
            {
                m_endpoint = value;
            }
        }


        public Exception Exception
        {
            get
            {
                return m_exception;
            }
        }


        public bool InstrumentGenerated
        {
            get
            {
                return m_instrumentGenerated;
            }
            set
            {
                m_instrumentGenerated = value;
            }
        }


        public CallerInfo CallerInfo
        {
            get
            {
                return m_callerInfo;
            }
            set 
            {
                m_callerInfo = value; 
            }
        }
        
        
        public bool Synchronized
        {
            get
            {
                return m_synchronized;
            }
            set
            {
                m_synchronized = value;
            }
        }


        /// <summary>
        /// Creates a new instance initialized with the identical data.
        /// </summary>
        /// <returns>A cloned instance of this instance.</returns>
        public TextMessage Synchronize()
        {
            // The four-argument constructor stamps a fresh time and captures the current
            // CallerInfo, but the initializer then overwrites Id, CreationTime and CallerInfo with
            // this instance's values, so the copy keeps the original identity and timing and adds
            // the Synchronized mark.
            return new TextMessage(Origin, m_message, m_messageClass, m_exception)
            {
                Id = this.Id,
                CreationTime = this.CreationTime,

                Connection = this.Connection,
                Endpoint = this.Endpoint,
                InstrumentGenerated = this.InstrumentGenerated,
                CallerInfo = this.m_callerInfo,

                Synchronized = true,
            };
        }




        private bool			m_synchronized;

        private string			m_message;
        private MessageClass	m_messageClass;
        private IPEndPoint		m_endpoint;
        private Exception		m_exception;

        private bool			m_instrumentGenerated;
        private CallerInfo		m_callerInfo;

        /// <summary>
        /// Backing store for Handler; being static, it is one list for the whole type.
        /// </summary>
        private static event TextMessageEventHandler m_handler;
    }
    
    
    
    /// <summary>
    /// Event arguments for TextMessage event.
    /// </summary>
    public class TextMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Carries the fired message to handlers; Fire passes itself, so Command is the same
        /// instance, not a copy.
        /// </summary>
        public TextMessageEventArgs(TextMessage command)
        {
            m_command = command;
        }


        public TextMessage Command
        {
            get
            {
                return m_command; 
            }
        }



        private TextMessage m_command;
    }



    public delegate void TextMessageEventHandler(object sender, TextMessageEventArgs e);
}
