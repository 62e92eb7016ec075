using System;
using System.Text;
using Brimerel.Prometheus.IO;

namespace Brimerel.Prometheus.Cmd
{
    /// <summary>
    /// Prometheus Command class
    /// </summary>
    /// <remarks>
    /// Each command carries a unique ID and, while debug messages are collected, a creation time
    /// stamp derived from the performance counter.
    /// </remarks>
    public abstract class Command
    {
        /// <summary>
        /// Base constructor sets source thread, sets time and assigns unique ID
        /// </summary>
        public Command()
        {
            // The time stamp and source thread are captured only while debug messages are
            // collected. Otherwise CreationTime stays 0, Time reads as DateTime.MinValue, and the
            // null source thread makes DebugFire print nothing.
            if (DebugMsg.Collecting)
            {
                m_creationTime = GetNow();
                m_sourceThread = System.Threading.Thread.CurrentThread;
            }
            else
            {
                m_creationTime = 0;
                m_sourceThread = null;
            }
            m_id = GetNewId();
        }

        /// <summary>
        /// Fire the command
        /// </summary>
        public abstract void Fire();

        /// <summary>
        /// Command was revealed by a communication medium (network interface)
        /// </summary>
        public abstract void Revealed();

        /// <summary>
        /// Console debug representation.
        /// </summary>
        public virtual void DebugFire()
        {
            if (null != m_sourceThread)
            {
                // Compose debugging message
                StringBuilder sb = new StringBuilder(256);
                long c = GetNow();
                c -= m_creationTime;
                // Both stamps are in 100 ns calendar ticks, so dividing by 10,000 gives
                // milliseconds. Example: 25,000,000 ticks is 2,500 ms, which is printed as ">999".
                c /= TimeSpan.TicksPerMillisecond;
                sb.Append(this.Time.ToLocalTime().ToString("HH':'mm':'ss.fffzzz("));
                // The elapsed field is padded to four characters: 0 prints "   0" and 42 prints "
                // +42".
                string timediff = c > 999 ? ">999" : (c == 0 ? "0" : "+" + c);
                sb.Append(timediff.PadLeft(4));
                sb.Append(") ");
                sb.Append(System.Diagnostics.Process.GetCurrentProcess().Id);
                sb.Append(": Firing ");
                sb.Append(DebugDescription);
                sb.Append(" from [");
                sb.Append(m_sourceThread.Name);
                sb.Append(", ");
                sb.Append(m_sourceThread.ManagedThreadId);
                sb.Append("] in [");
                sb.Append(System.Threading.Thread.CurrentThread.Name);
                sb.Append(", ");
                sb.Append(System.Threading.Thread.CurrentThread.ManagedThreadId);
                sb.Append("]");
                DebugMsg.Msg(sb.ToString());
            }
        }

        /// <summary>
        /// Debugging representation
        /// </summary>
        public abstract string DebugDescription { get; }


        #region Private Members

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern short QueryPerformanceCounter(ref long x);

        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        private static extern short QueryPerformanceFrequency(ref long x);

        #endregion Private Members

        #region Public Members Accessors

        /// <summary>
        /// Command ID
        /// </summary>
        public ulong Id
        {
            get { return m_id; }
            // Subclasses may overwrite the ID, and uniqueness then rests on them rather than on
            // GetNewId.
            protected set { m_id = value; }
        }

        /// <summary>
        /// Creation time
        /// </summary>
        public long CreationTime
        {
            get { return m_creationTime; }
            protected set { m_creationTime = value; }
        }

        /// <summary>
        /// Creation time
        /// </summary>
        public System.DateTime Time
        {
            // m_creationTime is in DateTime ticks because GetNow is anchored to
            // DateTime.UtcNow.Ticks, so it can be wrapped as a UTC DateTime directly.
            get { return new DateTime(m_creationTime, System.DateTimeKind.Utc); }
        }

        #endregion Public Members Accessors 

        #region Time Handling

