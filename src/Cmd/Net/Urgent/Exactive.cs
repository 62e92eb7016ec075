/*
 * Declares shared constants and contracts for an instrument-control program across five
 * namespaces. These cover codes and severity flags for urgent messages, numeric node ids that tie
 * device values to UI items, and a read-only catalogue of instrument limits and defaults. They
 * also cover tune-file information and small interfaces for origin identity, delayed change
 * notification, and XML reading and writing. Nothing here runs; every behaviour comes from
 * implementers, which receive or return these types. Members carry explicit numbers, so reordering
 * declarations leaves values unchanged, while editing a number changes what any stored or compared
 * value means.
 */
using Brimerel.Prometheus.Cmd.Net.Urgent;
using Brimerel.Prometheus.Data;
using Brimerel.Prometheus.IO;
using Brimerel.Prometheus.Mvp;
using Brimerel.Prometheus.Xml;

namespace Brimerel.Prometheus.Cmd.Net.Urgent
{
    /// <summary>
    /// Urgent protocol id code (little-endian format, 4 ascii chars -> int)
    /// </summary>
    public enum UrgentCode : int
    {
        /// <summary>
        /// Unknown message code
        /// </summary>
        UrgUnknown = 0x00,

        /// <summary>
        /// Boot event (after user privileges and gui check)
        /// </summary>
        UrgBoot = 0x746F6F42,            // 'Boot'

        /// <summary>
        /// Notify user message (message catalog context)
        /// </summary>
        UrgMessage = 0x67734D54         // 'TMsg'
    }

    /// <summary>
    /// The low part under Mask holds one severity as a plain number from 0 to 5, not as separate
    /// bits, while the three top bits are independent options. Read severity with (value &amp;
    /// Mask) and compare for equality. HasFlag misleads here: Fatal (5) HasFlag LogOnly (1) is
    /// true, and any value HasFlag DebugOnly (0) is true. Example: Warning | ShowMessageBox is
    /// 0x80000003, and masking it returns 3, which is Warning.
    /// </summary>
    [System.Flags]
    public enum MessageClass : int
    {
        /// <summary>
        /// Zero, so a default or uninitialised MessageClass reads as DebugOnly with no options set.
        /// </summary>
        DebugOnly = 0x00000000,
        LogOnly = 0x00000001,
        Info = 0x00000002,
        Warning = 0x00000003,
        Error = 0x00000004,
        Fatal = 0x00000005,
        /// <summary>
        /// Covers the low 29 bits and leaves exactly the three option bits outside it, so any new
        /// severity must stay below 0x20000000.
        /// </summary>
        Mask = 0x1fffffff,
        DontPublishInSameUi = 0x20000000,
        DontPublish = 0x40000000,
        /// <summary>
        /// The literal 0x80000000 exceeds int.MaxValue, so it needs the unchecked cast. The member
        /// equals int.MinValue, which makes any class carrying this option negative as an int.
        /// </summary>
        ShowMessageBox = unchecked((int)0x80000000)
    }
}

namespace Brimerel.Prometheus.Data
{
    /// <summary>
    /// This list works with node id in order map physcal device to UI labels.
    /// Therefore, setup these mapping in instrument driver.
    /// </summary>
    public enum WellKnownNode : ulong
    {
        /// <summary>
        /// Root is 0 and therefore the default of the enum; NotUsed at the end is ulong.MaxValue,
        /// the all-ones value.
        /// </summary>
        Root = 0x00,
        Version = 0x01,
        Properties = 0x02,
        DirectMethodAccess = 0x03,
        UserDefinedScan = 0x04, // Notify UI or Instrument about changes in def scan parameter
        /// <summary>
        /// Declaration order is not numeric order here, since 0x56 comes before 0x41. Every value
        /// in this enum is distinct, so a new member needs a number not yet taken, or Enum.ToString
        /// and name lookups become ambiguous.
        /// </summary>
        VirtualInstrument = 0x56,
        InstrumentAcquisition = 0x41,
        MethodValidation = 0x4D,
        ConsoleMessage = 0x43,
        PlotCommand = 0x50,
        /// <summary>
        /// The two valves take adjacent ids 0x10 and 0x11, and the next three members continue the
        /// run up to 0x14.
        /// </summary>
        DivertValveA = 0x10,
        DivertValveB = 0x11,
        Performance = 0x12,
        Syringe = 0x13,
        Transients = 0x14,
        UserDialog = 0x55,
        UserRole = 0x52,

