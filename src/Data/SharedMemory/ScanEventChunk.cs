using System;
using System.Runtime.InteropServices;
using Brimerel.Prometheus.Cmd;
using Brimerel.Prometheus.Cmd.Net.InstrumentData;

namespace Brimerel.Prometheus.Data.SharedMemory
{
    /// <summary>Chunk of data</summary>
    [Serializable]
    public struct ScanEventChunk
    {
        public ScanEventChunk(InstrumentDataPacket type, IntPtr size, IntPtr offset)
        {
            m_type = type;
            m_size = size;
            m_dataOffset = offset;
        }

        /// <summary> Type of data</summary>
        /// <remarks>The type of the data is undefined if the size is zero</remarks>
        public InstrumentDataPacket Type
        {
            get { return m_type; }
            set { m_type = value; }
        }

        /// <summary>
        /// Return type variable as int
        /// </summary>
        public int IntType
        {
            get { return (int)this.Type; }
            set { this.Type = (InstrumentDataPacket)value; }
        }

        /// <summary>Size in bytes</summary>
        public IntPtr Size
        {
            get { return m_size; }
            set { m_size = value; }
        }

        /// <summary>
        /// Return Size as int
        /// </summary>
        public int IntSize
        {
            // The IntPtr to int conversion throws OverflowException in a 64-bit process when Size
            // exceeds int.MaxValue.
            get { return (int)this.Size; }
            set { this.Size = (IntPtr)value; }
        }

        /// <summary>
        /// Return Size as long
        /// </summary>
        public long LongSize
        {
            get { return (long)this.Size; }
            set { this.Size = (IntPtr)value; }
        }

        /// <summary>Offset within shared memory</summary>
        public IntPtr DataOffset
        {
            get { return m_dataOffset; }
            set { m_dataOffset = value; }
        }

        /// <summary>Convenient method to access data</summary>
        public IntPtr DataAddress(MemoryMappedFile shm)
        {
            // DataOffset is relative to the start of the shared memory object, not the process.
            // shm.Address maps a whole view on first use, so this call may create a mapping.
            return (IntPtr)((long)shm.Address + (long)this.DataOffset);
        }

        /// <summary>
        /// Data descriptor exists (not an internal chunk)
        /// </summary>
        public bool Exists
        {
            // A default-constructed chunk has type 0, so chunks that were never assigned in
            // ScanEventChunks report false here.
            get { return (uint)this.Type != 0; }
        }
        
        /// <summary>
        /// Convert the chunk to a string - ugly hack
        /// </summary>
        /// <param name="shm">the shared memory containing the chunk</param>
        /// <returns>string interpretation of the chunk</returns>
        public string ContentAsString(MemoryMappedFile shm)
        {
            if (!this.Exists)
                return null;
            if (Brimerel.Prometheus.Cmd.ServiceCommand.Codepage == 1200)
            {
                // Size is in bytes, but this call takes a character count, e.g. 10 bytes gives 5
                // chars.
                return Marshal.PtrToStringUni(this.DataAddress(shm), this.IntSize / 2);
            }
            else
            {
                // All Size bytes are decoded, so any trailing bytes inside the chunk end up in the
                // string.
                byte[] buffer = new byte[this.IntSize];
                Marshal.Copy(this.DataAddress(shm), buffer, 0, this.IntSize);
                return Brimerel.Prometheus.Cmd.ServiceCommand.Encoding.GetString(buffer);
            }
        }

        /// <summary>Instrument data packet type</summary>
        public InstrumentDataPacket m_type;
        /// <summary>Size including all subheaders</summary>
        public IntPtr m_size;
        /// <summary>Offset within shared memory object (not process space), in bytes</summary>
        private IntPtr m_dataOffset;
    }

    /// <summary>Contains ScanEventChunks for easier access</summary>
    public class ScanEventChunks
    {
        /// <summary>Constructor</summary>
        public ScanEventChunks(ScanEventChunk[] chunks)
        {
            // Later chunks of the same type overwrite earlier ones and unknown types are ignored.
            // Absent types stay default, with Exists false. A null array throws.
            foreach (ScanEventChunk c in chunks)
            {
                switch (c.Type)
                {
                    case InstrumentDataPacket.IdpHeader: m_header = c; break;
                    case InstrumentDataPacket.IdpScan: m_scan = c; break;
                    case InstrumentDataPacket.IdpTuneData: m_tuneData = c; break;
                    case InstrumentDataPacket.IdpTrailer: m_trailer = c; break;
                    case InstrumentDataPacket.IdpStatusLog: m_statusLog = c; break;
                    case InstrumentDataPacket.IdpErrorLog: m_errorLog = c; break;
                    default: break;
                }
            }
        }
        /// <summary>Header</summary>
        public ScanEventChunk Header { get { return m_header; } }
        /// <summary>Scan</summary>
        public ScanEventChunk Scan { get { return m_scan; } }
        /// <summary>Tune Data</summary>
        public ScanEventChunk TuneData { get { return m_tuneData; } }
        /// <summary>Trailer</summary>
        public ScanEventChunk Trailer { get { return m_trailer; } }
        /// <summary>Status Log</summary>
        public ScanEventChunk StatusLog { get { return m_statusLog; } }
        /// <summary>Error Log</summary>
        public ScanEventChunk ErrorLog { get { return m_errorLog; } }

        /// <summary>Header</summary>
        private ScanEventChunk m_header;
        /// <summary>Scan</summary>
        private ScanEventChunk m_scan;
        /// <summary>Tune Data</summary>
        private ScanEventChunk m_tuneData;
        /// <summary>Trailer</summary>
        private ScanEventChunk m_trailer;
        /// <summary>Status Log</summary>
        private ScanEventChunk m_statusLog;
        /// <summary>Error Log</summary>
        private ScanEventChunk m_errorLog;
    }

    /// <summary>Replacement for the shared memory class, which provides more information</summary>
    public class ScanInfo
    {
        public ScanInfo(string sharedMemoryName, IntPtr sharedMemorySize, ScanEventChunk[] chunkList)
        {
            this.Chunks = new ScanEventChunks(chunkList);
            // Opens an existing mapping copy-on-write, so writes through its views stay private to
            // this process. The open constructor leaves Size at 0, which is why it is set here; a
            // size of zero or less throws ArgumentOutOfRangeException.
            this.SharedMemory = new MemoryMappedFile(sharedMemoryName, MemoryMappedFile.PagingMode.WriteCopy);
            this.SharedMemory.Size = (long)sharedMemorySize;
        }

        public ScanInfo(MemoryMappedFile sharedMemory, ScanEventChunk[] chunkList)
        {
            this.Chunks = new ScanEventChunks(chunkList);
            // The passed object is shared, not copied. User counting is left to IncrementUsers and
            // DecrementUsers.
            this.SharedMemory = sharedMemory;
        }

        public MemoryMappedFile SharedMemory { get; private set; }
        public ScanEventChunks Chunks { get; private set; }

        public bool HasErrorLog { get { return this.Chunks.ErrorLog.Exists; } }
        public bool HasHeader { get { return this.Chunks.Header.Exists; } }

        public void IncrementUsers()
        {
            // Each increment needs a matching DecrementUsers. The last one disposes the mapping
            // for every ScanInfo that refers to it.
            this.SharedMemory.IncrementUsers();
        }
        public void DecrementUsers()
        {
            this.SharedMemory.DecrementUsers();
        }
    }

}
