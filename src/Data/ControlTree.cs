using System;
using System.Globalization;

using Brimerel.Prometheus.Cmd.Net;
using Brimerel.Prometheus.Cmd.Net.InstrumentControl;

namespace Brimerel.Prometheus.Data
{
    #region ControlTreeHandle
    /// <summary>
    /// Class representing a handle into the control tree.
    /// </summary>
    [Serializable]
    public class ControlTreeHandle : IComparable
    {
        #region Data
        /// <summary>
        /// Raw node value. Equality, hashing, ordering and IsRoot all use only this number.
        /// </summary>
        private UInt64 m_nodeHandle;
        #endregion

        #region Construction
        /// <summary>
        /// Constructor to create handle object.
        /// </summary>
        /// <param name="nodeHandle"></param>
        public ControlTreeHandle(UInt64 nodeHandle)
        {
            m_nodeHandle = nodeHandle;
        }
        /// <summary>
        /// Create handle from well-known node id
        /// </summary>
        /// <param name="nodeId">node well-known node identifier</param>
        public ControlTreeHandle(WellKnownNode nodeId)
        {
            // The handle takes the numeric value of the enum member, so it equals any handle built
            // from that same number.
            m_nodeHandle = (UInt64)nodeId;
        }
        #endregion

        #region Operators
        /// <summary>
        /// Cast to UInt64 allowed.
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        public static explicit operator UInt64(ControlTreeHandle val) { return val.m_nodeHandle; }

        /// <summary>
        /// Operator == overloaded
        /// </summary>
        /// <param name="val1"></param>
        /// <param name="val2"></param>
        /// <returns></returns>
        public static bool operator== (ControlTreeHandle val1, ControlTreeHandle val2)
        {
            // The casts to object keep these null tests from calling this operator again. Two
            // nulls are equal and one null is unequal; otherwise the raw values decide.
            if ((object)val1 == null)
                return (object)val2 == null;
            if ((object)val2 == null)
                return false;
            return val1.m_nodeHandle == val2.m_nodeHandle;
        }

        /// <summary>
        /// Operator != overloaded
        /// </summary>
        /// <param name="val1"></param>
        /// <param name="val2"></param>
        /// <returns></returns>
        public static bool operator!= (ControlTreeHandle val1, ControlTreeHandle val2)
        {
            // if both are null return true, since == returns true !
            if ((object)val1 == null)
                    return (object)val2 != null;
            // Mirrors operator== case by case so that != is always its exact negation.
            if ((object)val2 == null)
                return true;    // r1 is not null, r2 is null
            return !(val1.m_nodeHandle == val2.m_nodeHandle);
        }

        /// <summary>
        /// Overrides checks equality for object
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        public override bool Equals(object o)
        {
            ControlTreeHandle   other = o as ControlTreeHandle;
            // A null or non-handle argument is never equal. The cast to object avoids the
            // overloaded operator.
            if ((object)other == null) return false;
            return other == this;
        }

        /// <summary>
        /// Over- and underflow is simply ignored
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Built from the raw value only, so handles that compare equal hash alike.
            return m_nodeHandle.GetHashCode();
        }
        #endregion

        #region Interface
        /// <summary>
        /// Returns the well-known name for this node, if existent like Acquisition.
        /// </summary>
        /// <returns>The well-known name-</returns>
        public string GetKnownName()
        {
            // Enum.GetName returns null when no member has this value, and ToString relies on
            // that.
            return Enum.GetName(typeof(WellKnownNode), m_nodeHandle);
        }

        /// <summary>
        /// Returns a string representing the value of this ControlTreeHandle.
        /// </summary>
        /// <returns>String representing the value</returns>
        public override string ToString()
        {
            string  knownName = GetKnownName();

            // An unmatched value of 255 prints as "node[0xFF]"; a matched one prints the member
            // name inside the brackets.
            if (knownName == null)
                return String.Format("node[0x{0:X}]", m_nodeHandle);
            else
                return String.Format("node[{0}]", knownName);
        }

        /// <summary>
        /// Returns True if this handle arose from initialising it with WellKnownNode.Root
        /// (or methods leading to it, like InvalidHandle or DefaultRoot).
        /// </summary>
        public bool IsRoot
        {
            // True only for the raw value 0.
            get { return m_nodeHandle == 0; }
        }

