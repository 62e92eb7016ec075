/*
 * Turns a semicolon-separated description of an instrument's fitted parts into a case-insensitive
 * map from part name to attribute dictionary, and derives an InstrumentType from what that map
 * contains. Evaluate and the InstrumentType setter both rewrite the map and then recompute the
 * type through ComputeType, while the Has… properties, MassRange and AdMask read the map through
 * the indexer. A static Singleton holds a shared instance, and ValueChanged fires when it is
 * reassigned or when Evaluate runs on it. Type-dependent constants come from InstrumentValues,
 * which subclasses supply and which Evaluate drops when the computed type changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Brimerel.Prometheus.Data
{
    /// <summary>
    /// Holds the instrument model properties and exposes them for all components and classes dealing
    /// with instrument settings.
    /// </summary>
    [Serializable]
    public class InstrumentProperties
    {
        /// <summary>
        /// Leaves the property map empty, so every Has… property is false and MassRange is Classic.
        /// The instrument type keeps the default value of InstrumentType until Evaluate or the
        /// InstrumentType setter runs.
        /// </summary>
        public InstrumentProperties()
        {
        }

        public InstrumentProperties(string properties)
        {
            // Runs the same parsing as a later Evaluate call. No ValueChanged event can fire here,
            // because the instance under construction cannot yet be the singleton.
            Evaluate(properties);
        }

        /// <summary>
        /// Can be set to provide instrument model data (typically from an IOWrapper communicating with
        /// Mongo in startup.xml). If not set, the first call to the Singleton property return a dummy instance.
        /// </summary>
        public static bool SingletonAssigned
        {
            get
            {
                // Reads the field directly, so callers can test for an assigned instance without
                // the Singleton getter creating the fallback one.
                return m_singleton != null;
            }
        }

        /// <summary>
        /// Singleton instance of the InstrumentProperties.
        /// </summary>
        public static InstrumentProperties Singleton
        {
            get
            {
                // On the first read with nothing assigned, a fallback instance is built whose
                // InstrumentValues is the nested fixed-value implementation. That constructor
                // throws NotSupportedException unless the call stack holds a frame from a type
                // under Microsoft.VisualStudio. The field is assigned only after the constructor
                // returns, so a failed attempt leaves the singleton unassigned and the next read
                // tries again.
                if (m_singleton == null)
                {
                    InstrumentProperties singleton = new InstrumentProperties();
                    singleton.InstrumentValues = new DumbInstrumentValues(singleton);
                    // Stored directly in the field rather than through the setter, so creating the
                    // fallback raises no ValueChanged event.
                    m_singleton = singleton;
                }
                return m_singleton;
            }
            set
            {
                // The event fires only when a different, non-null instance is assigned. Assigning
                // the same instance again does nothing. Assigning null clears the field silently,
                // so the next read creates the fallback instance.
                if (m_singleton != value)
                {
                    m_singleton = value;
                    if (m_singleton != null)
                    {
                        if (ValueChanged != null)
                        {
                            ValueChanged(m_singleton, EventArgs.Empty);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called by IoWrapper (root.cs/DeviceWorker_) to provide up-to-date information about
        /// what instrument we are working with when interacting with Mongo.
        /// </summary>
        /// <param name="value">the Instrument Properties, supplied via string containing semi-colon separated Key: Value pairs.</param>
        public void Evaluate(string value)
        {
            // A null string is ignored entirely: the current properties, type, instrument values
            // and listeners stay untouched. Any other string, even an empty one, first clears
            // every stored property, so the result never merges with what an earlier call stored.
            if (value != null)
            {
                m_properties.Clear();
                // Example: "Analyzer Orbitrap=D20; Isolation type=SegmentedQuad; HCD" yields three
                // entries: Analyzer with Orbitrap=D20, Isolation with type=SegmentedQuad, and HCD
                // with an empty attribute dictionary. Empty segments, such as one after a trailing
                // semicolon, are skipped.
                string[] keyValues = value.Split(new[] { ';' });
                foreach (string keyValue in keyValues)
                {
                    string property = keyValue.Trim();
                    if (property == "")
                    {
                        continue;
                    }
                    // Splits only at the first space. The word before it is the property name and
                    // everything after it is the attribute list, so "SRIG" alone gives a name with
                    // no attributes.
                    string[] parts = property.Split(new[] { ' ' }, 2);
                    string propertyName = parts[0].Trim();
                    // A single trailing comma is dropped, so "Analyzer, Orbitrap" still gives the
                    // name Analyzer. If the name still contains '=' or ',' after that (for example
                    // "type=x" or "a,b"), the whole segment is skipped.
                    if (propertyName.EndsWith(","))
                    {
                        propertyName = propertyName.Substring(0, propertyName.Length - 1);
                    }
                    if (propertyName == "" || propertyName.Contains('=') || propertyName.Contains(','))
                    {
                        continue;
                    }
                    Dictionary<string, string> propertyValue = new Dictionary<string, string>();
                    // The outer map ignores case, so a later segment with the same name in any
                    // casing replaces the earlier entry entirely. The inner dictionary compares
                    // keys case-sensitively, so attribute keys such as type must match the exact
                    // casing that the readers below look up.
                    m_properties[propertyName] = propertyValue;
                    if (parts.Length == 2)
                    {
                        // Attributes are comma-separated and split at the first '=' only, so
                        // "type=a=b" stores the value "a=b". An attribute without '=' is stored
                        // with a null value, which still counts as present for TryGetValue;
                        // ComputeType relies on this when Orbitrap has no value. Blank keys are
                        // skipped, and a repeated key keeps its last value.
                        parts = parts[1].Split(new[] { ',' });
                        foreach (string attribute in parts)
                        {
                            string[] keyAndValue = attribute.Split(new[] { '=' }, 2);
                            string key = keyAndValue[0].Trim();
                            if (key == "")
                            {
                                continue;
                            }
                            string val = null;
                            if (keyAndValue.Length == 2)
                            {
                                val = keyAndValue[1].Trim();
                            }
                            propertyValue[key] = val;
                        }
                    }
                }
                // When the parsed properties map to a different type, the cached instrument values
                // belong to the old type. The field is cleared first, so the next InstrumentValues
                // read fetches fresh values through GetDefaultInstrumentValues. The old object is
                // then disposed if it implements IDisposable, and any exception from Dispose is
                // discarded so parsing still completes.
                InstrumentType newType = ComputeType();
                if (newType != m_type)
                {
                    m_type = newType;
                    IPrometheusInstrumentValues oldValues = m_instrumentValues;
                    m_instrumentValues = null;
                    IDisposable disposable = oldValues as IDisposable;
                    if (disposable != null)
                    {
                        try
                        {
                            disposable.Dispose();
                        }
                        catch
                        {

                        }
                    }
                }
                // Listeners are told only when this instance is the current singleton. They are
                // told after every non-null Evaluate, even when the type and properties are
                // unchanged.
                if (ValueChanged != null)
                {
                    if (m_singleton == this)
                    {
                        ValueChanged(this, EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Static, so it reports changes to whichever instance is the singleton; the sender is that
        /// instance.
        /// </summary>
        public static event EventHandler ValueChanged;

        /// <summary>
        /// Exposes a set of additional properties for a given property key. 
        /// </summary>
        /// <param name="propertyName">property key</param>
        /// <returns>Property value. Null if there is no (non-null) value for this property key in the property dictionary.</returns>
        public Dictionary<string, string> this[string propertyName]
        {
            get
            {
                // The lookup ignores the case of the property name. The returned dictionary is the
                // stored one, not a copy, so a caller who changes it alters this instance's
                // properties without the type being recomputed. A property present with no
                // attributes returns an empty dictionary, not null.
                Dictionary<string, string> dict = null;
                m_properties.TryGetValue(propertyName, out dict);
                return dict;
            }
        }

        public bool HasHcd
        {
            get
            {
                // True whenever an HCD entry exists, with or without attributes.
                return this["HCD"] != null;
            }
        }

        public bool HasHcdGas
        {
            get
            {
                // Needs the attribute key type in exactly that casing. Its value is compared
                // ignoring case, so DualGas and dualgas both count.
                Dictionary<string, string> dict = this["HCD"];
                string val;
                return dict != null && 
                    dict.TryGetValue("type", out val) &&
                    "DualGas".Equals(val, StringComparison.InvariantCultureIgnoreCase);
            }
        }

        public bool HasIsolation
        {
            get
            {

                return this["Isolation"] != null;
            }
        }

        public bool HasSegmentedQuadrupole
        {
            get
            {
                // Works like HasHcdGas but on the Isolation entry. An Isolation entry without a
                // type attribute makes HasIsolation true but this false, which ComputeType uses to
                // tell QExactive apart from QExactivePlus.
                Dictionary<string, string> dict = this["Isolation"];
                string val;
                return dict != null && 
                    dict.TryGetValue("type", out val) &&
                    "SegmentedQuad".Equals(val, StringComparison.InvariantCultureIgnoreCase); 
            }
        }

        public bool HasSrig
        {
            get
            {
                return this["SRIG"] != null;
            }
        }

        public bool HasFirstAd
        {
            get
            {
                return this["AD1"] != null;
            }
        }

        public bool HasSecondAd
        {
            get
            {
                return this["AD2"] != null;
            }
        }

        public int AdMask
        {
            get
            {
                // Bit 0 marks AD1 and bit 1 marks AD2: AD1 alone gives 1, AD2 alone gives 2, both
                // give 3 and neither gives 0.
                return (HasFirstAd ? 1 : 0) | (HasSecondAd ? 2 : 0);
            }
        }

        public bool HasD20
        {
            get
            {
                // Reads the Orbitrap attribute of Analyzer. An Orbitrap attribute with a null
                // value is present but not D20, so it gives false.
                Dictionary<string, string> dict = this["Analyzer"];
                string val;
                return dict != null &&
                    dict.TryGetValue("Orbitrap", out val) &&
                    "D20".Equals(val, StringComparison.InvariantCultureIgnoreCase);
            }
        }

        public enum MassRangeType
        {
            /// <summary>
            /// The numeric values are explicit; MassRange falls back to Classic (0) for anything it
            /// does not recognise.
            /// </summary>
            Classic = 0,
            Native = 1,
            ProteinMode = 2,
            Ceres = 3,
            BioPharma = 4,
            Uhmr = 5,
        }

        public MassRangeType MassRange
        {
            get
            {
                // The type value is lowercased with the invariant culture before matching, so
                // "UHMR" as written by the InstrumentType setter matches "uhmr". A missing
                // MassRange entry, a missing type key, a null value or an unrecognised word all
                // give Classic.
                Dictionary<string, string> dict = this["MassRange"];
                string val;
                if (dict != null && 
                    dict.TryGetValue("type", out val) && val != null)
                {
                    switch (val.ToLowerInvariant())
                    {
                        case "native":
                            {
                                return MassRangeType.Native;
                            }
                        case "proteinmode":
                            {
                                return MassRangeType.ProteinMode;
                            }
                        case "ceres":
                            {
                                return MassRangeType.Ceres;
                            }
                        case "biopharma":
                            {
                                return MassRangeType.BioPharma;
                            }
                        case "uhmr":
                            {
                                return MassRangeType.Uhmr;
                            }
                        default:
                            {
                                return MassRangeType.Classic;
                            }
                    }
                }
                return MassRangeType.Classic;
            }
        }

        public bool HasTrappingPressureControl
        {
            get
            {
                // Like the other presence checks, this looks only at whether the entry exists and
                // never reads its attributes.
                return this["TrappingPressureControl"] != null;
            }
        }

        public bool HasEnhancedResolution
        {
            get
            {
                return this["EnhancedResolution"] != null;
            }
        }

        public bool HasLipidomics
        {
            get
            {
                return this["Lipidomics"] != null;
            }
        }

        public bool HasGc
        {
            get
            {
                // Only a SourceBoard type of highrise, in any casing, counts. Any other value, a
                // null value or a missing entry gives false.
                Dictionary<string, string> dict = this["SourceBoard"];
                string val;
                if (dict != null && dict.TryGetValue("type", out val) && val != null)
                {
                    switch(val.ToLowerInvariant())
                    {
                        case "highrise":
                            return true;
                    }
                }
                return false;
            }
        }

        public bool HasLetterbox
        {
            get
            {
                return this["Letterbox"] != null;
            }
        }

        /// <summary>
        /// Derives the type as a decision tree. Without an Orbitrap attribute on Analyzer (its
        /// value may be null), the result is Family. With it, the presence of Isolation chooses the
        /// branch. Without Isolation, a native MassRange gives ExactiveNative, else SRIG gives
        /// ExactivePlus, else the result is Exactive. With Isolation, D20 leads to the GC, Hfx or
        /// Hf types, and no D20 leads to Uhmr, Plus, Focus or plain QExactive. Example: "Analyzer
        /// Orbitrap=D20; Isolation; SourceBoard type=HighRise; HCD" gives QExactiveGC, and dropping
        /// HCD gives ExactiveGC.
        /// </summary>
        private InstrumentType ComputeType()
        {
            InstrumentType result = InstrumentType.Family;
            Dictionary<string, string> analyzerProperties = this["Analyzer"];
            string orbitrap;
            if (analyzerProperties != null && 
                analyzerProperties.TryGetValue("Orbitrap", out orbitrap))
            {
                result = InstrumentType.Exactive;
                if (HasIsolation)
                {
                    // D20 is tested first, so in this branch a segmented quadrupole or a mass
                    // range type has no effect. A GC source board outranks Letterbox.
                    if (HasD20)
                    {
                        if (HasGc)
                        {
                            if (HasHcd)
                            {
                                result = InstrumentType.QExactiveGC;
                            }
                            else
                            {
                                result = InstrumentType.ExactiveGC;
                            }
                        }
                        else if (HasLetterbox)
                        {
                            result = InstrumentType.QExactiveHfx;
                        }
                        else
                        {
                            result = InstrumentType.QExactiveHf;
                        }
                    }
                    else
                    {
                        // Without D20, a segmented quadrupole outranks the mass range. Uhmr is
                        // chosen only together with SegmentedQuad, and a ceres mass range gives
                        // QExactiveFocus only when Isolation has no SegmentedQuad type.
                        if (HasSegmentedQuadrupole)
                        {
                            if (MassRange == MassRangeType.Uhmr)
                            {
                                result = InstrumentType.QExactiveUhmr;
                            }
                            else
                            {
                                result = InstrumentType.QExactivePlus;
                            }
                        }
                        else if (MassRange == MassRangeType.Ceres)
                        {
                            result = InstrumentType.QExactiveFocus;
                        }
                        else
                        {
                            result = InstrumentType.QExactive;
                        }
                     }
                }
                else
                {
                    // Native is tested before SRIG, so an instrument with both comes out as
                    // ExactiveNative. With neither, the Exactive set above stands.
                    if (MassRange == MassRangeType.Native)
                    {
                        result = InstrumentType.ExactiveNative;
                    }
                    else if (HasSrig)
                    {
                        result = InstrumentType.ExactivePlus;
                    }
                }
            }
            return result;
        }

        public virtual int InstrumentId
        {
            get
            {
                // The base class has no identifier and reports -1; subclasses may override this.
                return -1;
            }
        }

        public InstrumentType InstrumentType
        {
            get
            {
                return m_type;
            }
            set
            {
                // Rewrites the property map to a canonical set for the chosen type, then
                // recomputes the type from that map, so InstrumentType reads back whatever
                // ComputeType derives. Unlike Evaluate, it neither disposes the cached instrument
                // values nor raises ValueChanged. Properties not named below, such as AD1, AD2 and
                // Lipidomics, are kept.
                switch (value)
                {
                    case InstrumentType.ExactiveGC:
                    case InstrumentType.QExactiveHf:
                    case InstrumentType.QExactiveGC:
                    case InstrumentType.QExactiveHfx:
                        {
                            // The four D20 types get an Analyzer entry with Orbitrap=D20,
                            // replacing any earlier Analyzer attributes.
                            Dictionary<string, string> dict = new Dictionary<string, string>();
                            dict["Orbitrap"] = "D20";
                            m_properties["Analyzer"] = dict;
                            break;
                        }
                    case InstrumentType.Family:
                        {
                            // Once Analyzer is removed, ComputeType returns Family whatever else
                            // remains.
                            m_properties.Remove("Analyzer");
                            break;
                        }
                    case InstrumentType.Exactive:
                    case InstrumentType.QExactive:
                    case InstrumentType.ExactiveNative:
                    case InstrumentType.ExactivePlus:
                    case InstrumentType.QExactivePlus:
                    case InstrumentType.QExactiveFocus:
                    case InstrumentType.QExactiveUhmr:
                        {
                            // Types without D20 still need an Orbitrap attribute to pass
                            // ComputeType's first test. A null value marks it as present without
                            // the D20 model.
                            Dictionary<string, string> dict = new Dictionary<string, string>();
                            dict["Orbitrap"] = null;
                            m_properties["Analyzer"] = dict;
                            break;
                        }
                }
                // Both are cleared for every type, so only the GC types, which re-add SourceBoard
                // below, take the HasGc branch. EnhancedResolution plays no part in ComputeType.
                m_properties.Remove("EnhancedResolution");
                m_properties.Remove("SourceBoard");
                // Example for Exactive: Analyzer has an Orbitrap attribute with a null value, and
                // Isolation, SRIG and MassRange are gone. ComputeType passes the Orbitrap test,
                // finds no Isolation, no native mass range and no SRIG, and returns Exactive.
                if (value == InstrumentType.Exactive)
                {
                    m_properties.Remove("Isolation");
                    m_properties.Remove("SRIG");
                    m_properties.Remove("MassRange");
                    m_properties.Remove("TrappingPressureControl");
                    m_properties.Remove("Letterbox");
                }
                else if (value == InstrumentType.QExactive)
                {
                    m_properties.Remove("MassRange");
                    m_properties.Remove("TrappingPressureControl");
                    m_properties.Remove("Letterbox");
                    // An Isolation entry without a type attribute keeps HasSegmentedQuadrupole
                    // false. With MassRange removed, that leads ComputeType to QExactive rather
                    // than QExactivePlus or QExactiveFocus.
                    m_properties["Isolation"] = new Dictionary<string, string>();
                    m_properties["SRIG"] = new Dictionary<string, string>();
                }
                else if (value == InstrumentType.ExactiveNative)
                {
                    m_properties.Remove("Isolation");
                    m_properties.Remove("Letterbox");
                    Dictionary<string, string> dict = new Dictionary<string, string>();
                    // The lowercase value native matches MassRange directly. Isolation is removed
                    // so that ComputeType takes the branch that checks for a native mass range.
                    // SRIG and TrappingPressureControl are left as they were.
                    dict["type"] = "native";
                    m_properties["MassRange"] = dict;
                }
                else if (value == InstrumentType.ExactivePlus)
                {
                    m_properties.Remove("Isolation");
                    m_properties.Remove("MassRange");
                    m_properties.Remove("TrappingPressureControl");
                    m_properties.Remove("Letterbox");
                    m_properties["SRIG"] = new Dictionary<string, string>();
                }
                else if (value == InstrumentType.QExactivePlus)
                {
                    m_properties.Remove("MassRange");
                    m_properties.Remove("TrappingPressureControl");
                    m_properties.Remove("Letterbox");
                    Dictionary<string, string> dict = new Dictionary<string, string>();
                    // Isolation with type=SegmentedQuad and no MassRange yields QExactivePlus,
                    // because Analyzer here has no D20.
                    dict["type"] = "SegmentedQuad";
                    m_properties["Isolation"] = dict;
                    m_properties["SRIG"] = new Dictionary<string, string>();
                }
                else if (value == InstrumentType.QExactiveHf)
                {
                    m_properties.Remove("MassRange");
                    m_properties.Remove("TrappingPressureControl");
                    m_properties.Remove("Letterbox");
                    // The isolation setup is the same as for QExactivePlus, but the D20 Analyzer
                    // set above sends ComputeType down the D20 branch. There, the absence of
                    // SourceBoard and Letterbox gives QExactiveHf.
                    Dictionary<string, string> dict = new Dictionary<string, string>();
                    dict["type"] = "SegmentedQuad";
                    m_properties["Isolation"] = dict;
                    m_properties["SRIG"] = new Dictionary<string, string>();
                }
                else if (value == InstrumentType.QExactiveHfx)
                {
                    m_properties.Remove("MassRange");
                    m_properties.Remove("TrappingPressureControl");
                    Dictionary<string, string> dict = new Dictionary<string, string>();
                    dict["type"] = "SegmentedQuad";
                    m_properties["Isolation"] = dict;
                    m_properties["SRIG"] = new Dictionary<string, string>();
                    // Letterbox is the only property that separates QExactiveHfx from QExactiveHf
                    // in ComputeType.
                    m_properties["Letterbox"] = new Dictionary<string, string>();
                }
                else if (value == InstrumentType.QExactiveFocus)
                {
                    m_properties.Remove("TrappingPressureControl");
                    m_properties.Remove("Letterbox");
                    Dictionary<string, string> dict = new Dictionary<string, string>();
                    // Isolation gets no type attribute, because a SegmentedQuad type would make
                    // ComputeType return QExactivePlus instead of reading the ceres mass range.
                    m_properties["Isolation"] = dict;
                    m_properties["SRIG"] = new Dictionary<string, string>();
                    dict = new Dictionary<string, string>();
                    dict["type"] = "ceres";
                    m_properties["MassRange"] = dict;
                }
                else if (value == InstrumentType.QExactiveGC)
                {
                    m_properties.Remove("MassRange");
                    m_properties.Remove("TrappingPressureControl");
                    m_properties.Remove("Letterbox");
                    Dictionary<string, string> dict = new Dictionary<string, string>();
                    dict["type"] = "SegmentedQuad";
                    m_properties["Isolation"] = dict;
                    m_properties["SRIG"] = new Dictionary<string, string>();
                    // HCD is added for QExactiveGC and removed for ExactiveGC. Once D20 and the
                    // HighRise source board are present, it is the only property that separates
                    // the two.
                    m_properties["HCD"] = new Dictionary<string, string>();
                    dict = new Dictionary<string, string>();
                    // HighRise still matches HasGc, because that check lowercases the value to
                    // highrise before comparing.
                    dict["type"] = "HighRise";
                    m_properties["SourceBoard"] = dict;
                }
                else if (value == InstrumentType.ExactiveGC)
                {
                    m_properties.Remove("MassRange");
                    m_properties.Remove("TrappingPressureControl");
                    m_properties.Remove("Letterbox");
                    Dictionary<string, string> dict = new Dictionary<string, string>();
                    dict["type"] = "SegmentedQuad";
                    m_properties["Isolation"] = dict;
                    m_properties["SRIG"] = new Dictionary<string, string>();
                    m_properties.Remove("HCD");
                    dict = new Dictionary<string, string>();
                    dict["type"] = "HighRise";
                    m_properties["SourceBoard"] = dict;
                }
                else if (value == InstrumentType.QExactiveUhmr)
                {
                    m_properties.Remove("TrappingPressureControl");
                    m_properties.Remove("Letterbox");
                    Dictionary<string, string> dict = new Dictionary<string, string>();
                    dict["type"] = "SegmentedQuad";
                    m_properties["Isolation"] = dict;
                    m_properties["SRIG"] = new Dictionary<string, string>();
                    dict = new Dictionary<string, string>();
                    // Written in capitals; MassRange lowercases the value, so it still maps to
                    // Uhmr.
                    dict["type"] = "UHMR";
                    m_properties["MassRange"] = dict;
                }
                // Recomputes the type from the rewritten map rather than storing value directly.
                m_type = ComputeType();
            }
        }

        /// <summary>
        /// Provides dummy values for global constants dependant on the instrument type, for use
        /// in designer mode only.
        /// </summary>
        private class DumbInstrumentValues : IPrometheusInstrumentValues
        {
            /// <summary>
            /// Writes the current call stack to DIV.log in the temp folder as a best-effort trace.
            /// If the file cannot be opened, the trace is skipped and the check below still runs.
            /// </summary>
            internal DumbInstrumentValues(InstrumentProperties parent)
            {
                System.IO.StreamWriter log = null;
                try
                {
                    log = System.IO.File.AppendText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DIV.log"));
                    log.WriteLine();
                    log.WriteLine(DateTime.Now.ToString("o"));
                }
                catch
                {
                }
                bool found = false;
                System.Diagnostics.StackTrace stackTrace = new System.Diagnostics.StackTrace();
                // Walks the frames from the innermost outward and stops at the first whose
                // declaring type's full name starts with Microsoft.VisualStudio, ignoring case.
                // Reaching the end of the stack without such a frame leads to the exception below.
                foreach (System.Diagnostics.StackFrame curFrame in stackTrace.GetFrames())
                {
                    System.Reflection.MethodBase method = curFrame.GetMethod();
                    if (method != null)
                    {
                        if (log != null)
                        {
                            log.WriteLine(curFrame.ToString() + " ==> " + method.DeclaringType.FullName);
                        }
                        if (method.DeclaringType.FullName.StartsWith("Microsoft.VisualStudio", StringComparison.InvariantCultureIgnoreCase))
                        {
                            found = true;
                            break;
                        }
                    }
                    else
                    {
                        if (log != null)
                        {
                            log.WriteLine(curFrame.ToString());
                        }
                    }
                }
                if (log != null)
                {
                    log.WriteLine("found = " + found.ToString());
                    log.WriteLine();
                    log.Close();
                    log.Dispose();
                }
                if (!found)
                {
                    // Thrown before InstrumentProperties is set, so no partly built object
                    // escapes, and the Singleton getter passes this exception on to its caller.
                    throw new NotSupportedException("Creating DumbInstrumentValues is not allowed outside of VS designer mode.");
                }
                // Keeps a back reference to the instance that created this object.
                InstrumentProperties = parent;
            }

            public decimal MassRangeMinimum
            {
                get { return 45; }
            }

            public decimal MassRangeMinimumTune
            {
                get { return 31; }
            }

            public decimal MassRangeMaximum
            {
                get { return 5000; }
            }

            public int MassRangeFractionsRange
            {
                get { return 1; }
            }

            public decimal MassRangeDefaultMinimum
            {
                get { return 49; }
            }

            public decimal MassRangeDefaultMaximum
            {
                get { return 1300; }
            }

            public decimal MassRangeMinimumCutOff
            {
                get { return 1500; }
            }

            public decimal MassRangeMinimumSpan
            {
                get { return 0.7M; }
            }

            public decimal MassRangeLowerStitchedScanMaximum
            {
                // The lower stitched scan maximum is the mass range minimum, 45.
                get { return MassRangeMinimum; }
            }

            public int MassRangeRatioMaximum
            {
                get { return 17; }
            }

            public decimal MassRangeEpsilonRange
            {
                get { return 0.1M; }
            }

            public decimal IsolationRangeMinimum
            {
                // The isolation range values mirror the mass range values; for example,
                // IsolationRangeMaximum is 5000 and IsolationRangeDefaultMinimum is 49.
                get { return MassRangeMinimum; }
            }

            public decimal IsolationRangeMinimumTune
            {
                get { return MassRangeMinimumTune; }
            }

            public decimal IsolationRangeMaximum
            {
                get { return MassRangeMaximum; }
            }

            public int IsolationRangeFractionsRange
            {
                get { return MassRangeFractionsRange; }
            }

            public decimal IsolationRangeDefaultMinimum
            {
                get { return MassRangeDefaultMinimum; }
            } 

            public decimal IsolationRangeDefaultMaximum
            {
                get { return MassRangeDefaultMaximum; }
            }

            public decimal IsolationRangeMinimumCutOff
            {
                get { return MassRangeMinimumCutOff; }
            }

            public decimal IsolationRangeMinimumSpan
            {
                get { return MassRangeMinimumSpan; }
            }

            public decimal IsolationRangeLowerStitchedScanMaximum
            {
                // Chains through IsolationRangeMinimum to MassRangeMinimum, so it is also 45.
                get { return IsolationRangeMinimum; }
            }

            public int IsolationRangeRatioMaximum
            {
                get { return MassRangeRatioMaximum; }
            }

            public decimal IsolationRangeSwitchingSpan
            {
                get { return 23; }
            }

            public decimal IsolationWindowExtendedMaximum
            {
                get { return 800; }
            }

            public decimal IsolationWidthDummy
            {
                get { throw new NotImplementedException(); }
            }

            public decimal IsolationWidthDefault
            {
                get { throw new NotImplementedException(); }
            }

            public bool SetIsolationToScanRangeIfNotFragmenting
            {
                get { return true; }
            }

            public bool CanTurnOffIsolation
            {
                get { return false; }
            }

            public Brimerel.MethodEditor.Link.CollisionEnergyMode CollisionEnergyMode
            {
                get { return Brimerel.MethodEditor.Link.CollisionEnergyMode.NCE; }
            }

            public Brimerel.MethodEditor.Link.CollisionEnergyMode CollisionEnergyModeDefault
            {
                get { return Brimerel.MethodEditor.Link.CollisionEnergyMode.HCD; }
            }

            /// <summary>
            /// Returns the same value for every collision energy mode, and the mode argument is
            /// never read; the minimum, maximum and fractions methods below work the same way.
            /// </summary>
            public decimal GetCollisionEnergyDefaultUi(Brimerel.MethodEditor.Link.CollisionEnergyMode mode)
            {
                return 14;
            }

            public decimal GetCollisionEnergyMinimum(Brimerel.MethodEditor.Link.CollisionEnergyMode mode)
            {
                return 7;
            }

            public decimal GetCollisionEnergyMaximum(Brimerel.MethodEditor.Link.CollisionEnergyMode mode)
            {
                return 77;
            }

            public int GetCollisionEnergyFractions(Brimerel.MethodEditor.Link.CollisionEnergyMode mode)
            {
                return 2;
            }

            public decimal GetCollisionEnergyEpsilon(Brimerel.MethodEditor.Link.CollisionEnergyMode mode)
            {
                throw new NotImplementedException();
            }

            public decimal SourceCidMinimum
            {
                get { return 7; }
            }

            public decimal SourceCidMaximum
            {
                get { return 90; }
            }

            public int SourceCidFractions
            {
                get { return 2; }
            }

            public decimal SourceCidDefaultUi
            {
                get { throw new NotImplementedException(); }
            }

            public decimal SourceCidSketchMinimum
            {
                get { throw new NotImplementedException(); }
            }

            public decimal SourceCidSketchMaximum
            {
                get { throw new NotImplementedException(); }
            }

            public decimal SourceCidExperimentDefault
            {
                get { throw new NotImplementedException(); }
            }

            public string SystemTemplatePath
            {
                get { return null; }
            }

            public Brimerel.MethodEditor.Link.Data.ITuneInformationReference[] SelectableTunefileReferences
            {
                get
                {
                    throw new NotImplementedException();
                }
                set
                {
                    throw new NotImplementedException();
                }
            }

            public Brimerel.Exactive.Licensing.LicenseDescriptionDictionary SelectableLicenses
            {
                get
                {
                    throw new NotImplementedException();
                }
                set
                {
                    throw new NotImplementedException();
                }
            }

            public InstrumentProperties InstrumentProperties
            {
                get;
                set;
            }

            public decimal ScanEventTimeMinimumDuration
            {
                get { throw new NotImplementedException(); }
            }

            public InstrumentType[] AcceptedTuneFileInstrumentTypes
            {
                get { throw new NotImplementedException(); }
            }

            public int[] ResolutionValues
            {
                get { throw new NotImplementedException(); }
            }

            public int FindResolution(int resolution)
            {
                throw new NotImplementedException();
            }

            public int ResolutionDefault
            {
                get { throw new NotImplementedException(); }
            }

            public int ResolutionD20Default
            {
                get { throw new NotImplementedException(); }
            }

            public int[] AgcTargetValues
            {
                get { throw new NotImplementedException(); }
            }

            public int FindAgcTarget(int target)
            {
                throw new NotImplementedException();
            }

            public int AgcTargetDefault
            {
                get { throw new NotImplementedException(); }
            }

            public int ParsePolarity(string polarity)
            {
                throw new NotImplementedException();
            }

            public decimal[] MaxInjectTimes
            {
                // Builds a new array on each read, so a caller who modifies the returned array
                // does not affect later reads.
                get { return new decimal[] { 4, 40, 400, 2476 }; }
            }

            public decimal MaxInjectTimeMinimum
            {
                get { return 3; }
            }

            public decimal MaxInjectTimeMaximum
            {
                get { return 3010; }
            }

            public decimal MaxInjectTimeDefault
            {
                get { throw new NotImplementedException(); }
            }

            public int MaxInjectTimeFractions
            {
                get { return 0; }
            }

            public int MicroscansMaximum
            {
                get { throw new NotImplementedException(); }
            }

            public int MicroscansDefault
            {
                get { throw new NotImplementedException(); }
            }

            public decimal? SteppedCollisionEnergyDefault
            {
                get { throw new NotImplementedException(); }
            }

            public int Loop_CountMaximum
            {
                get { throw new NotImplementedException(); }
            }

            public int Loop_CountDefault
            {
                get { throw new NotImplementedException(); }
            }

            public int MsxCountMaximum
            {
                get { throw new NotImplementedException(); }
            }

            public int MsxCountDefault
            {
                get { throw new NotImplementedException(); }
            }

            public decimal UnderfillMaximum
            {
                get { throw new NotImplementedException(); }
            }

            public decimal UnderfillMinimum
            {
                get { throw new NotImplementedException(); }
            }

            public decimal UnderfillDefault
            {
                get { throw new NotImplementedException(); }
            }

            public int DefaultChargeStateMaximum
            {
                get { throw new NotImplementedException(); }
            }

            public int DefaultChargeStateDefault
            {
                get { throw new NotImplementedException(); }
            }

            public decimal IntensityThresholdUpperMaximum
            {
                get { throw new NotImplementedException(); }
            }

            public decimal IntensityThresholdMinimumDefault
            {
                get { throw new NotImplementedException(); }
            }

            public decimal IntensityThresholdMaximumDefault
            {
                get { throw new NotImplementedException(); }
            }

            public int ExcludeIsotopesDefault
            {
                get { throw new NotImplementedException(); }
            }

            public decimal DynamicExclusionMaximum
            {
                get { throw new NotImplementedException(); }
            }

            public decimal DynamicExclusionDefault
            {
                get { throw new NotImplementedException(); }
            }

            public int ChargeSetBitLastVisible
            {
                get { throw new NotImplementedException(); }
            }

            public int ChargeSetBitMaximum
            {
                get { throw new NotImplementedException(); }
            }

            public int ChargeExclusionMaskMaximum
            {
                get { throw new NotImplementedException(); }
            }

            public int ChargeExclusionMaskDefault
            {
                get { throw new NotImplementedException(); }
            }

            public decimal LcHoldoffRangeMinimum
            {
                get { throw new NotImplementedException(); }
            }

            public decimal LcHoldoffRangeMaximum
            {
                get { throw new NotImplementedException(); }
            }

            public int LcHoldoffRangeFractionsRange
            {
                get { throw new NotImplementedException(); }
            }

            public decimal LcHoldoffRangeIncrement
            {
                get { throw new NotImplementedException(); }
            }

            public decimal LcHoldoffRangeDefaultMinimum
            {
                get { throw new NotImplementedException(); }
            }

            public decimal LcHoldoffRangeDefaultMaximum
            {
                get { throw new NotImplementedException(); }
            }

            public decimal DdFirstMassMaximum
            {
                get { throw new NotImplementedException(); }
            }

            public decimal DdFirstMassMinimum
            {
                get { throw new NotImplementedException(); }
            }

            public int DdFirstMassFractions
            {
                get { throw new NotImplementedException(); }
            }

            public decimal DdFirstMassEpsilonRange
            {
                get { throw new NotImplementedException(); }
            }

            public decimal DdFirstMassDefault
            {
                get { throw new NotImplementedException(); }
            }

            public int PickOtherIfIdleDefault
            {
                get { throw new NotImplementedException(); }
            }

            public int RequirePeptideIsodistanceDefault
            {
                get { throw new NotImplementedException(); }
            }

            public bool ParseMwInsteadOfMz(string toggle)
            {
                throw new NotImplementedException();
            }

            public int MwInsteadOfMzDefault
            {
                get { throw new NotImplementedException(); }
            }

            public string Dash
            {
                get { return "―"; }
            }

            public decimal IsolationOffsetMaximum
            {
                get { return 17; }
            }

            public Experiment.Selection? ExperimentSelection
            {
                get;
                set;
            }

            public void GetAdductsAndDefaults(out string[] adductsPositive, out string[] lossesPositive, out string[] adductsNegative, out string[] lossesNegative, out string defaultPositive, out string defaultNegative)
            {
                // Sets every output to null, since out parameters must be assigned before the
                // method returns.
                adductsPositive = lossesPositive = adductsNegative = lossesNegative = null;
                defaultPositive = defaultNegative = null;
            }

            public int ChargeStateMaximum
            {
                get { return 100; }
            }

            public virtual string[] GetGlobalValueNames()
            {
                throw new NotImplementedException();
            }

            public virtual string GetGlobalValueName(string name, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }

            public virtual object GetGlobalValue(string name, out System.ComponentModel.TypeConverter converter)
            {
                throw new NotImplementedException();
            }

            public virtual void SetGlobalValue(string name, object value)
            {
                throw new NotImplementedException();
            }

            public virtual string GetGlobalValueHelp(string name, System.Globalization.CultureInfo culture)
            {
                throw new NotImplementedException();
            }

            public decimal DefaultMassTolerancePpm
            {
                get { return 7; }
            }
        }

        /// <summary>
        /// Returns null in the base class, so the InstrumentValues getter yields null for a plain
        /// instance. Subclasses override this to supply values for the current type.
        /// </summary>
        protected virtual IPrometheusInstrumentValues GetDefaultInstrumentValues()
        {
            return null;
        }

        public IPrometheusInstrumentValues InstrumentValues
        {
            get
            {
                // Filled lazily. While the field is null, every read calls
                // GetDefaultInstrumentValues again, so a subclass can return values for the type
                // current at that moment, including after Evaluate has cleared the cache on a type
                // change.
                if (m_instrumentValues == null)
                {
                    m_instrumentValues = GetDefaultInstrumentValues();
                }
                return m_instrumentValues;
            }
            protected set
            {
                // Protected, so only this class and its subclasses install values; the Singleton
                // getter uses it for the fallback instance.
                m_instrumentValues = value;
            }
        }

        public override string ToString()
        {
            // Produces the format Evaluate parses: entries joined by "; ", a space after each
            // name, attributes joined by ", ", and '=' only when the value is non-null. Example:
            // Analyzer with Orbitrap=D20 and HCD with no attributes give "Analyzer Orbitrap=D20;
            // HCD", in dictionary enumeration order, and Evaluate reads that back into the same
            // entries.
            StringBuilder result = new StringBuilder(80);
            foreach (KeyValuePair<string, Dictionary<string, string>> kvp in m_properties)
            {
                if (result.Length != 0)
                {
                    result.Append("; ");
                }
                result.Append(kvp.Key);
                // An empty attribute dictionary writes just the name, since the inner loop appends
                // nothing.
                if (kvp.Value != null)
                {
                    bool first = true;
                    foreach (KeyValuePair<string, String> kvp2 in kvp.Value)
                    {
                        result.Append(first ? " " : ", ");
                        first = false;
                        result.Append(kvp2.Key);
                        if (kvp2.Value != null)
                        {
                            result.Append('=');
                            result.Append(kvp2.Value);
                        }
                    }
                }
            }
            return result.ToString();
        }

        // dictionary mapping key names to a dictionary of property names and values. The
        // value in this inner dictionary may be null.
        private Dictionary<string, Dictionary<string, string>> m_properties = new Dictionary<string, Dictionary<string, string>>(StringComparer.InvariantCultureIgnoreCase);
        // holds the singleton instance
        private static InstrumentProperties m_singleton = null;
        // holds the instrument type
        private InstrumentType m_type;
        /// <summary>
        /// Holds the cached type-dependent values. Evaluate clears it when the computed type
        /// changes, and the next InstrumentValues read refills it.
        /// </summary>
        private IPrometheusInstrumentValues m_instrumentValues = null;
    }
}