        /// <summary>
        /// Ids 0x60 to 0x67 are shared out across the next blocks: 0x60, 0x61 and 0x65 here, 0x62
        /// to 0x64 for the selection heads, and 0x66 and 0x67 for the calibration masses.
        /// </summary>
        TuneFile = 0x60,
        Procedures = 0x61,

        PlotTraces = 0x65,

        //CID
        TuneSelectionHead = 0x62, //AB for ES
        CalibrateSelectionHead = 0x63, // CD for ES
        EvaluateSelectionHead = 0x64, //EF for ES

        //EasyIC
        LastCalibrationMassPositive = 0x66,
        LastCalibrationMassNegative = 0x67,

        /// <summary>
        /// The three vacuum readings take consecutive ids starting at 0xD0.
        /// </summary>
        VacuumFore = 0xD0,
        VacuumHigh = 0xD1,
        VacuumUltraHigh = 0xD2,
        /// <summary>
        /// From 0xE0 to 0xE5, each writable flow rate takes an even id and its readback the next
        /// odd id, for example 0xE2 and 0xE3.
        /// </summary>
        SourceSheathFlowRate = 0xE0,                    // write/ read
        SourceSheathFlowRateReadback = 0xE1,            // read back target
        SourceAuxFlowRate = 0xE2,                       // write/ read
        SourceAuxFlowRateReadback = 0xE3,               // read back target
        SourceSweepFlowRate = 0xE4,                     // write/ read
        SourceSweepFlowRateReadback = 0xE5,             // read back target

        /// <summary>
        /// The even/odd pairing stops after 0xE7. SourceSprayCurrentReadback is 0xE8 while
        /// SourceSprayCurrent is 0xF2, so a readback id cannot be derived by adding one.
        /// </summary>
        SourceSprayVoltage = 0xE6,                      // PrometheusSystemValues.SourceSprayVoltageProperty
        SourceSprayVoltageReadback = 0xE7,              // PrometheusSystemValues.SourceSprayVoltageReadbackProperty
        SourceSprayCurrentReadback = 0xE8,              // PrometheusSystemValues.SourceSprayCurrentReadbackProperty
        SourceCapillaryTemperature = 0xE9,              // PrometheusSystemValues.SourceCapillaryTemperatureProperty
        SourceCapillaryTemperatureReadback = 0xEA,      // PrometheusSystemValues.SourceCapillaryTemperatureReadbackProperty
        SourceCapillaryVoltage = 0xEB,                  // PrometheusSystemValues.SourceCapillaryVoltageProperty
        SourceCapillaryVoltageReadback = 0xEC,          // PrometheusSystemValues.SourceCapillaryVoltageReadbackProperty
        SourceTubeLensVoltage = 0xED,                   // PrometheusSystemValues.SourceTubeLensVoltageProperty
        SourceTubeLensVoltageReadback = 0xEE,           // PrometheusSystemValues.SourceTubeLensVoltageReadbackProperty
        SourceId = 0xEF,                                // PrometheusSystemValues.SourceIdProperty
        SourceAuxilliaryTemperature = 0xF0,             // PrometheusSystemValues.SourceAuxilliaryTemperatureProperty
        SourceAuxilliaryTemperatureReadback = 0xF1,     // PrometheusSystemValues.SourceAuxilliaryTemperatureReadbackProperty
        SourceSprayCurrent = 0xF2,                      // PrometheusSystemValues.SourceSprayCurrentProperty
        SourceApciCorona = 0xF3,                        // PrometheusSystemValues.SourceApciCoronaProperty
        SourceAppiLamp = 0xF4,                          // PrometheusSystemValues.SourceAppiLampProperty
        SourceSkimmerVoltage = 0xF5,                    // PrometheusSystemValues.SourceSkimmerVoltageProperty
        SourceSrigLevel = 0xF6,                         // PrometheusSystemValues.SourceSrigLevelProperty
        SourceApplyFlowRate = 0xF7,                     // PrometheusSystemValues.SourceApplyFlowRateProperty

