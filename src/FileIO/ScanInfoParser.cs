/*
 * Turns a text scan-info record, copied out of a shared-memory chunk, into three results: a scan
 * event builder, scan statistics and a ScanHelper. The constructor registers one
 * AssignmentParser.Item per recognised key in the inherited m_items table. The key is either
 * plain, like "TIC", or indexed, like "PrecursorMass[3]" or "ScanWindowMass[0].low". The public
 * Scan overload copies the chunk's bytes, decodes them with the inherited m_encoder and creates
 * fresh result objects. It then hands them to the private overload, which runs the base parser
 * first and reads the Items only after that. The Items are instance fields that each parse
 * refills, so results are read from them, never from the string. The first error found is
 * returned, with later checks only filling in a message when none exists yet.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using Brimerel.Prometheus.Cmd;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.Data.SharedMemory;
using Brimerel.Prometheus.IoWrapper;
using Brimerel.Prometheus.Type;

namespace Brimerel.Prometheus.FileIO
{
    /// <summary>
    /// Parses scan info strings into scan events, scan statistics and scan helpers
    /// </summary>
    public class ScanInfoParser : AssignmentParser
    {
        /// <summary>
        /// Builds the lookup table the base parser fills. Each Item gets an initial value, plus,
        /// for enumerations, the text names accepted for each integer value. It is then stored in
        /// m_items under the key text that must appear in the scan-info string. Several values,
        /// such as AccurateMass, Activation, MassAnalyzer and the statistics and helper fields, are
        /// read in Scan without checking Assigned. For those, the initial value given here is what
        /// the result receives when the string omits the key.
        /// </summary>
        public ScanInfoParser()
            : base()
        {
            // AccurateMass is copied into the event without an Assigned check. So an absent key
            // yields Off, not an "Any" value as most other enum items would.
            m_accurateMass = new Item((int)EventAccurateMass.Off,
                           new EnumDescriptor("Internal", (int)EventAccurateMass.Internal),
                           new EnumDescriptor("External", (int)EventAccurateMass.External),
                           new EnumDescriptor("Off", (int)EventAccurateMass.Off));
            m_items["AccurateMass"] = m_accurateMass;
            m_polarity = new Item((int)PolarityType.PolarityAny,
                                          new EnumDescriptor("Negative", (int)PolarityType.PolarityNegative),
                                          new EnumDescriptor("Positive", (int)PolarityType.PolarityPositive),
                                          new EnumDescriptor("Any", (int)PolarityType.PolarityAny));
            m_items["Polarity"] = m_polarity;
            m_scanData = new Item((int)ScanDataType.Any,
                                          new EnumDescriptor("Centroid", (int)ScanDataType.Centroid),
                                          new EnumDescriptor("Profile", (int)ScanDataType.Profile),
                                          new EnumDescriptor("Any", (int)ScanDataType.Any));
            m_items["ScanData"] = m_scanData;
            // The name "MS" selects Ms1, while the higher orders use "MS2" to "MS10". A string
            // must use these exact names for the value to map to the intended MSOrderType.
            m_msOrder = new Item((int)MSOrderType.Any,
                                          new EnumDescriptor("MS", (int)MSOrderType.Ms1),
                                          new EnumDescriptor("MS2", (int)MSOrderType.Ms2),
                                          new EnumDescriptor("MS3", (int)MSOrderType.Ms3),
                                          new EnumDescriptor("MS4", (int)MSOrderType.Ms4),
                                          new EnumDescriptor("MS5", (int)MSOrderType.Ms5),
                                          new EnumDescriptor("MS6", (int)MSOrderType.Ms6),
                                          new EnumDescriptor("MS7", (int)MSOrderType.Ms7),
                                          new EnumDescriptor("MS8", (int)MSOrderType.Ms8),
                                          new EnumDescriptor("MS9", (int)MSOrderType.Ms9),
                                          new EnumDescriptor("MS10", (int)MSOrderType.Ms10),
                                          new EnumDescriptor("Any", (int)MSOrderType.Any));
            m_items["MSOrder"] = m_msOrder;
            m_dependent = new Item((int)TriState.Any,
                                          new EnumDescriptor("Off", (int)TriState.Off),
                                          new EnumDescriptor("On", (int)TriState.On),
                                          new EnumDescriptor("Any", (int)TriState.Any));
            m_items["Dependent"] = m_dependent;
            m_sourceFragmentation = new Item((int)TriState.Any,
                                          new EnumDescriptor("On", (int)TriState.On),
                                          new EnumDescriptor("Off", (int)TriState.Off),
                                          new EnumDescriptor("Any", (int)TriState.Any));
            m_items["SourceFragmentation"] = m_sourceFragmentation;
            // The accepted names differ from the enum member names. For example "NoValue" maps to
            // NotValid, "Ramp" to Ramps and "SIM" to SimRanges. The same pattern is used for
            // CompensationVoltageType further down.
            m_sourceFragmentationType = new Item((int)SourceFragmentationValueType.Any,
                                          new EnumDescriptor("NoValue", (int)SourceFragmentationValueType.NotValid),
                                          new EnumDescriptor("SingleValue", (int)SourceFragmentationValueType.SingleValue),
                                          new EnumDescriptor("Ramp", (int)SourceFragmentationValueType.Ramps),
                                          new EnumDescriptor("SIM", (int)SourceFragmentationValueType.SimRanges),
                                          new EnumDescriptor("Any", (int)SourceFragmentationValueType.Any));
            m_items["SourceFragmentationType"] = m_sourceFragmentationType;
            m_scanMode = new Item((int)ScanModeType.Any,
                                          new EnumDescriptor("Full", (int)ScanModeType.Full),
                                          new EnumDescriptor("Zoom", (int)ScanModeType.Zoom),
                                          new EnumDescriptor("SIM", (int)ScanModeType.Sim),
                                          new EnumDescriptor("SRM", (int)ScanModeType.Srm),
                                          new EnumDescriptor("CRM", (int)ScanModeType.Crm),
                                          new EnumDescriptor("Q1MS", (int)ScanModeType.Q1Ms),
                                          new EnumDescriptor("Q3MS", (int)ScanModeType.Q3Ms),
                                          new EnumDescriptor("Any", (int)ScanModeType.Any));
            m_items["ScanMode"] = m_scanMode;
            m_turboScan = new Item((int)TriState.Any,
                                          new EnumDescriptor("On", (int)TriState.On),
                                          new EnumDescriptor("Off", (int)TriState.Off),
                                          new EnumDescriptor("Any", (int)TriState.Any));
            m_items["TurboScan"] = m_turboScan;
            m_ionizationMode = new Item((int)IonizationModeType.Any,
                                          new EnumDescriptor("ElectronImpact", (int)IonizationModeType.Ei),
                                          new EnumDescriptor("ChemicalIonization", (int)IonizationModeType.Ci),
                                          new EnumDescriptor("FastAtomBombardment", (int)IonizationModeType.Fab),
                                          new EnumDescriptor("ElectroSpray", (int)IonizationModeType.Esi),
                                          new EnumDescriptor("AtmosphericPressureChemicalIonization", (int)IonizationModeType.Apci),
                                          new EnumDescriptor("NanoSpray", (int)IonizationModeType.Nsi),
                                          new EnumDescriptor("BrimerelSpray", (int)IonizationModeType.Tsp),
                                          new EnumDescriptor("FieldDesorption", (int)IonizationModeType.Fd),
                                          new EnumDescriptor("MatrixAssistedLaserDesorptionIonization", (int)IonizationModeType.Maldi),
                                          new EnumDescriptor("GlowDischarge", (int)IonizationModeType.Gd),
                                          new EnumDescriptor("Any", (int)IonizationModeType.Any),
                                          new EnumDescriptor("PaperSprayIonization", (int)IonizationModeType.Psi));
            m_items["IonizationMode"] = m_ionizationMode;
            m_corona = new Item((int)TriState.Any,
                                          new EnumDescriptor("On", (int)TriState.On),
                                          new EnumDescriptor("Off", (int)TriState.Off),
                                          new EnumDescriptor("Any", (int)TriState.Any));
            m_items["Corona"] = m_corona;
            m_detector = new Item((int)DetectorType.Any,
                                          new EnumDescriptor("Valid", (int)DetectorType.Valid),
                                          new EnumDescriptor("NotValid", (int)DetectorType.NotValid),
                                          new EnumDescriptor("Any", (int)DetectorType.Any));
            m_items["Detector"] = m_detector;
            // Plain numeric items like this one carry no EnumDescriptor list; the initial 0.0 is
            // only used when Scan reads it without an Assigned check.
            m_detectorValue = new Item(0.0);
            m_items["DetectorValue"] = m_detectorValue;
            // Starts at -1, which Scan treats as "no segment and no scan event". Any other value
            // is decoded as a packed segment/event pair rather than copied to the event's
            // ScanTypeIndex.
            m_scanTypeIndex = new Item(-1);
            m_items["ScanTypeIndex"] = m_scanTypeIndex;
            m_wideband = new Item((int)TriState.Any,
                                          new EnumDescriptor("Off", (int)TriState.Off),
                                          new EnumDescriptor("On", (int)TriState.On),
                                          new EnumDescriptor("Any", (int)TriState.Any));
            m_items["Wideband"] = m_wideband;
            m_massAnalyzer = new Item((int)MassAnalyzerType.MassAnalyzerAny,
                                          new EnumDescriptor("MassAnalyzerITMS", (int)MassAnalyzerType.MassAnalyzerItms),
                                          new EnumDescriptor("MassAnalyzerTQMS", (int)MassAnalyzerType.MassAnalyzerTqms),
                                          new EnumDescriptor("MassAnalyzerSQMS", (int)MassAnalyzerType.MassAnalyzerSqms),
                                          new EnumDescriptor("MassAnalyzerTOFMS", (int)MassAnalyzerType.MassAnalyzerTofms),
                                          new EnumDescriptor("MassAnalyzerFTMS", (int)MassAnalyzerType.MassAnalyzerFtms),
                                          new EnumDescriptor("MassAnalyzerSector", (int)MassAnalyzerType.MassAnalyzerSector),
                                          new EnumDescriptor("Any", (int)MassAnalyzerType.MassAnalyzerAny));
            m_items["MassAnalyzer"] = m_massAnalyzer;
            m_sectorScan = new Item((int)SectorScanType.SectorAny,
                                          new EnumDescriptor("SectorBSCAN", (int)SectorScanType.SectorBScan),
                                          new EnumDescriptor("SectorESCAN", (int)SectorScanType.SectorEScan),
                                          new EnumDescriptor("Any", (int)SectorScanType.SectorAny));
            m_items["SectorScan"] = m_sectorScan;
            m_lock = new Item((int)TriState.Any,
                                          new EnumDescriptor("On", (int)TriState.On),
                                          new EnumDescriptor("Off", (int)TriState.Off),
                                          new EnumDescriptor("Any", (int)TriState.Any));
            m_items["Lock"] = m_lock;
            m_fieldFreeRegion = new Item((int)FieldFreeRegionType.FieldFreeRegionAny,
                                          new EnumDescriptor("FieldFreeRegion1", (int)FieldFreeRegionType.FieldFreeRegion1),
                                          new EnumDescriptor("FieldFreeRegion2", (int)FieldFreeRegionType.FieldFreeRegion2),
                                          new EnumDescriptor("Any", (int)FieldFreeRegionType.FieldFreeRegionAny));
            m_items["FieldFreeRegion"] = m_fieldFreeRegion;
            m_ultra = new Item((int)TriState.Any,
                                          new EnumDescriptor("On", (int)TriState.On),
                                          new EnumDescriptor("Off", (int)TriState.Off),
                                          new EnumDescriptor("Any", (int)TriState.Any));
            m_items["Ultra"] = m_ultra;
            m_enhanced = new Item((int)TriState.Any,
                                          new EnumDescriptor("On", (int)TriState.On),
                                          new EnumDescriptor("Off", (int)TriState.Off),
                                          new EnumDescriptor("Any", (int)TriState.Any));
            m_items["Enhanced"] = m_enhanced;
            m_multiplePhotonDissociation = new Item((int)TriState.Any,
                                          new EnumDescriptor("On", (int)TriState.On),
                                          new EnumDescriptor("Off", (int)TriState.Off),
                                          new EnumDescriptor("Any", (int)TriState.Any));
            m_items["MultiplePhotonDissociation"] = m_multiplePhotonDissociation;
            m_multiplePhotonDissociationValue = new Item(0.0);
            m_items["MultiplePhotonDissociationValue"] = m_multiplePhotonDissociationValue;
            m_electronCaptureDissociation = new Item((int)TriState.Any,
                                          new EnumDescriptor("On", (int)TriState.On),
                                          new EnumDescriptor("Off", (int)TriState.Off),
                                          new EnumDescriptor("Any", (int)TriState.Any));
            m_items["ElectronCaptureDissociation"] = m_electronCaptureDissociation;
            m_electronCaptureDissociationValue = new Item(0.0);
            m_items["ElectronCaptureDissociationValue"] = m_electronCaptureDissociationValue;
            m_photoIonization = new Item((int)TriState.Any,
                                          new EnumDescriptor("On", (int)TriState.On),
                                          new EnumDescriptor("Off", (int)TriState.Off),
                                          new EnumDescriptor("Any", (int)TriState.Any));
            m_items["PhotoIonization"] = m_photoIonization;
            m_pulsedQDissociation = new Item((int)TriState.Any,
                                          new EnumDescriptor("On", (int)TriState.On),
                                          new EnumDescriptor("Off", (int)TriState.Off),
                                          new EnumDescriptor("Any", (int)TriState.Any));
            m_items["PulsedQDissociation"] = m_pulsedQDissociation;
            m_pulsedQDissociationValue = new Item(0.0);
            m_items["PulsedQDissociationValue"] = m_pulsedQDissociationValue;
            m_electronTransferDissociation = new Item((int)TriState.Any,
                                          new EnumDescriptor("On", (int)TriState.On),
                                          new EnumDescriptor("Off", (int)TriState.Off),
                                          new EnumDescriptor("Any", (int)TriState.Any));
            m_items["ElectronTransferDissociation"] = m_electronTransferDissociation;
            m_electronTransferDissociationValue = new Item(0.0);
            m_items["ElectronTransferDissociationValue"] = m_electronTransferDissociationValue;
            m_higherEnergyCiD = new Item((int)TriState.Any,
                                          new EnumDescriptor("On", (int)TriState.On),
                                          new EnumDescriptor("Off", (int)TriState.Off),
                                          new EnumDescriptor("Any", (int)TriState.Any));
            m_items["HigherEnergyCiD"] = m_higherEnergyCiD;
            m_higherEnergyCiDValue = new Item(0.0);
            m_items["HigherEnergyCiDValue"] = m_higherEnergyCiDValue;
            m_multiplex = new Item((int)TriState.Any,
                                          new EnumDescriptor("Off", (int)TriState.Off),
                                          new EnumDescriptor("On", (int)TriState.On),
                                          new EnumDescriptor("Any", (int)TriState.Any));
            m_items["Multiplex"] = m_multiplex;
            m_param_A = new Item((int)TriState.Any,
                                          new EnumDescriptor("Off", (int)TriState.Off),
                                          new EnumDescriptor("On", (int)TriState.On),
                                          new EnumDescriptor("Any", (int)TriState.Any));
            m_items["Param_A"] = m_param_A;
            m_param_B = new Item((int)TriState.Any,
                                          new EnumDescriptor("Off", (int)TriState.Off),
                                          new EnumDescriptor("On", (int)TriState.On),
                                          new EnumDescriptor("Any", (int)TriState.Any));
            m_items["Param_B"] = m_param_B;
            m_param_F = new Item((int)TriState.Any,
                                          new EnumDescriptor("Off", (int)TriState.Off),
                                          new EnumDescriptor("On", (int)TriState.On),
                                          new EnumDescriptor("Any", (int)TriState.Any));
            m_items["Param_F"] = m_param_F;
            m_param_R = new Item((int)TriState.Any,
                                          new EnumDescriptor("Off", (int)TriState.Off),
                                          new EnumDescriptor("On", (int)TriState.On),
                                          new EnumDescriptor("Any", (int)TriState.Any));
            m_items["Param_R"] = m_param_R;
            m_param_V = new Item((int)TriState.Any,
                                          new EnumDescriptor("Off", (int)TriState.Off),
                                          new EnumDescriptor("On", (int)TriState.On),
                                          new EnumDescriptor("Any", (int)TriState.Any));
            m_items["Param_V"] = m_param_V;
            m_supplementalActivation = new Item((int)TriState.Any,
                                          new EnumDescriptor("Off", (int)TriState.Off),
                                          new EnumDescriptor("On", (int)TriState.On),
                                          new EnumDescriptor("Any", (int)TriState.Any));
            m_items["SupplementalActivation"] = m_supplementalActivation;
            m_multiStateActivation = new Item((int)TriState.Any,
                                          new EnumDescriptor("Off", (int)TriState.Off),
                                          new EnumDescriptor("On", (int)TriState.On),
                                          new EnumDescriptor("Any", (int)TriState.Any));
            m_items["MultiStateActivation"] = m_multiStateActivation;
            m_compensationVoltage = new Item((int)TriState.Any,
                                          new EnumDescriptor("On", (int)TriState.On),
                                          new EnumDescriptor("Off", (int)TriState.Off),
                                          new EnumDescriptor("Any", (int)TriState.Any));
            m_items["CompensationVoltage"] = m_compensationVoltage;
            m_compensationVoltageType = new Item((int)CompensationVoltageType.CvAny,
                                          new EnumDescriptor("NoValue", (int)CompensationVoltageType.CvNotValid),
                                          new EnumDescriptor("SingleValue", (int)CompensationVoltageType.CvSingleValue),
                                          new EnumDescriptor("Ramp", (int)CompensationVoltageType.CvRamps),
                                          new EnumDescriptor("SIM", (int)CompensationVoltageType.CvSimRanges),
                                          new EnumDescriptor("Any", (int)CompensationVoltageType.CvAny));
            m_items["CompensationVoltageType"] = m_compensationVoltageType;
            // Name is the only string-valued item; Scan copies it to the event only when the key
            // was present.
            m_name = new Item("");
            m_items["Name"] = m_name;
            // Every indexed key family has exactly twelve slots, so only indices 0 to 11 are
            // registered in m_items. Scan later uses only a leading run of assigned slots from
            // each array, stopping at the first gap.
            m_massCalibrator = new Item[12];
            m_sourceFragmentationMassLow = new Item[12];
            m_sourceFragmentationMassHigh = new Item[12];
            m_sourceFragmentationInfo = new Item[12];
            m_precursorMass = new Item[12];
            m_collisionEnergy = new Item[12];
            m_isolationWidth = new Item[12];
            m_isolationOffset = new Item[12];
            m_activation = new Item[12];
            m_isMultipleActivation = new Item[12];
            m_firstPrecursorMass = new Item[12];
            m_lastPrecursorMass = new Item[12];
            m_scanWindowMassLow = new Item[12];
            m_scanWindowMassHigh = new Item[12];
            // The four source-fragmentation and calibrator arrays share one loop because all were
            // allocated with the same length of 12.
            for (int idx = 0; idx < m_massCalibrator.Length; idx++)
            {
                m_massCalibrator[idx] = new Item(0.0);
                m_items["MassCalibrator[" + idx + "]"] = m_massCalibrator[idx];
                m_sourceFragmentationMassLow[idx] = new Item(0.0);
                // A mass range is split into two separate keys with ".low" and ".high" suffixes.
                // Scan only counts a range when both halves are assigned.
                m_items["SourceFragmentationMass[" + idx + "].low"] = m_sourceFragmentationMassLow[idx];
                m_sourceFragmentationMassHigh[idx] = new Item(0.0);
                m_items["SourceFragmentationMass[" + idx + "].high"] = m_sourceFragmentationMassHigh[idx];
                m_sourceFragmentationInfo[idx] = new Item(0.0);
                m_items["SourceFragmentationInfo[" + idx + "]"] = m_sourceFragmentationInfo[idx];
            }
            // These eight per-index arrays together describe one MS reaction per index. Scan
            // treats an index as present when any one of the eight is assigned.
            for (int idx = 0; idx < m_precursorMass.Length; idx++)
            {
                m_precursorMass[idx] = new Item(0.0);
                m_items["PrecursorMass[" + idx + "]"] = m_precursorMass[idx];
                m_collisionEnergy[idx] = new Item(0.0);
                m_items["CollisionEnergy[" + idx + "]"] = m_collisionEnergy[idx];
                m_isolationWidth[idx] = new Item(0.0);
                m_items["IsolationWidth[" + idx + "]"] = m_isolationWidth[idx];
                m_isolationOffset[idx] = new Item(0.0);
                m_items["IsolationOffset[" + idx + "]"] = m_isolationOffset[idx];
                // Activation starts at Any and is copied to each reaction without an Assigned
                // check. A reaction defined only by, say, its precursor mass therefore gets
                // ActivationType.Any.
                m_activation[idx] = new Item((int)ActivationType.Any,
                                                   new EnumDescriptor("CID", (int)ActivationType.Cid),
                                                   new EnumDescriptor("MPD", (int)ActivationType.Mpd),
                                                   new EnumDescriptor("ECD", (int)ActivationType.Ecd),
                                                   new EnumDescriptor("PQD", (int)ActivationType.Pqd),
                                                   new EnumDescriptor("ETD", (int)ActivationType.Etd),
                                                   new EnumDescriptor("HCD", (int)ActivationType.Hcd),
                                                   new EnumDescriptor("Any", (int)ActivationType.Any),
                                                   new EnumDescriptor("SAactivation", (int)ActivationType.Sa),
                                                   new EnumDescriptor("PTRactivation", (int)ActivationType.Ptr),
                                                   new EnumDescriptor("NETDactivation", (int)ActivationType.Netd),
                                                   new EnumDescriptor("NPTRactivation", (int)ActivationType.Nptr));
                m_items["Activation[" + idx + "]"] = m_activation[idx];
                // A two-value enumeration with "Off" as 0 and "On" as 1. Scan turns it into a bool
                // by comparing with zero.
                m_isMultipleActivation[idx] = new Item(0,
                                                   new EnumDescriptor("Off", 0),
                                                   new EnumDescriptor("On", 1));
                m_items["IsMultipleActivation[" + idx + "]"] = m_isMultipleActivation[idx];
                m_firstPrecursorMass[idx] = new Item(0.0);
                m_items["FirstPrecursorMass[" + idx + "]"] = m_firstPrecursorMass[idx];
                m_lastPrecursorMass[idx] = new Item(0.0);
                m_items["LastPrecursorMass[" + idx + "]"] = m_lastPrecursorMass[idx];
            }
            // Scan-window ranges use the same low/high key split as the source-fragmentation
            // ranges.
            for (int idx = 0; idx < m_scanWindowMassLow.Length; idx++)
            {
                m_scanWindowMassLow[idx] = new Item(0.0);
                m_items["ScanWindowMass[" + idx + "].low"] = m_scanWindowMassLow[idx];
                m_scanWindowMassHigh[idx] = new Item(0.0);
                m_items["ScanWindowMass[" + idx + "].high"] = m_scanWindowMassHigh[idx];
            }
            // BasePeakIntensity, BasePeakMass, TIC and StartTime are the four values Scan reports
            // as mandatory. They are copied to the statistics before that check, so missing ones
            // arrive as 0.0.
            m_basePeakIntensity = new Item(0.0);
            m_items["BasePeakIntensity"] = m_basePeakIntensity;
            m_basePeakMass = new Item(0.0);
            m_items["BasePeakMass"] = m_basePeakMass;
            m_tic = new Item(0.0);
            m_items["TIC"] = m_tic;
            m_startTime = new Item(0.0);
            m_items["StartTime"] = m_startTime;
            m_cycleNumber = new Item(0);
            m_items["CycleNumber"] = m_cycleNumber;
            // "True" and "False" are accepted as aliases mapping to the same values as "All" and
            // "None". With no key, the helper gets KeepDebugNone.
            m_keepDebug = new Item((int)ScanHelper.KeepDebugKind.KeepDebugNone,
                                          new EnumDescriptor("All", (int)ScanHelper.KeepDebugKind.KeepDebugAll),
                                          new EnumDescriptor("None", (int)ScanHelper.KeepDebugKind.KeepDebugNone),
                                          new EnumDescriptor("True", (int)ScanHelper.KeepDebugKind.KeepDebugAll),
                                          new EnumDescriptor("False", (int)ScanHelper.KeepDebugKind.KeepDebugNone));
            m_items["KeepDebug"] = m_keepDebug;
            // Unlike most items, this one starts at True, so a scan is marked for storage unless
            // the string says "False".
            m_storeScanInRawFile = new Item((int)Type.BooleanType.True,
                                          new EnumDescriptor("False", (int)Type.BooleanType.False),
                                          new EnumDescriptor("True", (int)Type.BooleanType.True));
            m_items["StoreScanInRawFile"] = m_storeScanInRawFile;
            // The key text here is "Scan", not "ScanId"; its value goes to ScanHelper.Scan and
            // stays -1 when absent.
            m_scanId = new Item(-1);
            m_items["Scan"] = m_scanId;
            m_microscans = new Item(0);
            m_items["Microscans"] = m_microscans;
            m_injectTime = new Item(0.0);
            m_items["InjectTime"] = m_injectTime;
            m_maxPossibleIntensity = new Item(0.0);
            m_items["MaxPossibleIntensity"] = m_maxPossibleIntensity;
        }

        //------------------------------------------------------------------------------
        /// <summary>
        /// Extracts the information from a Brimerel style scan info string.
        /// </summary>
        /// <returns>
        /// An error message, if any.
        /// </returns>
        //------------------------------------------------------------------------------
        string Scan(string values,
                    IwScanEventBuilder scanEvent,
                    IwScanStatistics scanIndex,
                    ScanHelper scanHelper)
        {
            // The string concatenation happens only when debug collection is on. The thread id is
            // logged because the same parser instance holds per-parse state in its fields.
            if (DebugMsg.Collecting)
                DebugMsg.Msg("In Thread " + System.Threading.Thread.CurrentThread.ManagedThreadId
                              + ". ScanInfo = " + values);
            // Runs the inherited parser over the text, which updates the Items registered in the
            // constructor. This must come before every read below, since all results are taken
            // from those Items. The returned text is an error message; later checks use ?? so they
            // only add their own message while this one is null.
            var badFormat = Scan(values, false);
            
            // Copied unconditionally, so the initial Off from the constructor applies when the key
            // is absent.
            scanEvent.AccurateMass = (EventAccurateMass)m_accurateMass.Int32Value;
            // From here on, most event properties are set only when their key appeared. Otherwise
            // the builder keeps the value it had on entry, such as the ones GetNewEvent sets.
            if (m_polarity.Assigned)
                scanEvent.Polarity = (PolarityType)m_polarity.Int32Value;
            if (m_scanData.Assigned)
                scanEvent.ScanData = (ScanDataType)m_scanData.Int32Value;
            if (m_msOrder.Assigned)
                scanEvent.MSOrder = (MSOrderType)m_msOrder.Int32Value;
            if (m_dependent.Assigned)
                scanEvent.Dependent = (TriState)m_dependent.Int32Value;
            if (m_sourceFragmentation.Assigned)
                scanEvent.SourceFragmentation = (TriState)m_sourceFragmentation.Int32Value;
            if (m_sourceFragmentationType.Assigned)
                scanEvent.SourceFragmentationType = (SourceFragmentationValueType)m_sourceFragmentationType.Int32Value;
            if (m_scanMode.Assigned)
                scanEvent.ScanMode = (ScanModeType)m_scanMode.Int32Value;
            if (m_turboScan.Assigned)
                scanEvent.TurboScan = (TriState)m_turboScan.Int32Value;
            if (m_ionizationMode.Assigned)
                scanEvent.IonizationMode = (IonizationModeType)m_ionizationMode.Int32Value;
            if (m_corona.Assigned)
                scanEvent.Corona = (TriState)m_corona.Int32Value;
            if (m_detector.Assigned)
                scanEvent.Detector = (DetectorType)m_detector.Int32Value;
            if (m_detectorValue.Assigned)
                scanEvent.DetectorValue = m_detectorValue.DoubleValue;
            // Scan type index is not relevant in Exactive
            scanEvent.ScanTypeIndex = -1;
            // The m_scanTypeIndex item is deliberately not copied to the event above. It is
            // decoded into statistics segment and event numbers further down.
            if (m_wideband.Assigned)
                scanEvent.Wideband = (TriState)m_wideband.Int32Value;
            if (m_massAnalyzer.Assigned)
                scanEvent.MassAnalyzer = (MassAnalyzerType)m_massAnalyzer.Int32Value;
            if (m_sectorScan.Assigned)
                scanEvent.SectorScan = (SectorScanType)m_sectorScan.Int32Value;
            if (m_lock.Assigned)
                scanEvent.Lock = (TriState)m_lock.Int32Value;
            if (m_fieldFreeRegion.Assigned)
                scanEvent.FieldFreeRegion = (FieldFreeRegionType)m_fieldFreeRegion.Int32Value;
            if (m_ultra.Assigned)
                scanEvent.Ultra = (TriState)m_ultra.Int32Value;
            if (m_enhanced.Assigned)
                scanEvent.Enhanced = (TriState)m_enhanced.Int32Value;
            if (m_multiplePhotonDissociation.Assigned)
                scanEvent.MultiplePhotonDissociation = (TriState)m_multiplePhotonDissociation.Int32Value;
            if (m_multiplePhotonDissociationValue.Assigned)
                scanEvent.MultiplePhotonDissociationValue = m_multiplePhotonDissociationValue.DoubleValue;
            if (m_electronCaptureDissociation.Assigned)
                scanEvent.ElectronCaptureDissociation = (TriState)m_electronCaptureDissociation.Int32Value;
            if (m_electronCaptureDissociationValue.Assigned)
                scanEvent.ElectronCaptureDissociationValue = m_electronCaptureDissociationValue.DoubleValue;
            if (m_photoIonization.Assigned)
                scanEvent.PhotoIonization = (TriState)m_photoIonization.Int32Value;
            if (m_pulsedQDissociation.Assigned)
                scanEvent.PulsedQDissociation = (TriState)m_pulsedQDissociation.Int32Value;
            if (m_pulsedQDissociationValue.Assigned)
                scanEvent.PulsedQDissociationValue = m_pulsedQDissociationValue.DoubleValue;
            if (m_electronTransferDissociation.Assigned)
                scanEvent.ElectronTransferDissociation = (TriState)m_electronTransferDissociation.Int32Value;
            if (m_electronTransferDissociationValue.Assigned)
                scanEvent.ElectronTransferDissociationValue = m_electronTransferDissociationValue.DoubleValue;
            if (m_higherEnergyCiD.Assigned)
                scanEvent.HigherEnergyCiD = (TriState)m_higherEnergyCiD.Int32Value;
            if (m_higherEnergyCiDValue.Assigned)
                scanEvent.HigherEnergyCiDValue = m_higherEnergyCiDValue.DoubleValue;
            if (m_multiplex.Assigned)
                scanEvent.Multiplex = (TriState)m_multiplex.Int32Value;
            if (m_param_A.Assigned)
                scanEvent.ParamA = (TriState)m_param_A.Int32Value;
            if (m_param_B.Assigned)
                scanEvent.ParamB = (TriState)m_param_B.Int32Value;
            if (m_param_F.Assigned)
                scanEvent.ParamF = (TriState)m_param_F.Int32Value;
            if (m_param_R.Assigned)
                scanEvent.ParamR = (TriState)m_param_R.Int32Value;
            if (m_param_V.Assigned)
                scanEvent.ParamV = (TriState)m_param_V.Int32Value;
            if (m_supplementalActivation.Assigned)
                scanEvent.SupplementalActivation = (TriState)m_supplementalActivation.Int32Value;
            if (m_multiStateActivation.Assigned)
                scanEvent.MultiStateActivation = (TriState)m_multiStateActivation.Int32Value;
            if (m_compensationVoltage.Assigned)
                scanEvent.CompensationVoltage = (TriState)m_compensationVoltage.Int32Value;
            if (m_compensationVoltageType.Assigned)
                scanEvent.CompensationVoltType = (CompensationVoltageType)m_compensationVoltageType.Int32Value;
            if (m_name.Assigned)
                scanEvent.Name = m_name.StringValue;

            // Counts the leading run of assigned calibrators. If slots 0, 1 and 3 are assigned,
            // the count is 2 and slot 3 is ignored because slot 2 breaks the run. With none
            // assigned, an empty array is still passed to AddMassCalibrators.
            int cnt = 0;
            for (int i = 0; i < m_massCalibrator.Length; i++)
            {
                if (!m_massCalibrator [i].Assigned)
                    break;
                cnt = i + 1;
            }
            double [] calibrators = new double[cnt];
            for (int i = 0; i < cnt; i++)
                calibrators[i] = m_massCalibrator[i].DoubleValue;
            scanEvent.AddMassCalibrators(calibrators);

            // A range is counted only when both its low and high keys are assigned. With only
            // "SourceFragmentationMass[0].low" present, the count is 0 and no range is added, even
            // if index 1 is complete.
            cnt = 0;
            for (int i = 0; i < m_sourceFragmentationMassLow.Length; i++)
            {
                if (!m_sourceFragmentationMassLow[i].Assigned || !m_sourceFragmentationMassHigh[i].Assigned)
                    break;
                cnt = i + 1;
            }
            for (int i = 0; i < cnt; i++)
                scanEvent.AddSourceFragmentationMassRange(
                    m_wrapper.CreateRange (m_sourceFragmentationMassLow[i].DoubleValue,
                            m_sourceFragmentationMassHigh[i].DoubleValue));

            // Same leading-run rule for single source-fragmentation values; each counted value is
            // added in index order.
            cnt = 0;
            for (int i = 0; i < m_sourceFragmentationInfo.Length; i++)
            {
                if (!m_sourceFragmentationInfo[i].Assigned)
                    break;
                cnt = i + 1;
            }
            for (int i = 0; i < cnt; i++)
                scanEvent.AddSourceFragmentationValue(m_sourceFragmentationInfo[i].DoubleValue);

            // An index ends the run only when none of its eight reaction fields is assigned. For
            // example, with just "CollisionEnergy[0]" and "PrecursorMass[1]", the count is 2. With
            // nothing at index 0 but "PrecursorMass[1]" set, the count is 0.
            cnt = 0;
            for (int i = 0; i < m_precursorMass.Length; i++)
            {
                if (   !m_precursorMass[i].Assigned && !m_collisionEnergy[i].Assigned
                    && !m_isolationWidth[i].Assigned && !m_isolationOffset[i].Assigned
                    && !m_activation[i].Assigned && !m_isMultipleActivation[i].Assigned
                    && !m_firstPrecursorMass [i].Assigned && ! m_lastPrecursorMass [i].Assigned
                )
                {
                    break;
                }
                cnt = i + 1;
            }

            // Builds one reaction per counted index; all of them are grouped into a single MS
            // stage, in index order.
            var msReactions = new List<IwMsReaction>(cnt);
            for (int i = 0; i < cnt; i++)
            {
                // Each reaction comes from the shared wrapper singleton; unassigned fields keep
                // whatever the wrapper's new reaction holds.
                var r = m_wrapper.CreateMsReaction();
                    
                if (m_precursorMass[i].Assigned)
                    r.PrecursorMass = m_precursorMass[i].DoubleValue;
                // The validity flag is set explicitly both ways. A consumer can then tell an
                // energy that is really 0.0 apart from one the string never gave.
                if (m_collisionEnergy[i].Assigned)
                {
                    r.CollisionEnergy = m_collisionEnergy[i].DoubleValue;
                    r.CollisionEnergyValid = true;
                }
                else
                    r.CollisionEnergyValid = false;
                if (m_isolationWidth[i].Assigned)
                    r.IsolationWidth = m_isolationWidth[i].DoubleValue;
                if (m_isolationOffset[i].Assigned)
                    r.IsolationWidthOffset = m_isolationOffset[i].DoubleValue;
                // No Assigned check: an unassigned activation contributes its initial Any value.
                r.ActivationType = (ActivationType)m_activation[i].Int32Value;
                if (m_isMultipleActivation[i].Assigned)
                    r.MultipleActivation = m_isMultipleActivation[i].Int32Value != 0;
                
                // A precursor range is accepted only when both ends are assigned, the first is
                // positive and the last is strictly larger. For example, 400 and 800 set both
                // masses and mark the range valid. 800 and 400, or 0 and 800, leave the masses
                // unset and mark it invalid.
                if (m_firstPrecursorMass [i].Assigned && m_lastPrecursorMass [i].Assigned)
                {
                    double first = m_firstPrecursorMass [i].DoubleValue;
                    double last = m_lastPrecursorMass [i].DoubleValue;
                    if (first > 0 && last > first)
                    {
                        r.FirstPrecursorMass = first;
                        r.LastPrecursorMass = last;
                        r.PrecursorRangeIsValid = true;
                    }
                    else
                    {
                        r.PrecursorRangeIsValid = false;
                    }
                }
                else
                {
                    r.PrecursorRangeIsValid = false;
                }
                msReactions.Add (r);
            }
            // Called even when no reaction was counted, so the event then receives a stage built
            // from an empty list.
            scanEvent.AddMsStage (m_wrapper.CreateMsStage (msReactions));

            // Scan windows use the same both-halves leading-run rule as the source-fragmentation
            // ranges, then are passed as one array.
            cnt = 0;
            for (int i = 0; i < m_scanWindowMassLow.Length; i++)
            {
                if (!m_scanWindowMassLow[i].Assigned || !m_scanWindowMassHigh[i].Assigned)
                    break;
                cnt = i + 1;
            }
            var ranges = new IwRange[cnt];
            for (int i = 0; i < cnt; i++)
                ranges[i] = m_wrapper.CreateRange(m_scanWindowMassLow[i].DoubleValue,
                                                  m_scanWindowMassHigh[i].DoubleValue);
            scanEvent.AddMassRanges(ranges);

            // Reads the value without an Assigned check. If the string has no MassAnalyzer key,
            // the initial MassAnalyzerAny is compared, which is not Ftms, so this message is
            // returned unless an earlier error is already set.
            if (m_massAnalyzer.Int32Value != (int)MassAnalyzerType.MassAnalyzerFtms)
                badFormat = badFormat ?? "The instrument claims not to be an FTMS.";

            // Statistics are copied regardless of assignment and validated only afterwards at the
            // mandatory-values check.
            scanIndex.BasePeakIntensity = m_basePeakIntensity.DoubleValue;
            scanIndex.BasePeakMass = m_basePeakMass.DoubleValue;
            scanIndex.TIC = m_tic.DoubleValue;
            scanIndex.StartTime = m_startTime.DoubleValue;
            // Decodes a packed index: subtract 0x10001, then the high 16 bits give the segment and
            // the low 16 bits the scan event. For example, 0x00020003 becomes 0x00010002, giving
            // segment 1 and event 2, so both parts come out one lower than they were packed. An
            // original -1, or 0x10000 which becomes -1 after subtracting, yields -1 for both.
            int key = m_scanTypeIndex.Int32Value;
            if (key != -1)
                key -= 0x10001;
            scanIndex.SegmentNumber = key == -1 ? -1 : key >> 16;
            scanIndex.ScanEventNumber = key == -1 ? -1 : key & 0xFFFF;
            // Cycle number is the only statistics field copied conditionally, so an absent key
            // leaves the value the statistics object had on entry.
            if (m_cycleNumber.Assigned)
                scanIndex.CycleNumber = m_cycleNumber.Int32Value;

            // Reports missing mandatory statistics only when neither the parser nor the FTMS check
            // produced a message. The four values have still been copied above, as 0.0 if absent.
            if (   !m_basePeakIntensity.Assigned || !m_basePeakMass.Assigned
                || !m_tic.Assigned || !m_startTime.Assigned)
            {
                badFormat = badFormat ??
                    "The values BasePeakIntensity, BasePeakMass, TIC, StartTime are mandatory.";
            }
            
            // Helper fields are copied unconditionally, so absent keys give the constructor's
            // initial values. These are KeepDebugNone, store-in-raw-file True, scan -1, zero
            // microscans, and 0.0 inject time and max intensity.
            scanHelper.KeepDebug = (ScanHelper.KeepDebugKind)m_keepDebug.Int32Value;
            scanHelper.StoreScanInRawFileInt32 = m_storeScanInRawFile.Int32Value;
            scanHelper.Scan = m_scanId.Int32Value;
            scanHelper.Microscans = m_microscans.Int32Value;
            scanHelper.InjectTime = m_injectTime.DoubleValue;
            scanHelper.MaxPossibleIntensity = m_maxPossibleIntensity.DoubleValue;

            // Returns the first message in the order parser error, FTMS check, mandatory values.
            // The result objects are filled even when a message is returned.
            return badFormat;
        }

        //------------------------------------------------------------------------------
        /// <summary>
        /// Creates a new, valid scan event with accurate mass switched off
        /// and no scan type index.
        /// </summary>
        //------------------------------------------------------------------------------
        public static IwScanEventBuilder GetNewEvent()
        {
            // Static, so it uses only the shared wrapper singleton and no parser state; the
            // returned builder is marked valid before any parsing.
            var result = m_wrapper.CreateScanEventBuilder();

            result.AccurateMass = EventAccurateMass.Off;
            result.ScanTypeIndex = -1;
            result.IsValid = true;

            return result;
        }

        //------------------------------------------------------------------------------
        /// <summary>
        /// Creates new scan statistics with all numbers set to -1.
        /// </summary>
        //------------------------------------------------------------------------------
        public static IwScanStatistics GetNewIndex()
        {
            // PacketCount and ScanNumber are never touched by Scan, so for results made here they
            // remain -1 after parsing.
            var result = m_wrapper.CreateScanStatistics();

            result.ScanEventNumber = -1;
            result.SegmentNumber = -1;
            result.PacketCount = -1;
            result.ScanNumber = -1;

            return result;
        }

        //------------------------------------------------------------------------------
        /// <summary>
        /// Extracts the information from a Brimerel style scan info string.
        /// </summary>
        /// <returns>
        /// An error message, if any.
        /// </returns>
        //------------------------------------------------------------------------------
        public string Scan(MemoryMappedFile shm,
                           ScanEventChunk chunk,
                           out IwScanEventBuilder scanEvent,
                           out IwScanStatistics scanIndex,
                           out ScanHelper scanHelper)
        {
            // The buffer length comes from LongSize while the copy count comes from IntSize.
            // Marshal.Copy reads that many bytes from the unmanaged address the chunk resolves
            // within the mapped file.
            var data = new byte[chunk.LongSize];
            System.Runtime.InteropServices.Marshal.Copy (chunk.DataAddress(shm),
                                                         data, 0, chunk.IntSize);

            // Fresh result objects per call mean outputs from different calls never share state;
            // only the parser's Items are reused between calls.
            scanEvent = GetNewEvent();
            scanIndex = GetNewIndex();
            scanHelper = new ScanHelper();

            // The whole buffer is decoded with the inherited encoder, and the text is parsed into
            // the three new objects, which are also returned through the out parameters.
            return Scan(m_encoder.GetString(data), scanEvent, scanIndex, scanHelper);
        }

        /// <summary>
        /// Each Item field is the same object stored in m_items under its key. The base parser
        /// updates them there and Scan reads them here, and every parse overwrites them.
        /// </summary>
        AssignmentParser.Item m_accurateMass;
        AssignmentParser.Item m_polarity;
        AssignmentParser.Item m_scanData;
        AssignmentParser.Item m_msOrder;
        AssignmentParser.Item m_dependent;
        AssignmentParser.Item m_sourceFragmentation;
        AssignmentParser.Item m_sourceFragmentationType;
        AssignmentParser.Item m_scanMode;
        AssignmentParser.Item m_turboScan;
        AssignmentParser.Item m_ionizationMode;
        AssignmentParser.Item m_corona;
        AssignmentParser.Item m_detector;
        AssignmentParser.Item m_detectorValue;
        AssignmentParser.Item m_scanTypeIndex;
        AssignmentParser.Item m_wideband;
        AssignmentParser.Item m_massAnalyzer;
        AssignmentParser.Item m_sectorScan;
        AssignmentParser.Item m_lock;
        AssignmentParser.Item m_fieldFreeRegion;
        AssignmentParser.Item m_ultra;
        AssignmentParser.Item m_enhanced;
        AssignmentParser.Item m_multiplePhotonDissociation;
        AssignmentParser.Item m_multiplePhotonDissociationValue;
        AssignmentParser.Item m_electronCaptureDissociation;
        AssignmentParser.Item m_electronCaptureDissociationValue;
        AssignmentParser.Item m_photoIonization;
        AssignmentParser.Item m_pulsedQDissociation;
        AssignmentParser.Item m_pulsedQDissociationValue;
        AssignmentParser.Item m_electronTransferDissociation;
        AssignmentParser.Item m_electronTransferDissociationValue;
        AssignmentParser.Item m_higherEnergyCiD;
        AssignmentParser.Item m_higherEnergyCiDValue;
        /// <summary>
        /// Indexed fields hold twelve Items each, one per registered index from 0 to 11.
        /// </summary>
        AssignmentParser.Item [] m_massCalibrator;
        AssignmentParser.Item [] m_sourceFragmentationMassLow;
        AssignmentParser.Item [] m_sourceFragmentationMassHigh;
        AssignmentParser.Item [] m_sourceFragmentationInfo;
        AssignmentParser.Item [] m_precursorMass;
        AssignmentParser.Item [] m_collisionEnergy;
        AssignmentParser.Item [] m_isolationWidth;
        AssignmentParser.Item [] m_isolationOffset;
        AssignmentParser.Item [] m_activation;
        AssignmentParser.Item [] m_isMultipleActivation;
        AssignmentParser.Item m_basePeakIntensity;
        AssignmentParser.Item m_basePeakMass;
        AssignmentParser.Item m_tic;
        AssignmentParser.Item m_startTime;
        AssignmentParser.Item m_keepDebug;
        AssignmentParser.Item m_storeScanInRawFile;
        AssignmentParser.Item m_scanId;
        AssignmentParser.Item m_microscans;
        AssignmentParser.Item m_injectTime;
        AssignmentParser.Item m_maxPossibleIntensity;
        AssignmentParser.Item m_cycleNumber;
        AssignmentParser.Item m_multiplex;
        AssignmentParser.Item m_param_A;
        AssignmentParser.Item m_param_B;
        AssignmentParser.Item m_param_F;
        AssignmentParser.Item m_param_R;
        AssignmentParser.Item m_param_V;
        AssignmentParser.Item m_supplementalActivation;
        AssignmentParser.Item m_name;
        AssignmentParser.Item m_multiStateActivation;
        AssignmentParser.Item m_compensationVoltage;
        AssignmentParser.Item m_compensationVoltageType;
        AssignmentParser.Item [] m_firstPrecursorMass;
        AssignmentParser.Item [] m_lastPrecursorMass;
        AssignmentParser.Item [] m_scanWindowMassLow;
        AssignmentParser.Item [] m_scanWindowMassHigh;

        /// <summary>
        /// One wrapper singleton is shared by all parser instances and by the static factory
        /// methods. It creates every event, statistics, range, reaction and stage object used here.
        /// </summary>
        static Brimerel.Prometheus.IoWrapper.WrapperBase m_wrapper =
                            Brimerel.Prometheus.IoWrapper.WrapperBase.Singleton;
    }
}
