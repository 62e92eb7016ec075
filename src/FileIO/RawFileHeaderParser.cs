using System;
using System.Diagnostics;
using System.Globalization;

namespace Brimerel.Prometheus.FileIO
{
    /// <summary>
    /// Scans a RAW file information data block and produces a list of variables that contain this information.
    /// </summary>
    public class RawFileHeaderParser : AssignmentParser
    {
        /// <summary>
        /// The raw file name item, from which to get the raw file name.
        /// </summary>
        private Item m_rawFileName;

        /// <summary>
        /// The method file name item, from which to get the method file name.
        /// </summary>
        private Item m_methodFileName;

        /// <summary>
        /// The software revision item, from which to get the software revision.
        /// </summary>
        private Item m_softwareRevision;

        /// <summary>
        /// The hardware revision item, from which to get the hardware revision.
        /// </summary>
        private Item m_hardwareRevision;

        /// <summary>
        /// The serial number item, from which to get the serial number.
        /// </summary>
        private Item m_serialNumber;

        /// <summary>
        /// The instrument name item, from which to get the instrument name.
        /// </summary>
        private Item m_instrumentName;

        /// <summary>
        /// The instrument model item, from which to get the instrument model.
        /// </summary>
        private Item m_instrumentModel;

        /// <summary>
        /// The expected runtime item, from which the expected runtime is extracted.
        /// </summary>
        private Item m_expectedRuntime;

        /// <summary>
        /// The half width item, from which the expected half width is extracted.
        /// </summary>
        private Item m_halfPeakWidth;

        /// <summary>
        /// The start run initiated by item, from which it is extracted.
        /// </summary>
        private Item m_startRunInitiated;

        /// <summary>
        /// The sample name item, from which to get the sample name.
        /// </summary>
        private Item m_sampleName;

        /// <summary>
        /// The comment item, from which to get the technical comment of the file.
        /// </summary>
        private Item m_comment;

        /// <summary>
        /// The segment event count item.
        /// </summary>
        private Item m_segEventCount;

        /// <summary>
        /// This member contains the user instrument name, if set.
        /// </summary>
        private string m_userInstrumentName;

        /// <summary>
        /// Initializes a new instance of the RawFileHeaderParser class.
        /// </summary>
        public RawFileHeaderParser()
        {
            // Each item is registered under the key the scanned block uses for it.
            m_rawFileName = new Item( "" );
            this.m_items["RawFileName"] = m_rawFileName;
            m_methodFileName = new Item( "" );
            this.m_items["MethodFileName"] = m_methodFileName;
            m_softwareRevision = new Item( "" );
            this.m_items["SoftwareRevision"] = m_softwareRevision;
            m_hardwareRevision = new Item( "" );
            this.m_items["HardwareRevision"] = m_hardwareRevision;
            m_serialNumber = new Item( "" );
            this.m_items["SerialNumber"] = m_serialNumber;
            m_instrumentName = new Item( "" );
            this.m_items["InstrumentName"] = m_instrumentName;
            // InstrumentModel and StartRunInitiated start from null; the other text items start
            // from an empty string.
            m_instrumentModel = new Item( null );
            this.m_items["InstrumentModel"] = m_instrumentModel;
            m_sampleName = new Item( "" );
            this.m_items["SampleName"] = m_sampleName;
            m_comment = new Item( "" );
            this.m_items["Comment"] = m_comment;

            // optional ones
            m_expectedRuntime = new Item( -1.0 );
            // Scan does not require these four, so their construction values remain when the block
            // omits them: -1.0 run time, 0.5 half peak width, null start and empty segment counts.
            m_items["ExpectedRuntime"] = m_expectedRuntime;
            m_halfPeakWidth = new Item( 0.5 );
            m_items["HalfPeakWidth"] = m_halfPeakWidth;
            m_startRunInitiated = new Item( null );
            m_items["StartRunInitiated"] = m_startRunInitiated;
            m_segEventCount = new Item( "" );
            m_items["SegEventCount"] = m_segEventCount;
        }