        /// <summary>
        /// Calculates a factor to map performance counter ticks to calendar ticks
        /// </summary>
        private static long InitializePerformanceTimer()
        {
            long freq = 0;
            QueryPerformanceFrequency(ref freq);
            // This runs from the static initializer of m_performanceFrequency.
            // m_shiftPerformanceStart, m_multiplier and m_divider are declared later without
            // initializers, so the values written here survive; giving those fields initializers
            // would reset them to zero after this call.
            QueryPerformanceCounter(ref m_shiftPerformanceStart);

            m_divider = freq;
            m_multiplier = WinFileTimeIntervalResolution;
            // Cancels common factors of the calendar-tick to counter-tick ratio so the product in
            // GetNow stays small. Example: a frequency of 3,000,000 gives multiplier 10 and
            // divider 3, so 4,500,000 counts become 15,000,000 calendar ticks, which is 1.5 s.
            foreach (int divisor in new int[] { 2, 3, 5 })
            {
                while (m_divider % divisor == 0 && m_multiplier % divisor == 0)
                {
                    m_multiplier /= divisor;
                    m_divider /= divisor;
                }
            }

            return freq;
        }

        /// <summary>
        /// Returns the current time as proper time tick table time stamp
        /// </summary>
        /// <remarks>
        /// This function extrapolates the current time stamp from the performance counter
        /// relative to the last calibration point.
        /// <para/>
        /// Every DriftResynchronization seconds (see class Command constants),
        /// the calibration point is reset to the system clock. This way, drifts in the
        /// clock source are eliminated and no substantial artifacts are notable.
        /// </remarks>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public static long GetNow()
        {
            // The method is synchronized on the type, so another GetNow caller never sees the
            // shift fields half-updated by a recalibration.
            long cap = 0;
            QueryPerformanceCounter(ref cap);
            // m_recalibrationTimeout starts at long.MinValue, so the first call always takes this
            // branch and sets m_shiftDateStart before any extrapolation uses it.
            if (cap > m_recalibrationTimeout)
            {
                // Timeout exceeded. We need to recalibrate:
                m_shiftPerformanceStart = cap;
                m_shiftDateStart = System.DateTime.UtcNow.Ticks;
                // The next resynchronization is DriftResynchronization seconds of counter time
                // ahead, e.g. 180 × 3,000,000 = 540,000,000 counts.
                m_recalibrationTimeout = cap + DriftResynchronization * m_performanceFrequency;

                // On a resynchronization the result is the wall clock itself, so consecutive
                // results can step forward or back by whatever drift had built up.
                return m_shiftDateStart;
            }

            cap -= m_shiftPerformanceStart;
            // Multiplying before dividing keeps the precision the integer division would otherwise
            // drop.
            cap *= m_multiplier;
            cap /= m_divider;

            return cap + m_shiftDateStart;
        }

        /// <summary>
        /// Return a guaranteed unique NEW identification
        /// </summary>
        /// <returns>A new id</returns>
        public static ulong GetNewId()
        {
            lock (m_idLock)
            {
                // Pre-increment under the lock, so the first ID is 1 and no two callers get the
                // same value.
                return ++m_idCounter;
            }
        }

        /// <summary>
        /// Calendar ticks per second
        /// </summary>
        private const long WinFileTimeIntervalResolution = 10000000;
        /// <summary>
        /// Interval (seconds) after which the precise timer synchronizes with the normal timer
        /// </summary>
        private const long DriftResynchronization = 180;
        /// <summary>
        /// Unique identification counter
        /// </summary>
        private static ulong m_idCounter = 0;
        /// <summary>
        /// When does the precise timer synchronize with the normal timer?
        /// </summary>
        private static long m_recalibrationTimeout = long.MinValue;
        /// <summary>
        /// Performance counter frequency
        /// </summary>
        private static long m_performanceFrequency = InitializePerformanceTimer();
        /// <summary>
        /// Performance counter schift
        /// </summary>
        private static long m_shiftPerformanceStart;
        /// <summary>
        /// Date time schift
        /// </summary>
        private static long m_shiftDateStart;
        /// <summary>
        /// Time counter calibration factor
        /// </summary>
        private static long m_multiplier;
        /// <summary>
        /// Time counter calibration factor
        /// </summary>
        private static long m_divider;
        /// <summary>
        /// Lock for ID access
        /// </summary>
        private static object m_idLock = new object();

