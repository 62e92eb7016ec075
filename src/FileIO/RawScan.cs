namespace Brimerel.Prometheus.FileIO
{
    using Brimerel.Prometheus.IoWrapper;
    using Brimerel.Prometheus.Data.SharedMemory;
    using System;
    using System.Linq;
    using System.Runtime.InteropServices;

    /// <summary>
    /// I represent information in a shared memory region, placed there by
    /// an instrument, that represents data describing a scan.
    /// </summary>
    public class RawScan
    {
        /// <summary>
        /// Packet type values for centroid and profile scans.
        /// </summary>
        internal static readonly int MsCentroidType = 20;
        internal static readonly int MsProfileType = 21;

        private WrapperBase m_wrapper = WrapperBase.Singleton;

        private bool m_writable;
        private IntPtr m_baseAddress; // main base address of raw scan region 
        private IntPtr m_size; // size of entire raw scan region, including header, which must be at least large enough to hold the header
        private long m_longSize; // size of entire raw scan region, including header, which must be at least large enough to hold the header
        private int m_intSize; // size of entire raw scan region, including header, which must be at least large enough to hold the header
        private int m_segments = -1; // number of segments, zero or one if header is valid, otherwise -1 for unknown
        private int m_profileWords = -1; // number of profile words, zero or positive if header is valid, otherwise -1 for unknown
        private int m_centroidWords = -1; // number of centroid words, zero or positive if header is valid, otherwise -1 for unknown
        private uint m_defaultFeature = 0xFFFFFFFFu; // default feature value, if header is valid, otherwise 0xFFFFFFFF for unknown
        private int m_featureWords = -1; // number of feature words, zero or positive if header is valid, otherwise -1 for unknown
        private int m_expansionWords = -1; // number of expansion words, zero or positive if header is valid, otherwise -1 for unknown
        private int m_noiseWords = -1; // number of noise words, zero or positive if header is valid, otherwise -1 for unknown
        private int m_debugWords = -1; // number of debug words, zero or positive if header is valid, otherwise -1 for unknown
        private IntPtr m_profileSection = IntPtr.Zero; // base address of profile section
        private IntPtr m_centroidSection = IntPtr.Zero; // base address of centroid section
        private IntPtr m_featureSection = IntPtr.Zero; // base address of feature section
        private IntPtr m_expansionSection = IntPtr.Zero; // base address of expansion section
        private IntPtr m_noiseSection = IntPtr.Zero; // base address of noise section
        private IntPtr m_debugSection = IntPtr.Zero; // base address of debug section

        private bool m_valid;

        public RawScan(MemoryMappedFile sharedMemory, ScanEventChunk chunk)
        {
            // Only these two modes allow writes to the view; ChopOffDebugInfo checks this before
            // it writes to the header.
            m_writable = sharedMemory.Mode == MemoryMappedFile.PagingMode.WriteCopy
                      || sharedMemory.Mode == MemoryMappedFile.PagingMode.ReadWrite;
            m_baseAddress = chunk.DataAddress(sharedMemory);
            m_size = chunk.Size;
            m_intSize = chunk.IntSize;
            m_longSize = chunk.LongSize;
        }

        /// <summary>
        /// Validates the header against the packet length and fills in the section addresses.
        /// Returns null when the packet is usable, otherwise a message for the first check that
        /// failed; only a null return sets m_valid. The section properties stay IntPtr.Zero until
        /// this has got past the length check.
        /// </summary>
        public string Analyze()
        {
            // Header is at minimum 8 int32 words in size: 32 bytes.
            if (m_intSize < 32) {
                return "Data packet from instrument smaller than header";
            }
            // Claims must fit within the packet.
            if (Segments != 1) {
                return "Data packet from instrument doesn't contain a single segment";
            }
            // Layout is 8 header words, 2 words per segment, then the six sections in order, each
            // word 4 bytes. Example: one segment, 100 profile words, 10 debug words and the rest
            // zero give (2 + 100 + 10) * 4 + 32 = 480 bytes, which must equal the chunk length
            // exactly.
            if ((SegmentWords + ProfileWords + CentroidWords + FeatureWords + ExpansionWords + NoiseWords + DebugWords) * 4L + 32L != m_longSize) {
                return "Data packet from instrument has an inconsistent length to its header";
            }

            // Calculate section header values based on what we learned above
            m_profileSection = m_baseAddress + 8/*HeaderWords*/ * 4 + SegmentWords * 4;
            // Sections follow one another with no padding; in the example above the profile
            // section starts at base + 40 and the debug section at base + 440. These must be set
            // before the centroid check below, which reads through CentroidSection.
            m_centroidSection = m_profileSection + ProfileWords * 4;
            m_featureSection = m_centroidSection + CentroidWords * 4;
            m_expansionSection = m_featureSection + FeatureWords * 4;
            m_noiseSection = m_expansionSection + ExpansionWords * 4;
            m_debugSection = m_noiseSection + NoiseWords * 4;

            // Sanity check the centroid section. Since it's got variable sized data in it
            // we don't really want to take the time to verify more than a couple aspects.
            // In particular, we check that the size is correct and no more.
            if (CentroidWords == 1) {
                // A single word could only hold a count with no peaks; that layout is rejected
                // rather than treated as an empty list.
                return "Non-empty, but clear centroid section detected";
            }
            else if (CentroidWords > 0) {
                // This implies there is a peak count.
                int peakCount = Marshal.ReadInt32(CentroidSection);
                // The centroid section is a peak count word followed by two words per peak, so 3
                // peaks need exactly 7 words.
                if (CentroidWords != peakCount * 2 + 1) {
                    return "Number of claimed centroids doesn't match size of centroid section";
                }
            }

            // If we made it past here, the header is valid.
            m_valid = true;
            return null;
        }

        /// <summary>
        /// Copies four bytes and converts with BitConverter, so the float is read in this machine's
        /// byte order.
        /// </summary>
        private float GetSingle(IntPtr baseAddress, int offset)
        {
            byte[] rgb = new byte[4];
            Marshal.Copy(baseAddress + offset, rgb, 0, rgb.Length);
            return System.BitConverter.ToSingle(rgb, 0);
        }

        public int ScanType
        {
            get {
                // Any profile words make this a profile packet, even if centroid data is also
                // present.
                return ProfileWords == 0 ? MsCentroidType : MsProfileType;
            }
        }

        public void FillInfo(IwScanStatistics scanIndex, IwScanEventBuilder scanEvent)
        {
            // Low and high mass are the two words of the first segment entry, just after the
            // 8-word header, so they are only meaningful once Analyze has confirmed one segment.
            scanIndex.LowMass = GetSingle(m_baseAddress, 8 * 4 + 0 * 4);
            scanIndex.HighMass = GetSingle(m_baseAddress, 8 * 4 + 1 * 4);
            scanIndex.PacketType = ScanType;
            // Only the first scan for an event supplies its mass range and data type; later calls
            // leave those as they are but still update scanIndex.
            if (scanEvent.MassRangeCount == 0) {
                scanEvent.AddMassRange(m_wrapper.CreateRange(scanIndex.LowMass, scanIndex.HighMass));
                scanEvent.ScanData = (ScanType == MsCentroidType) ?
                    ScanDataType.Centroid : ScanDataType.Profile;
            }
        }

        /// <summary>
        /// Acts only after a successful Analyze on a writable mapping. Example: a 480-byte packet
        /// with 10 debug words becomes 440 bytes, and header word 7 is zeroed so the header still
        /// satisfies the length rule checked in Analyze. The debug section address is left as it
        /// was.
        /// </summary>
        public void ChopOffDebugInfo()
        {
            // If we are throwing away debug info, lop off the size
            // of that section, and write it back onto our header.
            // This is smoother than shrinking the chunk data length:
            // that would create problems managing the region. By
            // doing this, we can just split the header off, knowing our
            // scan size is less than or equal to our chunk size and
            // all else will work fine.
            // We only do this if this is a writable region, otherwise
            // we'll throw up a page fault.
            if (m_valid && m_writable && DebugWords > 0) {
                m_longSize -= DebugWords * 4L;
                m_intSize = (int)m_longSize;
                m_size = (IntPtr)m_longSize;
                Marshal.WriteInt32(m_baseAddress, 7 * 4, 0);
                // The cached count must be reset too, since the getter only rereads while the
                // cache is negative and would keep returning the old count.
                m_debugWords = 0;
            }
        }

        /// <summary>
        /// Unaltered pointer to base of in-shared-memory region of scan data.
        /// </summary>
        public IntPtr BaseAddress
        {
            get
            {
                return m_baseAddress;
            }
        }

        /// <summary>
        /// Unaltered int form of size of entire in-shared-memory region holding scan data.
        /// </summary>
        public int IntSize
        {
            get
            {
                return m_intSize;
            }
        }

        /// <summary>
        /// Number of segments comprising this scan.
        /// </summary>
        public int Segments
        {
            get
            {
                // A region too small for a header counts as zero segments, which makes
                // SegmentWords 0 rather than negative.
                if (m_segments < 0 && m_intSize >= 32) {
                    m_segments = Marshal.ReadInt32(m_baseAddress, 0 * 4);
                } else if (m_segments < 0) {
                    m_segments = 0;
                }
                return m_segments;
            }
        }

        /// <summary>
        /// Number of words used to describe segments in RawScan header.
        /// </summary>
        public int SegmentWords
        {
            get
            {
                return Segments * 2;
            }
        }

        /// <summary>
        /// Number of words making up profile data in this RawScan.
        /// </summary>
        public int ProfileWords
        {
            get
            {
                // Header values are read once and cached. A negative word in memory is not kept
                // and is reread on every access. When the region is smaller than the header, the
                // counter stays -1.
                if (m_profileWords < 0 && m_intSize >= 32) {
                    m_profileWords = Marshal.ReadInt32(m_baseAddress, 1 * 4);
                }
                return m_profileWords;
            }
        }

        /// <summary>
        /// Number of words making up centroid data in this RawScan.
        /// </summary>
        public int CentroidWords
        {
            get
            {
                if (m_centroidWords < 0 && m_intSize >= 32) {
                    m_centroidWords = Marshal.ReadInt32(m_baseAddress, 2 * 4);
                }
                return m_centroidWords;
            }
        }

        /// <summary>
        /// Default feature value for this RawData.
        /// </summary>
        public uint DefaultFeature
        {
            get
            {
                // 0xFFFFFFFF also means "not yet read", so a header holding that value is reread
                // on each access, yielding the same result.
                if (m_defaultFeature == 0xFFFFFFFFu && m_intSize >= 32) {
                    m_defaultFeature = (uint)Marshal.ReadInt32(m_baseAddress, 3 * 4);
                }
                return m_defaultFeature;
            }
        }

        /// <summary>
        /// Number of words making up feature data in this RawScan.
        /// </summary>
        public int FeatureWords
        {
            get
            {
                if (m_featureWords < 0 && m_intSize >= 32) {
                    m_featureWords = Marshal.ReadInt32(m_baseAddress, 4 * 4);
                }
                return m_featureWords;
            }
        }

        /// <summary>
        /// Number of words making up expansion data in this RawScan.
        /// </summary>
        public int ExpansionWords
        {
            get
            {
                if (m_expansionWords < 0 && m_intSize >= 32) {
                    m_expansionWords = Marshal.ReadInt32(m_baseAddress, 5 * 4);
                }
                return m_expansionWords;
            }
        }

        /// <summary>
        /// Number of words making up noise data in this RawScan.
        /// </summary>
        public int NoiseWords
        {
            get
            {
                if (m_noiseWords < 0 && m_intSize >= 32) {
                    m_noiseWords = Marshal.ReadInt32(m_baseAddress, 6 * 4);
                }
                return m_noiseWords;
            }
        }

        /// <summary>
        /// Number of words making up debug data in this RawScan.
        /// </summary>
        public int DebugWords
        {
            get
            {
                if (m_debugWords < 0 && m_intSize >= 32) {
                    m_debugWords = Marshal.ReadInt32(m_baseAddress, 7 * 4);
                }
                return m_debugWords;
            }
        }

        /// <summary>
        /// Pointer to base address of profile section of memory-mapped region holding this RawScan.
        /// </summary>
        public IntPtr ProfileSection
        {
            get
            {
                return m_profileSection;
            }
        }

        /// <summary>
        /// Pointer to base address of centroid section of memory-mapped region holding this RawScan.
        /// </summary>
        public IntPtr CentroidSection
        {
            get
            {
                return m_centroidSection;
            }
        }

        /// <summary>
        /// Pointer to base address of feature section of memory-mapped region holding this RawScan.
        /// </summary>
        public IntPtr FeatureSection
        {
            get
            {
                return m_featureSection;
            }
        }

        /// <summary>
        /// Pointer to base address of expansion section of memory-mapped region holding this RawScan.
        /// </summary>
        public IntPtr ExpansionSection
        {
            get
            {
                return m_expansionSection;
            }
        }

        /// <summary>
        /// Pointer to base address of noise section of memory-mapped region holding this RawScan.
        /// </summary>
        public IntPtr NoiseSection
        {
            get
            {
                return m_noiseSection;
            }
        }
        /// <summary>
        /// Pointer to base address of debug section of memory-mapped region holding this RawScan.
        /// </summary>
        public IntPtr DebugSection
        {
            get
            {
                return m_debugSection;
            }
        }
    }

    /// <summary>
    /// Per-scan settings.
    /// </summary>
    public class ScanHelper
    {
        /// <summary>
        /// Kinds of debug information to retain.
        /// </summary>
        internal enum KeepDebugKind
        {
            KeepDebugAll = 0,
            KeepDebugNone = 1
        };

        private KeepDebugKind m_keepDebug;
        private bool m_storeScanInRawFile;
        private int m_scanId;
        private double m_injectTime;
        private int    m_microscans;
        private double m_maxPossibleIntensity;

        public ScanHelper()
        {
            // By default debug info is dropped and scans are stored; the scan id stays -1 until
            // set.
            m_keepDebug = KeepDebugKind.KeepDebugNone;
            m_storeScanInRawFile = true;
            m_scanId = -1;
            m_microscans = 0;
            m_injectTime = 0.0;
            m_maxPossibleIntensity = 0.0;
        }

        internal KeepDebugKind KeepDebug
        {
            get {
                return m_keepDebug;
            }
            set {
                m_keepDebug = value;
            }
        }

        internal bool StoreScanInRawFile
        {
            get {
                return m_storeScanInRawFile;
            }
            set {
                m_storeScanInRawFile = value;
            }
        }

        internal int StoreScanInRawFileInt32
        {
            set {
                // Any nonzero value counts as true.
                m_storeScanInRawFile = (value != 0);
            }
        }

        public int Scan
        {
            get {
                return m_scanId;
            }
            set {
                m_scanId = value;
            }
        }

        public double InjectTime
        {
            get {
                return m_injectTime;
            }
            set {
                m_injectTime = value;
            }
        }

        public int Microscans
        {
            get {
                return m_microscans;
            }
            set {
                m_microscans = value;
            }
        }

        public double MaxPossibleIntensity
        {
            get {
                return m_maxPossibleIntensity;
            }
            set {
                m_maxPossibleIntensity = value;
            }
        }
    }
}