        /// <summary>
        /// Default scan parameters occupy the contiguous range 0x100 to 0x10D; only the last one
        /// has no mapping comment.
        /// </summary>
        DefScanRangeLow = 0x100,                // PrometheusSystemValues.DefScanRangeLowProperty
        DefScanRangeHigh = 0x101,               // PrometheusSystemValues.DefScanRangeHighProperty
        DefScanFragmentationHcd = 0x102,                 // PrometheusSystemValues.DefScanFragmentationHcdProperty
        DefScanResolution = 0x103,              // PrometheusSystemValues.DefScanResolutionProperty
        DefScanPolarity = 0x104,                // PrometheusSystemValues.DefScanPolarityProperty
        DefScanMicroScans = 0x105,              // PrometheusSystemValues.DefScanMicroScansProperty
        DefScanLocking = 0x106,                 // PrometheusSystemValues.DefScanLockingProperty
        DefScanAgcTarget = 0x107,               // PrometheusSystemValues.DefScanAgcTargetProperty
        DefScanMaxInjectTime = 0x108,           // PrometheusSystemValues.DefScanMaxInjectTimeProperty
        DefScanFragmentationSource = 0x109,      // PrometheusSystemValues.DefScanFragmentationSourceProperty
        DefScanFragmentationHcdGasDisable = 0x10A,  // PrometheusSystemValues.DefScanFragmentationHcdGasDisableProperty
        DefScanIsolationRangeLow = 0x10B,  // PrometheusSystemValues.DefScanIsolationRangeLowProperty
        DefScanIsolationRangeHigh = 0x10C,  // PrometheusSystemValues.DefScanIsolationRangeHighProperty
        DefScanFragmentationHcdCharge = 0x10D,

        /// <summary>
        /// Values from 0x190 to 0x199 pair settings with readbacks only in part. 0x194 and 0x195
        /// stand alone, and the gas port and type follow the readback at 0x197.
        /// </summary>
        SourceMsTransferLineTemperature = 0x190,                // PrometheusSystemValues.SourceMsTransferLineTemperatureProperty
        SourceMsTransferLineTemperatureReadback = 0x191,        // PrometheusSystemValues.SourceMsTransferLineTemperatureReadbackProperty
        SourceHighRiseTemp = 0x192,                             // PrometheusSystemValues.SourceHighRiseTempProperty
        SourceHighRiseTempReadback = 0x193,                     // PrometheusSystemValues.SourceHighRiseTempReadbackProperty
        SourceCalibrationGas = 0x194,                           // PrometheusSystemValues.SourceCalibrationGasProperty
        SourceHighRiseIonizationMode = 0x195,                   // PrometheusSystemValues.SourceHighRiseIonizationModeProperty
        SourceCiGasFlow = 0x196,                                // PrometheusSystemValues.SourceCiGasFlowProperty
        SourceCiGasFlowReadback = 0x197,                        // PrometheusSystemValues.SourceCiGasFlowReadbackProperty
        SourceCiGasPort = 0x198,                                // PrometheusSystemValues.SourceCiGasPortProperty
        SourceCiGasType = 0x199,                                // PrometheusSystemValues.SourceCiGasTypeProperty

        /// <summary>
        /// The filament mode sits alone at 0x200, well above the other source ids.
        /// </summary>
        SourceFilamentMode = 0x200,                             // PrometheusSystemValues.SourceFilamentModeProperty

        // Omitted Ids
        NotUsed = 0xffffffffffffffff
    }

    /// <summary>
    /// Each numeric setting comes as a family of read-only members, such as minimum, maximum,
    /// default, fractions and epsilon, so an editor can bound and initialise a value from one
    /// implementer. Only SelectableTunefileReferences, SelectableLicenses and ExperimentSelection
    /// have setters.
    /// </summary>
    public interface IPrometheusInstrumentValues
    {
        decimal MassRangeMinimum
        {
            get;
        }

        decimal MassRangeMinimumTune
        {
            get;
        }

        decimal MassRangeMaximum
        {
            get;
        }

        int MassRangeFractionsRange
        {
            get;
        }

        decimal MassRangeDefaultMinimum
        {
            get;
        }

        decimal MassRangeDefaultMaximum
        {
            get;
        }

        decimal MassRangeMinimumCutOff
        {
            get;
        }

        decimal MassRangeMinimumSpan
        {
            get;
        }

        decimal MassRangeLowerStitchedScanMaximum
        {
            get;
        }

        int MassRangeRatioMaximum
        {
            get;
        }

        decimal MassRangeEpsilonRange
        {
            get;
        }

        decimal IsolationRangeMinimum
        {
            get;
        }

        decimal IsolationRangeMinimumTune
        {
            get;
        }

        decimal IsolationRangeMaximum
        {
            get;
        }

        int IsolationRangeFractionsRange
        {
            get;
        }

        decimal IsolationRangeDefaultMinimum
        {
            get;
        }

