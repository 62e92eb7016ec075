// Stand-in for the enumerations of the suite's raw-file writer wrapper (Brimerel.Prometheus.IoWrapper),
// which wraps the instrument maker's raw-file library that can't be had here. Only the members that
// the library's FileIO code names.

namespace Brimerel.Prometheus.IoWrapper
{
    /// <summary>Data types of a header item.</summary>
    public enum GenericDataTypes { Object, YesNo, OnOff, TrueFalse, Int32, Double, AnsiString, UnicodeString }

    /// <summary>Accurate mass mode of a scan event.</summary>
    public enum EventAccurateMass { Internal, External, Off }

    /// <summary>Polarity of a scan event.</summary>
    public enum PolarityType { PolarityNegative, PolarityPositive, PolarityAny }

    /// <summary>Kind of the scan data.</summary>
    public enum ScanDataType { Centroid, Profile, Any }

    /// <summary>MS order of a scan event.</summary>
    public enum MSOrderType { Ms1, Ms2, Ms3, Ms4, Ms5, Ms6, Ms7, Ms8, Ms9, Ms10, Any }

    /// <summary>Three-valued flag of a scan event.</summary>
    public enum TriState { Off, On, Any }

    /// <summary>Kind of the source fragmentation values.</summary>
    public enum SourceFragmentationValueType { NotValid, SingleValue, Ramps, SimRanges, Any }

    /// <summary>Scan mode of a scan event.</summary>
    public enum ScanModeType { Full, Zoom, Sim, Srm, Crm, Q1Ms, Q3Ms, Any }

    /// <summary>Ionization mode of a scan event.</summary>
    public enum IonizationModeType { Ei, Ci, Fab, Esi, Apci, Nsi, Tsp, Fd, Maldi, Gd, Any, Psi }

    /// <summary>Detector validity of a scan event.</summary>
    public enum DetectorType { Valid, NotValid, Any }

    /// <summary>Mass analyzer of a scan event.</summary>
    public enum MassAnalyzerType
    {
        MassAnalyzerItms, MassAnalyzerTqms, MassAnalyzerSqms, MassAnalyzerTofms,
        MassAnalyzerFtms, MassAnalyzerSector, MassAnalyzerAny
    }

    /// <summary>Sector scan of a scan event.</summary>
    public enum SectorScanType { SectorBScan, SectorEScan, SectorAny }

    /// <summary>Field free region of a scan event.</summary>
    public enum FieldFreeRegionType { FieldFreeRegion1, FieldFreeRegion2, FieldFreeRegionAny }

    /// <summary>Kind of the compensation voltage values.</summary>
    public enum CompensationVoltageType { CvNotValid, CvSingleValue, CvRamps, CvSimRanges, CvAny }

    /// <summary>Activation of an MS reaction.</summary>
    public enum ActivationType { Cid, Mpd, Ecd, Pqd, Etd, Hcd, Any, Sa, Ptr, Netd, Nptr }
}