        // WellKnownNodes
        private static readonly ControlTreeHandle m_root = new ControlTreeHandle(WellKnownNode.Root);
        /// <summary>
        /// These are shared instances. Because comparison is by value, a freshly built handle for
        /// the same node equals them too.
        /// </summary>
        private static readonly ControlTreeHandle m_acquisition = new ControlTreeHandle(WellKnownNode.InstrumentAcquisition);
        private static readonly ControlTreeHandle m_virtualInstrument = new ControlTreeHandle(WellKnownNode.VirtualInstrument);
        private static readonly ControlTreeHandle m_methodValidation = new ControlTreeHandle(WellKnownNode.MethodValidation);
        private static readonly ControlTreeHandle m_consoleMessage = new ControlTreeHandle(WellKnownNode.ConsoleMessage);
        private static readonly ControlTreeHandle m_version = new ControlTreeHandle(WellKnownNode.Version);
        private static readonly ControlTreeHandle m_procedures = new ControlTreeHandle(WellKnownNode.Procedures);
        private static readonly ControlTreeHandle m_userRole = new ControlTreeHandle(WellKnownNode.UserRole);
        private static readonly ControlTreeHandle m_plotCommand = new ControlTreeHandle(WellKnownNode.PlotCommand);
        private static readonly ControlTreeHandle m_tuneFile = new ControlTreeHandle(WellKnownNode.TuneFile);
        private static readonly ControlTreeHandle m_properties = new ControlTreeHandle(WellKnownNode.Properties);

        /// <summary>
        /// Well-known node for the control tree root.
        /// </summary>
        public static ControlTreeHandle Root { get { return m_root; } }
        /// <summary>
        /// Well-known node for the instrument acquisition subtree.
        /// </summary>
        public static ControlTreeHandle Acquisition { get { return m_acquisition; } }
        /// <summary>
        /// Well-known node for the virtual instrument subtree.
        /// </summary>
        public static ControlTreeHandle VirtualInstrument { get { return m_virtualInstrument; } }
        /// <summary>
        /// Well-known node for the method validation subtree.
        /// </summary>
        public static ControlTreeHandle MethodValidation { get { return m_methodValidation; } }
        /// <summary>
        /// Well-known node for the console message.
        /// </summary>
        public static ControlTreeHandle ConsoleMessage { get { return m_consoleMessage; } }
        /// <summary>
        /// Well-known node for the software version.
        /// </summary>
        public static ControlTreeHandle Version { get { return m_version; } }
        /// <summary>
        /// Well-known node for the list of procedures.
        /// </summary>
        public static ControlTreeHandle Procedures { get { return m_procedures; } }
        /// <summary>
        /// Well-known node for the user role.
        /// </summary>
        public static ControlTreeHandle UserRole { get { return m_userRole; } }
        /// <summary>
        /// Well-known node for the scan graph control.
        /// </summary>
        public static ControlTreeHandle PlotCommand { get { return m_plotCommand; } }
        /// <summary>
        /// Well-known node for blob storing the current method as a tune file.
        /// </summary>
        public static ControlTreeHandle TuneFile { get { return m_tuneFile; } }
        /// <summary>
        /// Well-known node for runtime properties with respect to the instrument control.
        /// </summary>
        public static ControlTreeHandle Properties { get { return m_properties; } }
        #endregion

        #region IComparable Members

        /// <summary>
        /// Orders by the unsigned raw value. A null or non-handle argument returns 1, so this
        /// handle sorts after it.
        /// </summary>
        public int CompareTo(object o)
        {
            ControlTreeHandle other = o as ControlTreeHandle;
            if (other == null || this.m_nodeHandle > other.m_nodeHandle)
                return 1;
            else if (this.m_nodeHandle < other.m_nodeHandle)
                return -1 ;
            return 0;
        }