        decimal IsolationRangeDefaultMaximum
        {
            get;
        }

        decimal IsolationRangeMinimumCutOff
        {
            get;
        }

        decimal IsolationRangeMinimumSpan
        {
            get;
        }

        decimal IsolationRangeLowerStitchedScanMaximum
        {
            get;
        }

        int IsolationRangeRatioMaximum
        {
            get;
        }

        decimal IsolationRangeSwitchingSpan
        {
            get;
        }

        decimal IsolationWindowExtendedMaximum
        {
            get;
        }

        decimal IsolationWidthDummy
        {
            get;
        }

        decimal IsolationWidthDefault
        {
            get;
        }

        bool SetIsolationToScanRangeIfNotFragmenting
        {
            get;
        }

        bool CanTurnOffIsolation
        {
            get;
        }

        /// <summary>
        /// Collision energy limits depend on a mode argument. A caller passes the active or default
        /// mode from these two properties to the five Get methods below.
        /// </summary>
        Brimerel.MethodEditor.Link.CollisionEnergyMode CollisionEnergyMode
        {
            get;
        }

        Brimerel.MethodEditor.Link.CollisionEnergyMode CollisionEnergyModeDefault
        {
            get;
        }

        /// <summary>
        /// Call these five methods with the same mode to get a matching set of default, bounds,
        /// fractions and epsilon.
        /// </summary>
        decimal GetCollisionEnergyDefaultUi(Brimerel.MethodEditor.Link.CollisionEnergyMode mode);

        decimal GetCollisionEnergyMinimum(Brimerel.MethodEditor.Link.CollisionEnergyMode mode);

        decimal GetCollisionEnergyMaximum(Brimerel.MethodEditor.Link.CollisionEnergyMode mode);

        int GetCollisionEnergyFractions(Brimerel.MethodEditor.Link.CollisionEnergyMode mode);

        decimal GetCollisionEnergyEpsilon(Brimerel.MethodEditor.Link.CollisionEnergyMode mode);

        decimal SourceCidMinimum
        {
            get;
        }

        decimal SourceCidMaximum
        {
            get;
        }

        int SourceCidFractions
        {
            get;
        }

        decimal SourceCidDefaultUi
        {
            get;
        }

        decimal SourceCidSketchMinimum
        {
            get;
        }

        decimal SourceCidSketchMaximum
        {
            get;
        }

        decimal SourceCidExperimentDefault
        {
            get;
        }

        string SystemTemplatePath
        {
            get;
        }

        /// <summary>
        /// Writable, unlike nearly all members, so the offered tune file references and licenses
        /// can be assigned after the implementer exists.
        /// </summary>
        Brimerel.MethodEditor.Link.Data.ITuneInformationReference[] SelectableTunefileReferences
        {
            get;
            set;
        }
        Brimerel.Exactive.Licensing.LicenseDescriptionDictionary SelectableLicenses
        {
            get;
            set;
        }

        InstrumentProperties InstrumentProperties
        {
            get;
        }

        decimal ScanEventTimeMinimumDuration
        {
            get;
        }

        /// <summary>
        /// Uses the InstrumentType enum declared below, so a tune file's
        /// ITuneDataInformation.InstrumentType can be compared against this list.
        /// </summary>
        InstrumentType[] AcceptedTuneFileInstrumentTypes
        {
            get;
        }

        /// <summary>
        /// Resolution and AGC target are offered as discrete int lists with one lookup method each,
        /// rather than the minimum/maximum pairs used for the decimal settings.
        /// </summary>
        int[] ResolutionValues
        {
            get;
        }

        int FindResolution(int resolution);

        int ResolutionDefault
        {
            get;
        }

        int ResolutionD20Default
        {
            get;
        }

        int[] AgcTargetValues
        {
            get;
        }

        int FindAgcTarget(int target);

        int AgcTargetDefault
        {
            get;
        }

        /// <summary>
        /// Polarity and the MW-versus-m/z toggle arrive as strings, and the interface leaves their
        /// parsing rules to implementers.
        /// </summary>
        int ParsePolarity(string polarity);

        decimal[] MaxInjectTimes
        {
            get;
        }

        decimal MaxInjectTimeMinimum
        {
            get;
        }

        decimal MaxInjectTimeMaximum
        {
            get;
        }

        decimal MaxInjectTimeDefault
        {
            get;
        }

        int MaxInjectTimeFractions
        {
            get;
        }

        int MicroscansMaximum
        {
            get;
        }

