/*
 * Carries one receive result from a Connection: either a byte buffer with the sending endpoint, or
 * an error description with no data. Unlike the other network commands it has no Handler event,
 * and Fire only records debug output; ICommandInterpreter.NetToCmd takes this type as its input.
 * Used and SharedMemory may be set after construction.
 */
using System.Net;
using System.Net.Sockets;

using Brimerel.Prometheus.Data.SharedMemory;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Cmd.Net.Base
{
    public class ReadNetworkData : ServiceCommand
    {
        /// <summary>
        /// The success form; ErrorDescription is null, which DebugDescription treats as no error.
        /// </summary>
        public ReadNetworkData(Connection connection, byte[] data, IPEndPoint partner)
            : base(connection)
        {
            m_data = data;
            m_partner = partner;
            m_errorDescription = null;
        }


        /// <summary>
        /// The failure form; Data and Partner are null, so DebugDescription prints "ERROR, nothing"
        /// after the connection.
        /// </summary>
        public ReadNetworkData(Connection connection, string description)
            : base(connection)
        {
            m_data = null;
            m_partner = null;
            m_errorDescription = description;
        }



        /// <summary>
        /// Only DebugFire runs; this type keeps no static handler list to invoke.
        /// </summary>
        public override void Fire()
        {
            DebugFire();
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
                
                if (this.ErrorDescription != null)
                {
                    sb.Append("ERROR, ");
                }

                // With 120 bytes, no shared memory and Used at 40 this adds "120 bytes (40 used)";
                // a Used of zero or less is omitted.
                if (this.Data != null)
                {
                    sb.Append(this.Data.Length);
                    sb.Append(" bytes");
                    if (SharedMemory != null)
                    {
                        sb.Append(',');
                        sb.Append(' ');
                        sb.Append(SharedMemory.Size);
                        sb.Append(" in shared memory");
                    }
                    if (Used > 0)
                    {
                        sb.Append(" (");
                        sb.Append(Used);
                        sb.Append(" used)");
                    }
                }
                else
                {
                    sb.Append("nothing");
                }

                if (this.Partner != null)
                {
                    sb.Append(" from ");
                    sb.Append(this.Partner);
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


        /// <summary>
        /// A settable count kept alongside Data; it starts at zero and is printed only when
        /// positive.
        /// </summary>
        public long Used
        {
            get
            {
                return m_used; 
            }
            set
            {
                m_used = value; 
            }
        }


        public IPEndPoint Partner
        {
            get
            {
                return m_partner;
            }
        }


        public string ErrorDescription
        {
            get
            {
                return m_errorDescription;
            }
        }

        /// <summary>
        /// Null unless assigned; when set, DebugDescription reports its Size next to the byte
        /// count.
        /// </summary>
        public MemoryMappedFile SharedMemory
        {
            get
            {
                return m_sharedMemory; 
            }
            set
            {
                m_sharedMemory = value; 
            }
        }



        private byte[]		m_data;
        private IPEndPoint	m_partner;
        private string		m_errorDescription;
        private long		m_used;
        private MemoryMappedFile m_sharedMemory;
    }
}