        #endregion
    }
    #endregion

    #region ControlTreeData
    /// <summary>
    /// Value class used for data subscriptions.
    /// </summary>
    [Serializable]
    public class ControlTreeData
    {
        #region Data
        /// <summary>
        /// Fields are set only in the constructor, so an instance never changes after creation.
        /// </summary>
        private DataStatus              m_status;
        private string                  m_value;
        private string                  m_unit;
        private string                  m_help;
        private ControlTreeSubscriber   m_subscriber;
        #endregion

        /// <summary>
        /// Constructor to create value object.
        /// </summary>
        /// <param name="subscriber"></param>
        /// <param name="status"></param>
        /// <param name="value"></param>
        /// <param name="unit"></param>
        /// <param name="help"></param>
        public ControlTreeData(ControlTreeSubscriber subscriber,
                               DataStatus status,
                               string value,
                               string unit,
                               string help)
        {
            m_subscriber = subscriber;
            m_status = status;
            m_value = value;
            m_unit = unit;
            m_help = help;
        }

        #region Properties
        /// <summary>
        /// Get the ControlTreeSubscriber belonging to the node.
        /// For more information on the type see ControlTreeSubscriber.
        /// </summary>
        public ControlTreeSubscriber Subscriber { get { return m_subscriber; } }
        /// <summary>
        /// Get the status flag of the ControlTreeData object.
        /// </summary>
        public DataStatus Status { get { return m_status; } }
        /// <summary>
        /// get the string value of the ControlTreeData object.
        /// </summary>
        public string Value { get { return m_value; } }
        /// <summary>
        /// Get the unit of the ControlTreeData object (optional).
        /// </summary>
        public string Unit { get { return m_unit; } }
        /// <summary>
        /// Get the help string of the corresponding node (optional. may by an empty string).
        /// </summary>
        public string Help { get { return m_help; } }
        #endregion Properties


        #region Overrides System.Object
        /// <summary>
        /// Delivers true when the Value object contents are the same; return false otherwise.
        /// </summary>
        /// <param name="o"></param>
        /// <returns></returns>
        public override bool Equals(object o)
        {
            ControlTreeData other = o as ControlTreeData;
            if (other == null)
                return false;

            // All five fields must match. Strings are compared by content, and two nulls count as
            // a match.
            if (m_help != other.m_help ||
                m_status != other.m_status ||
                m_subscriber != other.m_subscriber ||
                m_unit != other.m_unit ||
                m_value != other.m_value)
                return false;
            return true;
        }

        /// <summary>
        /// Overflows are simply ignored.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode()
        {
            // Sum of the field hashes, with null fields adding nothing.
            int     hashCode = m_status.GetHashCode();

            if (m_subscriber != null)
                hashCode += m_subscriber.GetHashCode();
            if (m_value != null)
                hashCode += m_value.GetHashCode();
            if (m_unit != null)
                hashCode += m_unit.GetHashCode();
            if (m_help != null)
                hashCode += m_help.GetHashCode();
            return hashCode;
        }
        #endregion Overrides System.Object
    }
    #endregion

    #region ControlTreeContextItem
    /// <summary>
    /// This class is used to identify the options to select for the Quantitation Mode property of a panel.
    /// </summary>
    [Serializable]
    public class ControlTreeContextItem
    {
        #region Enums
        /// <summary>
        /// Co-ordinates beteen C++ and C#.
        /// </summary>
        public enum ItemType
        {
            /// <summary>
            /// Property is not user selectable.
            /// </summary>
            NoSelection = 0,
            /// <summary>
            /// Indicating a separator in a selection.
            /// </summary>
            Separator,
            /// <summary>
            /// The property is selected like a comment.
            /// </summary>
            String,
            /// <summary>
            /// Selection form a list of strings.
            /// </summary>
            List,
            /// <summary>
            /// Selection form an integer range.
            /// </summary>
            IntRange,
            /// <summary>
            /// Selection form a float range.
            /// </summary>
            FloatRange
        }
        #endregion Enums

        #region Data
        private string m_name;
        private string m_selection;
        private string m_defaultValue;
        private string m_help;
        private ItemType m_type;
        #endregion Data

        #region Construction
        /// <summary>
        /// Create an instance of this class.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="selection"></param>
        /// <param name="defaultValue"></param>
        /// <param name="help"></param>
        private ControlTreeContextItem(string name, string selection, string defaultValue, string help)
        {
            m_name = name;
            m_selection = selection;
            m_defaultValue = defaultValue;
            m_help = help;
        }
        /// <summary>
        /// Factory method to create this class.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="selection"></param>
        /// <param name="defaultValue"></param>
        /// <param name="help"></param>
        /// <param name="item"></param>
        /// <returns></returns>
        static public bool Create(string name, string selection, string defaultValue, string help, out ControlTreeContextItem item)
        {
            // Every false return leaves item null.
            item = null;
            long start;
            long end;
            long currLong;

            // Null arguments become empty strings, so the checks below never dereference null and
            // a missing default counts as empty.
            if (null == selection)
                selection = string.Empty;
            if (null == defaultValue)
                defaultValue = string.Empty;
            if (null == help)
                help = string.Empty;

            // The name must be non-null and non-empty. A null name throws here instead of
            // returning false.
            if (0 == name.Length)
                return false;

            // A separator needs the exact name "---" with an empty selection and default. A "---"
            // with a selection is classified by the rules below.
            if ("---" == name && string.Empty == selection && string.Empty == defaultValue)
            {   // this is a separator
                item = new ControlTreeContextItem(name, selection, defaultValue, help);
                item.m_type = ItemType.Separator;
            }
            else if (string.Empty == selection)
            {   // not selectable by the user
                // When there is nothing to select, a default value is not allowed.
                if (string.Empty != defaultValue)
                    return false;

                item = new ControlTreeContextItem(name, selection, defaultValue, help);
                item.m_type = ItemType.NoSelection;
            }
            else if ("string" == selection)
            {
                item = new ControlTreeContextItem(name, selection, defaultValue, help);
                item.m_type = ItemType.String;
            }
            else if (-1 != selection.IndexOf(','))
            {   // this is a list
                string[] strList = selection.Split(',');
                bool containsDefaultItem = false;
                string defaultItem = defaultValue.Trim();

                foreach (string itemString in strList)
                {
                    if (itemString.Trim().Equals(defaultItem))
                    {
                        containsDefaultItem = true;
                        break;
                    }
                }
                if (!containsDefaultItem)
                    return false;
                item = new ControlTreeContextItem(name, selection, defaultValue, help);
                item.m_type = ItemType.List;
            }
            else if (ParseLongRange(selection, out start, out end) == true)
            {   // this is an integer range
                if (!Int64.TryParse(defaultValue, NumberStyles.Integer, CultureInfo.InvariantCulture.NumberFormat, out currLong))
                    return false;

                // The parser does not check that start <= end, so a reversed range such as "10-5"
                // rejects every default here.
                if (currLong < start || currLong > end)
                    return false;
                item = new ControlTreeContextItem(name, selection, defaultValue, help);
                item.m_type = ItemType.IntRange;
            }
            else
            {   // may be a float range
                // Reached only when the selection is not an integer range, e.g. "0.5-2.5". The
                // same inclusive bound check applies.
                double start2, end2;
                double currValue;

                if (ParseFloatRange(selection, out start2, out end2) == true)
                {   // this is a float range
                    if (!Double.TryParse(defaultValue, NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat, out currValue))
                        return false;

                    if (currValue < start2 || currValue > end2)
                        return false;
                    item = new ControlTreeContextItem(name, selection, defaultValue, help);
                    item.m_type = ItemType.FloatRange;
                }
                else
                    return false;
            }

            return true;
        }
        #endregion Construction

        #region Exported Interface
        /// <summary>
        /// This member returns the name.
        /// </summary>
        public string Name { get { return m_name; } }
        /// <summary>
        /// This member returns the selection.
        /// </summary>
        public string Selection { get { return m_selection; } }
        /// <summary>
        /// This member returns the default value.
        /// </summary>
        public string DefaultValue { get { return m_defaultValue; } }
        /// <summary>
        /// This member returns the item type.
        /// </summary>
        public ItemType Type { get { return m_type; } }
        /// <summary>
        /// This member returns the help.
        /// </summary>
        public string Help { get { return m_help; } }
        #endregion Exported Interface

        #region Interface
        /// <summary>
        /// Get the current initial string selection, if Type time fits.
        /// </summary>
        public void GetStringSelection(out string defaultString) 
        {
            // Each getter throws NotSupportedException unless Type matches, so callers check Type
            // first.
            if (ItemType.String != this.Type)
                throw new NotSupportedException("Item is not of type String to fulfill the request.");
            defaultString = this.DefaultValue;
        }
        /// <summary>
        /// Get the current initial string selection, if Type time fits.
        /// </summary>
        public void GetListSelection(out string[] list, out string defaultItem) 
        {
            if (ItemType.List != this.Type)
                throw new NotSupportedException("Item is not of type List to fulfill the request.");
            // Entries and default are trimmed on return; Selection itself keeps the original
            // spacing.
            list = this.Selection.Split(',');
            defaultItem = this.DefaultValue.Trim();
            for (int i = 0; i < list.Length; i++)
                list[i] = list[i].Trim();
        }
        /// <summary>
        /// Get the current initial integer selection with its range, if Type fits.
        /// </summary>
        public void GetIntSelection(out long min, out long max, out long defaultValue) 
        {
            if (ItemType.IntRange != this.Type)
                throw new NotSupportedException("Item is not of type IntRange to fulfill the request.");
            // The parse results are not checked. Create assigns IntRange only after this selection
            // and default parsed successfully, and the constructor is private, so both succeed
            // here.
            ParseLongRange(this.Selection, out min, out max);
            Int64.TryParse(this.DefaultValue, NumberStyles.Integer, CultureInfo.InvariantCulture.NumberFormat, out defaultValue);
        }
        /// <summary>
        /// Get the current initial double selection with its range, if Type fits. 
        /// </summary>
        public void GetFloatSelection(out double min, out double max, out double defaultValue) 
        {
            if (ItemType.FloatRange != this.Type)
                throw new NotSupportedException("Item is not of type IntRange to fulfill the request.");
            // Same reasoning as for the integer getter: FloatRange is assigned only after both
            // parses succeeded in Create.
            ParseFloatRange(this.Selection, out min, out max);
            Double.TryParse(this.DefaultValue, NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat, out defaultValue);
        }

        #region Helper
        //------------------------------------------------------------------
        private static bool ParseLongRange(string range, out long start, out long end)
        {   // range will only contain 'isdigit()' characters and the minus('-') character
            // Scans minus signs from right to left and takes the first split where both sides
            // parse. Index 0 is never a separator, so a leading minus stays the sign of start. The
            // scan starts at Length - 2 because a minus in the last position would leave end
            // empty. For "-5--3", the split at index 3 fails on "-5-", and the one at index 2
            // gives start -5 and end -3. Strings shorter than three characters never match.
            // NumberStyles.Integer allows surrounding whitespace, so "1 - 5" parses.
            start = end = 0L;

            // search for minus ...
            for (int lastMinus = range.Length - 2; lastMinus > 0; lastMinus = range.LastIndexOf('-', lastMinus - 1))
            {
                if (range[lastMinus] == '-')
                {
                    if (Int64.TryParse(range.Substring(0, lastMinus), NumberStyles.Integer, CultureInfo.InvariantCulture.NumberFormat, out start)
                            && Int64.TryParse(range.Substring(lastMinus + 1), NumberStyles.Integer, CultureInfo.InvariantCulture.NumberFormat, out end))
                        return true;
                }
            }
            return false;
        }
        //------------------------------------------------------------------
        private static bool ParseFloatRange(string range, out double start, out double end)
        {   // range will only contain 'isdigit()' characters and the minus('-') character
            // Same right-to-left scan as for integers, which lets an exponent sign stay inside a
            // number: for "1e-5-2" the split at index 4 gives start 1e-5 and end 2.
            // NumberStyles.Float admits decimal points, exponents and surrounding whitespace, but
            // no thousands separators.
            start = end = 0.0;

            // search for minus ...
            for (int lastMinus = range.Length - 2; lastMinus > 0; lastMinus = range.LastIndexOf('-', lastMinus - 1))
            {
                if (range[lastMinus] != '-')
                    continue;   // not interested in this char

                if (Double.TryParse(range.Substring(0, lastMinus), NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat, out start)
                        && Double.TryParse(range.Substring(lastMinus + 1), NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat, out end))
                    return true;
            }

            return false;
        }
        #endregion Helper
        #endregion Interface
    }
    #endregion
}