        int MicroscansDefault
        {
            get;
        }

        /// <summary>
        /// Nullable, so callers must handle the case where no stepped collision energy default is
        /// given.
        /// </summary>
        decimal? SteppedCollisionEnergyDefault
        {
            get;
        }

        int Loop_CountMaximum
        {
            get;
        }

        int Loop_CountDefault
        {
            get;
        }

        int MsxCountMaximum
        {
            get;
        }

        int MsxCountDefault
        {
            get;
        }

        decimal UnderfillMaximum
        {
            get;
        }

        decimal UnderfillMinimum
        {
            get;
        }

        decimal UnderfillDefault
        {
            get;
        }

        int DefaultChargeStateMaximum
        {
            get;
        }

        int DefaultChargeStateDefault
        {
            get;
        }

        decimal IntensityThresholdUpperMaximum
        {
            get;
        }

        decimal IntensityThresholdMinimumDefault
        {
            get;
        }

        decimal IntensityThresholdMaximumDefault
        {
            get;
        }

        int ExcludeIsotopesDefault
        {
            get;
        }

        decimal DynamicExclusionMaximum
        {
            get;
        }

        decimal DynamicExclusionDefault
        {
            get;
        }

        int ChargeSetBitLastVisible
        {
            get;
        }

        int ChargeSetBitMaximum
        {
            get;
        }

        int ChargeExclusionMaskMaximum
        {
            get;
        }

        int ChargeExclusionMaskDefault
        {
            get;
        }

        decimal LcHoldoffRangeMinimum
        {
            get;
        }

        decimal LcHoldoffRangeMaximum
        {
            get;
        }

        int LcHoldoffRangeFractionsRange
        {
            get;
        }

        decimal LcHoldoffRangeIncrement
        {
            get;
        }

        decimal LcHoldoffRangeDefaultMinimum
        {
            get;
        }

        decimal LcHoldoffRangeDefaultMaximum
        {
            get;
        }

        decimal DdFirstMassMaximum
        {
            get;
        }

        decimal DdFirstMassMinimum
        {
            get;
        }

        int DdFirstMassFractions
        {
            get;
        }

        decimal DdFirstMassEpsilonRange
        {
            get;
        }

        decimal DdFirstMassDefault
        {
            get;
        }

        int PickOtherIfIdleDefault
        {
            get;
        }

        int RequirePeptideIsodistanceDefault
        {
            get;
        }

        bool ParseMwInsteadOfMz(string toggle);

        int MwInsteadOfMzDefault
        {
            get;
        }

        string Dash
        {
            get;
        }

        decimal IsolationOffsetMaximum
        {
            get;
        }

        /// <summary>
        /// Settable and nullable, so null is a valid state that callers must handle.
        /// </summary>
        Experiment.Selection? ExperimentSelection
        {
            get;
            set;
        }

        /// <summary>
        /// All six outputs are out parameters, so every normal return assigns each of them. The
        /// result is positive and negative adduct and loss lists plus one default per polarity.
        /// </summary>
        void GetAdductsAndDefaults(
            out string[] adductsPositive, out string[] lossesPositive,
            out string[] adductsNegative, out string[] lossesNegative,
            out string defaultPositive, out string defaultNegative);

        int ChargeStateMaximum
        {
            get;
        }

        /// <summary>
        /// Global values are addressed by string name. List the names first, then read a value as
        /// object together with a TypeConverter from the out parameter to convert or display it,
        /// and write it back with SetGlobalValue. Display name and help text take a CultureInfo, so
        /// they can differ per culture.
        /// </summary>
        string[] GetGlobalValueNames();

        string GetGlobalValueName(string name, System.Globalization.CultureInfo culture);

        object GetGlobalValue(string name, out System.ComponentModel.TypeConverter converter);

        void SetGlobalValue(string name, object value);

        string GetGlobalValueHelp(string name, System.Globalization.CultureInfo culture);

        decimal DefaultMassTolerancePpm
        {
            get;
        }
    }

    /// <summary>
    /// returned as a result query type for a scan on an ESI based instrument
    /// </summary>
    [System.Flags]
    public enum TuneItems : int
    {
        /// <summary>
        /// Invalid is zero and so means no item. The other members are single bits, so Version1 |
        /// ProteinMode is 5, and each item is tested with a bitwise AND.
        /// </summary>
        Invalid = 0x00000000,
        Version1 = 0x00000001,
        CycleTimeCalculationValues = 0x00000002,
        ProteinMode = 0x00000004,
        BioPharma = 0x00000008
    }