        #endregion Time Handling

        #region Members

        ///<summary>Unique and monotonic command positive ID</summary>
        private ulong m_id;
        ///<summary>Creation time</summary>
        private long m_creationTime;
        ///<summary>Thread in which the command was constructed</summary>
        private System.Threading.Thread m_sourceThread;

        #endregion Members
    }

    /// <summary>
    /// Debugging toolkit.
    /// <para />
    /// Contains debugging message service and important other tools which do
    /// not improve code visibility.
    /// </summary>
    public static class DebugMsg
    {
        /// <summary>Representation of the Debug Log</summary>
        private static DebugMsgBase m_base = new DebugMsgBase("Debug", false);

        /// <summary>Internal collecting flag</summary>
        public static bool Collecting { get { return m_base.Collecting; } }

        /// <summary>Send message</summary>
        public static void Msg(string msg, bool force)
        {
            m_base.Msg(msg, force);
        }

        /// <summary>Send message to Log, conditionally</summary>
        public static void Msg(string msg)
        {
            // This overload always forwards with force set to true.
            Msg(msg, true);
        }
    }

    /// <summary>
    /// A ServiceCommand provides a ready-to-use environment for execution
    /// </summary>
    public abstract class ServiceCommand : Command
    {
        #region Constructors

        /// <summary>
        /// Constructor for transmittable commands
        /// </summary>
        public ServiceCommand(Connection connection)
            : base()
        {
            m_connection = connection;
            // connection must not be null. The origin is read from it once here and is not
            // refreshed when Connection is reassigned later.
            m_origin = m_connection.Controller;
        }

        /// <summary>
        /// Constructor for local internal command
        /// </summary>
        public ServiceCommand(IOrigin origin)
            : base()
        {
            m_origin = origin;
            m_connection = null;
        }

        #endregion Constructors

        #region Public Methods And Accessors

        /// <summary>Instrument Controller IP connection or null</summary>
        public Connection Connection
        {
            get { return m_connection; }
            protected set { m_connection = value; }
        }

        /// <summary>The origin (enforcer base) may be an internal module or the Instrument device</summary>
        public IOrigin Origin
        {
            get { return m_origin; }
        }

        /// <summary>
        /// Standard codepage
        /// </summary>
        public static int Codepage { get { return 28605; } } // 28605 = ISO 8859-15 (Latin 9)

        /// <summary>
        /// Standard encoding
        /// </summary>
        public static System.Text.Encoding Encoding { get { return m_transferEncoding; } }


        /// <summary>
        /// Check whether the passed string can be encoded by the Encoding property.
        /// </summary>
        static public bool IsConformableText(string text)
        {
            if( text == null )
                return false;
            // Characters outside the code page do not survive the encode/decode round trip, so any
            // difference means the text cannot be represented. Null returns false and an empty
            // string returns true.
            byte[] bytes = ServiceCommand.Encoding.GetBytes(text);
            string decodedText = ServiceCommand.Encoding.GetString(bytes);
            return text == decodedText;
        }

        #endregion Public Methods And Accessors

        #region Core Implementation

        /// <summary>Instrument controller connection</summary>
        private Connection m_connection;
        /// <summary>Origin of the command</summary>
        private IOrigin m_origin;

        /// <summary>Standard encoding to use to transfer over which channel/protocol</summary>
        private static System.Text.Encoding m_transferEncoding = System.Text.Encoding.GetEncoding(ServiceCommand.Codepage);

        #endregion Core Implementation
    }
}
