// Stand-in for the scan description types of the suite's raw-file writer wrapper
// (Brimerel.Prometheus.IoWrapper), which wraps the instrument maker's raw-file library that can't be
// had here. Plain holders of what the library's FileIO code sets, written from those callers.

using System.Collections.Generic;

namespace Brimerel.Prometheus.IoWrapper
{
    /// <summary>
    /// A mass range from low to high.
    /// </summary>
    public class IwRange
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IwRange"/> class.
        /// </summary>
        /// <param name="low">The low end of the range.</param>
        /// <param name="high">The high end of the range.</param>
        public IwRange( double low, double high )
        {
            Low = low;
            High = high;
        }

        /// <summary>Gets the low end of the range.</summary>
        public double Low { get; private set; }

        /// <summary>Gets the high end of the range.</summary>
        public double High { get; private set; }
    }

    /// <summary>
    /// One reaction of an MS stage.
    /// </summary>
    public class IwMsReaction
    {
        public double PrecursorMass { get; set; }
        public double CollisionEnergy { get; set; }
        public bool CollisionEnergyValid { get; set; }
        public double IsolationWidth { get; set; }
        public double IsolationWidthOffset { get; set; }
        public ActivationType ActivationType { get; set; }
        public bool MultipleActivation { get; set; }
        public double FirstPrecursorMass { get; set; }
        public double LastPrecursorMass { get; set; }
        public bool PrecursorRangeIsValid { get; set; }
    }

    /// <summary>
    /// An MS stage: the reactions that lead to a scan.
    /// </summary>
    public class IwMsStage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IwMsStage"/> class.
        /// </summary>
        /// <param name="reactions">The reactions of the stage.</param>
        public IwMsStage( IEnumerable<IwMsReaction> reactions )
        {
            Reactions = new List<IwMsReaction>( reactions );
        }

        /// <summary>Gets the reactions of the stage.</summary>
        public IList<IwMsReaction> Reactions { get; private set; }
    }

    /// <summary>
    /// Describes one item of a header (status log, trailer, tune data).
    /// </summary>
    public class IwHeaderItem
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IwHeaderItem"/> class.
        /// </summary>
        public IwHeaderItem( string name, GenericDataTypes type, int precisionOrLength, bool scientific )
        {
            Name = name;
            DataType = type;
            PrecisionOrLength = precisionOrLength;
            Scientific = scientific;
        }

        public string Name { get; private set; }
        public GenericDataTypes DataType { get; private set; }
        public int PrecisionOrLength { get; private set; }
        public bool Scientific { get; private set; }
    }

    /// <summary>
    /// The index entry of a scan.
    /// </summary>
    public class IwScanStatistics
    {
        public double LowMass { get; set; }
        public double HighMass { get; set; }
        public int PacketType { get; set; }
        public int ScanEventNumber { get; set; }
        public int SegmentNumber { get; set; }
        public int PacketCount { get; set; }
        public int ScanNumber { get; set; }
        public int CycleNumber { get; set; }
        public double BasePeakIntensity { get; set; }
        public double BasePeakMass { get; set; }
        public double TIC { get; set; }
        public double StartTime { get; set; }
    }

    /// <summary>
    /// Builds the scan event of a scan.
    /// </summary>
    public class IwScanEventBuilder
    {
        #region Private Data
        private List<IwRange> m_massRanges = new List<IwRange>();
        private List<double> m_massCalibrators = new List<double>();
        private List<IwRange> m_sourceFragmentationMassRanges = new List<IwRange>();
        private List<double> m_sourceFragmentationValues = new List<double>();
        private List<IwMsStage> m_msStages = new List<IwMsStage>();
        #endregion

        public bool IsValid { get; set; }
        public int ScanTypeIndex { get; set; }
        public string Name { get; set; }
        public EventAccurateMass AccurateMass { get; set; }
        public PolarityType Polarity { get; set; }
        public ScanDataType ScanData { get; set; }
        public MSOrderType MSOrder { get; set; }
        public ScanModeType ScanMode { get; set; }
        public IonizationModeType IonizationMode { get; set; }
        public DetectorType Detector { get; set; }
        public double DetectorValue { get; set; }
        public MassAnalyzerType MassAnalyzer { get; set; }
        public SectorScanType SectorScan { get; set; }
        public FieldFreeRegionType FieldFreeRegion { get; set; }
        public SourceFragmentationValueType SourceFragmentationType { get; set; }
        public CompensationVoltageType CompensationVoltType { get; set; }
        public TriState Dependent { get; set; }
        public TriState SourceFragmentation { get; set; }
        public TriState TurboScan { get; set; }
        public TriState Corona { get; set; }
        public TriState Wideband { get; set; }
        public TriState Lock { get; set; }
        public TriState Ultra { get; set; }
        public TriState Enhanced { get; set; }
        public TriState MultiplePhotonDissociation { get; set; }
        public double MultiplePhotonDissociationValue { get; set; }
        public TriState ElectronCaptureDissociation { get; set; }
        public double ElectronCaptureDissociationValue { get; set; }
        public TriState PhotoIonization { get; set; }
        public TriState PulsedQDissociation { get; set; }
        public double PulsedQDissociationValue { get; set; }
        public TriState ElectronTransferDissociation { get; set; }
        public double ElectronTransferDissociationValue { get; set; }
        public TriState HigherEnergyCiD { get; set; }
        public double HigherEnergyCiDValue { get; set; }
        public TriState Multiplex { get; set; }
        public TriState ParamA { get; set; }
        public TriState ParamB { get; set; }
        public TriState ParamF { get; set; }
        public TriState ParamR { get; set; }
        public TriState ParamV { get; set; }
        public TriState SupplementalActivation { get; set; }
        public TriState MultiStateActivation { get; set; }
        public TriState CompensationVoltage { get; set; }

        /// <summary>Gets the mass ranges added so far.</summary>
        public IList<IwRange> MassRanges { get { return m_massRanges; } }

        /// <summary>Gets the number of mass ranges added so far.</summary>
        public int MassRangeCount { get { return m_massRanges.Count; } }

        /// <summary>Gets the mass calibrators added so far.</summary>
        public IList<double> MassCalibrators { get { return m_massCalibrators; } }

        /// <summary>Gets the source fragmentation mass ranges added so far.</summary>
        public IList<IwRange> SourceFragmentationMassRanges { get { return m_sourceFragmentationMassRanges; } }

        /// <summary>Gets the source fragmentation values added so far.</summary>
        public IList<double> SourceFragmentationValues { get { return m_sourceFragmentationValues; } }

        /// <summary>Gets the MS stages added so far.</summary>
        public IList<IwMsStage> MsStages { get { return m_msStages; } }

        public void AddMassRange( IwRange range )
        {
            m_massRanges.Add( range );
        }

        public void AddMassRanges( IwRange[] ranges )
        {
            m_massRanges.AddRange( ranges );
        }

        public void AddMassCalibrators( double[] calibrators )
        {
            m_massCalibrators.AddRange( calibrators );
        }

        public void AddSourceFragmentationMassRange( IwRange range )
        {
            m_sourceFragmentationMassRanges.Add( range );
        }

        public void AddSourceFragmentationValue( double value )
        {
            m_sourceFragmentationValues.Add( value );
        }

        public void AddMsStage( IwMsStage stage )
        {
            m_msStages.Add( stage );
        }
    }
}