    /// <summary>
    /// describes the instruments instrument lineup
    /// </summary>
    public enum InstrumentType : int
    {
        /// <summary>
        /// Family is 0 and thus the default value; the models after it run without gaps from 1 to
        /// 0x0B.
        /// </summary>
        Family = 0x00000000,
        Exactive = 0x00000001,
        QExactive = 0x00000002,
        ExactiveNative = 0x00000003,
        ExactivePlus = 0x00000004,
        QExactivePlus = 0x00000005,
        QExactiveGC = 0x00000006,
        QExactiveHf = 0x00000007,
        QExactiveFocus = 0x00000008,
        ExactiveGC = 0x00000009,
        QExactiveHfx = 0x0000000A,
        QExactiveUhmr = 0x0000000B,
    }

    /// <summary>
    /// tune dependant values, retrieved from tune file according to set of items requested
    /// </summary>
    public interface ITuneDataInformation
    {
        /// <summary>
        /// Present is a TuneItems set, so (Present &amp; TuneItems.ProteinMode) != 0 tests for one
        /// group.
        /// </summary>
        TuneItems Present
        {
            get;
        }

        string Filename
        {
            get;
        }

        InstrumentType InstrumentType
        {
            get;
        }

        bool Appi
        {
            get;
        }

        bool Apci
        {
            get;
        }

        decimal ResolutionSettingCoefficient
        {
            get;
        }

        decimal PerScanOverhead
        {
            get;
        }

        decimal PerInjectionOverhead
        {
            get;
        }

        decimal AgcPrescanOverhead
        {
            get;
        }

        decimal AgcPrescanTargetLimit
        {
            get;
        }

        decimal PolaritySwitchingTime
        {
            get;
        }

        bool ProteinMode
        {
            get;
        }

        bool BioPharmaMode
        {
            get;
        }
    }

    /// <summary>
    /// Takes one subscriber and returns nothing, so an iterator that invokes it gets no result back
    /// and cannot be stopped through a return value.
    /// </summary>
    public delegate void SubscriberIteratorDelegate(ControlSubscriber subscriber);
}

namespace Brimerel.Prometheus.IO
{
    /// <summary>
    /// Object provenance (local) used for identify source of data transfered over network
    /// without providing traceable instance id.
    /// Implement internally and pass.
    /// </summary>
    public interface IOrigin
    {
        /// <summary>
        /// registry id used for obtaining help files...
        /// </summary>
        int RegistryId
        {
            get;
        }
        
        /// <summary>
        /// registry name may be used for logging etc.
        /// </summary>
        string RegistryName
        {
            get;
        }
        
        /// <summary>
        /// instrument name force to match in client and server module
        /// </summary>
        string InstrumentName
        {
            // All three members are get-only, so an origin carries identity values but gives
            // callers no way to change them.
            get;
        }
    }
}

namespace Brimerel.Prometheus.Mvp
{
    /// <summary>
    /// Push and Pop are named as a pair, and only Pop takes the modified flag. The caller therefore
    /// states whether anything changed when a delay ends, not when it starts.
    /// </summary>
    public interface IEventLocking
    {
        void PushDelayChanged();
        void PopDelayChanged(bool modified);
    }

    /// <summary>
    /// Exposes the EventLocker object itself instead of lock methods, so callers work on that
    /// object directly.
    /// </summary>
    public interface IEventLocker
    {
        EventLocker Locker
        {
            get;
        }
    }
}

namespace Brimerel.Prometheus.Xml
{
    /// <summary>
    /// The caller supplies the reader, and Process receives it at whatever position it currently
    /// has.
    /// </summary>
    public interface IXmlReadProcessor
    {
        void Process(System.Xml.XmlReader reader);
    }

    /// <summary>
    /// Describes one XML element as a name, a value, attributes and child items. XmlChildren turns
    /// the description into a tree that a writer can walk recursively.
    /// </summary>
    public interface IXmlWriteItem
    {
        string XmlName
        {
            get;
        }
        object XmlValue
        {
            get;
        }
        /// <summary>
        /// StringDictionary treats keys case-insensitively and stores them in lower case, so
        /// attribute names read back from it come out lower-cased.
        /// </summary>
        System.Collections.Specialized.StringDictionary XmlAttributes
        {
            get;
        }
        IXmlWriteItem[] XmlChildren
        {
            get;
        }
    }
}
