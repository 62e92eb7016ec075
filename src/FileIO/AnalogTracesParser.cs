using System;
using System.Globalization;

namespace Brimerel.Prometheus.FileIO
{
    /// <summary>
    /// Parser for scan information of analog (non-mass) traces.
    /// </summary>
    public class AnalogTracesParser : AssignmentParser
    {
        /// <summary>
        /// The scan-time item of the items.
        /// </summary>
        private AssignmentParser.Item m_time;

        /// <summary>
        /// The analog intensities items.
        /// </summary>
        private Item[] m_intensities;

        /// <summary>
        /// The object that handles the intensity array.
        /// </summary>
        private IntensityArray m_intensityArray;

        /// <summary>
        /// Initializes a new instance of the AnalogTracesParser class.
        /// </summary>
        public AnalogTracesParser()
        {
            // The scan time is registered under key "t". Until a scan assigns it, Time reports
            // null instead of this 0.0 default.
            m_time = new Item( 0.0 );
            m_items["t"] = m_time;
            // There are two analog channels. Keys are one-based while the array is zero-based, so
            // m_intensities[0] is "y1" and m_intensities[1] is "y2".
            m_intensities = new Item[2];
            m_intensityArray = new IntensityArray( this );

            for (int index = 0; index < m_intensities.Length; index++ )
            {
                Item intensity = new Item( 0.0 );
                m_intensities[index] = intensity;
                // Invariant formatting keeps the key text the same in every culture.
                m_items["y" + (index + 1).ToString( NumberFormatInfo.InvariantInfo )] = intensity;
            }
        }

        #region Standard interface methods

        /// <summary>
        /// Gets the scan time, if part of the information. This is <i>null</i> if not part of the information.
        /// </summary>
        public Nullable<double> Time
        {
            get
            {
                // Assigned tells a scanned 0.0 apart from the construction default of 0.0.
                if (m_time.Assigned)
                {
                    return m_time.DoubleValue;
                }

                return null;
            }
        }

        /// <summary>
        /// Gets the analog intensity array of this parser.
        /// </summary>
        public IntensityArray Intensities
        {
            get
            {
                return m_intensityArray;
            }
        }
        #endregion

        /// <summary>
        /// Scan the values of an analog traces string.
        /// </summary>
        /// <param name="analogTracesInformation">The string that encodes the values.</param>
        /// <returns>A string that contains an error message, if there was any.</returns>
        public string Scan( string analogTracesInformation )
        {
            return Scan( analogTracesInformation, false );
        }

        /// <summary>
        /// The intensity array class, used to have a this [] property.
        /// </summary>
        public class IntensityArray
        {
            /// <summary>
            /// The parent parser, which contains the collection of intensities.
            /// </summary>
            private AnalogTracesParser m_parent;

            /// <summary>
            /// Initializes a new instance of the IntensityArray class.
            /// </summary>
            /// <param name="parent">The parser, in which is contained the collection.</param>
            internal IntensityArray( AnalogTracesParser parent )
            {
                m_parent = parent;
            }

            /// <summary>
            /// Gets the double intensity value at index.
            /// </summary>
            /// <param name="index">The zero based intensity index.</param>
            /// <returns>The value at the specified index. Null if the value was not assigned, unknown or invalid.</returns>
            public Nullable<double> this[int index]
            {
                get
                {
                    // The parent's items are read on every call, so the indexer always shows the
                    // latest scan.
                    Item[] intensities = m_parent.m_intensities;
                    // An index outside 0..1 yields null instead of throwing, the same answer as
                    // for an unassigned channel.
                    if (index < 0 || index >= intensities.Length)
                    {
                        return null;
                    }

                    if (!intensities[index].Assigned)
                    {
                        return null;
                    }

                    return intensities[index].DoubleValue;
                }
            }
        }
    }
}