        /// <summary>
        /// Scan the values of a raw file info data block.
        /// </summary>
        /// <param name="values">The data to scan.</param> 
        /// <returns>On error, it returns a non-null string that contains a detailed message.
        /// Otherwise, it shall be null.</returns>
        public string Scan( string values )
        {
            // Every scan drops a name set through InstrumentName, so the scanned name shows again.
            this.m_userInstrumentName = null;
            string retval = Scan( values, false );
            // These checks run only if the base scan succeeded, and in this order; only the first
            // missing key is reported. RawFileName, MethodFileName, InstrumentModel, SampleName
            // and Comment may be absent.
            if (retval == null && !m_softwareRevision.Assigned)
            {
                retval = "No \"SoftwareRevision\" was found in the instrument data initialization packet.";
            }
            if (retval == null && !m_hardwareRevision.Assigned)
            {
                retval = "No \"HardwareRevision\" was found in the instrument data initialization packet.";
            }
            if (retval == null && !m_serialNumber.Assigned)
            {
                retval = "No \"SerialNumber\" was found in the instrument data initialization packet.";
            }
            if (retval == null && !m_instrumentName.Assigned)
            {
                retval = "No \"InstrumentName\" was found in the instrument data initialization packet.";
            }
            return retval;
        }

        #region Standard interface methods

        /// <summary>
        /// Gets the raw file name.
        /// </summary>
        public string RawFileName
        {
            get
            {
                return m_rawFileName.StringValue;
            }
        }

        /// <summary>
        /// Gets the method file name.
        /// </summary>
        public string MethodFileName
        {
            get
            {
                return m_methodFileName.StringValue;
            }
        }

        /// <summary>
        /// Gets the software revision.
        /// </summary>
        public string SoftwareRevision
        {
            get
            {
                return m_softwareRevision.StringValue;
            }
        }

        /// <summary>
        /// Gets the hardware revision.
        /// </summary>
        public string HardwareRevision
        {
            get
            {
                return m_hardwareRevision.StringValue;
            }
        }

        /// <summary>
        /// Gets the serial number of the instrument.
        /// </summary>
        public string SerialNumber
        {
            get
            {
                return m_serialNumber.StringValue;
            }
        }

        /// <summary>
        /// Gets or sets the instrument name.
        /// </summary>
        /// <value>Set instrument name is returned if it was set, otherwise the instrument name from the file is returned.</value>
        public string InstrumentName
        {
            get
            {
                // Any non-null user name wins, even an empty one.
                return m_userInstrumentName ?? m_instrumentName.StringValue;
            }
            set
            {
                m_userInstrumentName = value;
            }
        }

        /// <summary>
        /// Gets the instrument model name.
        /// </summary>
        public string InstrumentModel
        {
            get
            {
                return m_instrumentModel.StringValue;
            }
        }

        /// <summary>
        /// Gets the expected total number of runtime.
        /// </summary>
        public double ExpectedRuntime
        {
            get
            {
                return m_expectedRuntime.DoubleValue;
            }
        }

        /// <summary>
        /// Gets the expected halfs peak width in min.
        /// </summary>
        public double HalfPeakWidth
        {
            get
            {
                return m_halfPeakWidth.DoubleValue;
            }
        }

        /// <summary>
        /// Gets the data of the analysis, when it was started.
        /// </summary>
        public string StartRunInitiated
        {
            get
            {
                return m_startRunInitiated.StringValue;
            }
        }

        /// <summary>
        /// Gets the sample name.
        /// </summary>
        public string SampleName
        {
            get
            {
                return m_sampleName.StringValue;
            }
        }

        /// <summary>
        /// Gets the technical comment string for the raw file.
        /// </summary>
        public string Comment
        {
            get
            {
                return m_comment.StringValue;
            }
        }

        /// <summary>
        /// Gets the number of events in each scan event segment.
        /// </summary>
        public int[] SegmentEventCount
        {
            get
            {
                // This holds comma-separated positive counts, so "3,2,4" gives {3, 2, 4}. An empty
                // string splits into one empty element and yields an empty array.
                string[] elements = this.m_segEventCount.StringValue.Split( new char[] { ',' } );
                int[] segEventCount = new int[elements.Length];

                for (int index = 0; index < elements.Length; index++)
                {
                    int value;
                    // NumberStyles.Integer allows surrounding whitespace and a sign, so " 3" is
                    // accepted. "-1" parses but fails the next check.
                    if (!int.TryParse( elements[index], NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out value ))
                    {
                        if (Debugger.IsAttached)
                        {
                            Debugger.Launch();
                        }
                        // One bad element empties the whole result instead of returning a partial
                        // list.
                        return new int[0];
                    }
                    // Zero and negative counts are rejected like non-numbers.
                    if (value <= 0)
                    {
                        if (Debugger.IsAttached)
                        {
                            Debugger.Launch();
                        }
                        return new int[0];
                    }
                    segEventCount[index] = value;
                }

                return segEventCount;
            }
        }

        #endregion
    }
}
