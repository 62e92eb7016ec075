using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Brimerel.Prometheus.IoWrapper;

namespace Brimerel.Prometheus.FileIO
{
    /// <summary>
    /// Scans an information data specification and produces an array with the <see cref="IwHeaderItem"/> items, corresponding to the valueDescriptors.
    /// </summary>
    public static class DataHeaderParser
    {
        /// <summary>
        /// The wrapper, that is used as factory to create wrapper objects (that are used in the produced results).
        /// </summary>
        private static WrapperBase m_wrapper;

        /// <summary>
        /// Scans an valueDescriptors encoding string and does the specified action with each item.
        /// </summary>
        /// <param name="values">The string that contains the valueDescriptors descriptors to scan.</param>
        /// <param name="initialSize">The action to call when the initial size is known.</param>
        /// <param name="none">The action to call when a none valueDescriptors string comes along.</param>
        /// <param name="yesNo">The action to call when a yes/no valueDescriptors string comes along.</param>
        /// <param name="onOff">The action to call when a on/off valueDescriptors string comes along.</param>
        /// <param name="trueFalse">The action to call when a true/false valueDescriptors string comes along.</param>
        /// <param name="valueInt32">The action to call when a int32 valueDescriptors string comes along.</param>
        /// <param name="valueDouble">The action to call when a double or scientific valueDescriptors string comes along.</param>
        /// <param name="valueString">The action to call when a char valueDescriptors string comes along.</param>
        /// <param name="valueUnicode">The action to call when a unicode valueDescriptors string comes along.</param>
        /// <returns>Null or an error string if scanning becomes impossible.</returns>
        private static string Scan( string values,
                                    Action<int> initialSize, Action<int, string> none, Action<int, string> yesNo,
                                    Action<int, string> onOff, Action<int, string> trueFalse,
                                    Action<int, string> valueInt32, Action<int, string, int, bool> valueDouble,
                                    Action<int, string, int> valueString, Action<int, string, int> valueUnicode )
        {
            string retval = null;
            // Null input is not an error. No callback runs and null is returned.
            if (values == null)
            {
                return retval;
            }

            // we can have up to 4 lines with that kind of information, but just \r or \n are not useful at all
            string[] items = values.Split( new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries );
            // Splitting on both '\r' and '\n' with empty entries removed means "\r\n" line ends
            // produce no blank items.
            if (items.Length == 0)
            {
                return retval;
            }
            // A single whitespace-only line counts as no data. initialSize is not called, so
            // callers keep their null result.
            if (items.Length == 1 && items[0].Trim() == string.Empty)
            {
                // Some RAW files have empty LabelsDB streams.
                return retval;
            }
            // This runs exactly once, before any item callback, with the line count. Every later
            // index lies in 0..items.Length-1, and each index gets exactly one callback.
            initialSize( items.Length );

            for (int index = 0; index < items.Length; index++)
            {
                string item = items[index].Trim();
                // A blank line among others still yields a "none" item, so item positions stay
                // aligned with line positions.
                if (item == string.Empty)
                {
                    none( index, string.Empty );
                    continue;
                }

                // Only the first blank or tab separates type from name, so names may contain
                // spaces. "double[3] Peak Area" gives type "double[3]" and name "Peak Area"; a
                // type with no name gets an empty name.
                string[] parts = item.Split( new char[] { ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries );
                string type = parts[0];
                string name = (parts.Length == 2) ? parts[1] : string.Empty;

                // Type names are matched exactly, including case.
                switch (type)
                {
                    case "none":
                        none( index, name );
                        continue;

                    case "YesNo":
                        yesNo( index, name );
                        continue;

                    case "OnOff":
                        onOff( index, name );
                        continue;

                    case "TrueFalse":
                        trueFalse( index, name );
                        continue;

                    case "int32":
                        valueInt32( index, name );
                        continue;
                }

                // Sized types have the form prefix[n]. For "char[20]" the bracket is at 4 and
                // Substring(5, 2) gives "20". NumberStyles.None accepts digits only, so "char[]"
                // and "char[-1]" fail.
                int bracketIndex = type.IndexOf( '[' );
                int fractionalOrLength;
                if (bracketIndex < 0 || type[type.Length - 1] != ']' || !int.TryParse(
                    type.Substring( bracketIndex + 1, type.Length - bracketIndex - 2 ),
                    NumberStyles.None,
                    NumberFormatInfo.InvariantInfo,
                    out fractionalOrLength ))
                {
                    // A bad item becomes a "none" placeholder and scanning goes on. retval keeps
                    // only the last error message.
                    retval = "Invalid information data type \"" + type + "\"";
                    none( index, "<strange format item \"" + type + "\">" );
                    continue;
                }

                switch (type.Substring( 0, bracketIndex ))
                {
                    // double and scientific share one callback and the flag tells them apart. The
                    // number in brackets is the count of fractional digits.
                    case "double":
                        valueDouble( index, name, fractionalOrLength, false );
                        continue;

                    case "scientific":
                        valueDouble( index, name, fractionalOrLength, true );
                        continue;

                    // For char and unicode the number in brackets is the length in characters.
                    case "char":
                        valueString( index, name, fractionalOrLength );
                        continue;

                    case "unicode":
                        valueUnicode( index, name, fractionalOrLength );
                        continue;

                    default:
                        retval = "Invalid information data type \"" + type + "\"";
                        none( index, "<strange format item \"" + type + "\">" );
                        continue;
                }
            }

            return retval;
        }

        /// <summary>
        /// Scans an valueDescriptors encoding string into an array and the number of bytes that one set of values consumes
        /// when a only machined representation exists.
        /// </summary>
        /// <param name="values">The string that contains the valueDescriptors descriptors to scan.</param>
        /// <param name="valueDescriptors"> The correspondingly created array of items.</param>
        /// <param name="bytes">The number of bytes one set of values consumes when a only machined format exists.</param>
        /// <returns>Null or an error string if scanning becomes impossible.</returns>
        internal static string Scan( string values, out IwHeaderItem[] valueDescriptors, out int bytes )
        {
            IwHeaderItem[] retval = null;

            // This is assigned on every call, and the lambdas below read this static field.
            m_wrapper = WrapperBase.Singleton;
            int byteSize = 0;

            // Bytes per set: YesNo, OnOff and TrueFalse 1; int32 4; double or scientific 8
            // whatever the digits; char[n] n; unicode[n] 2n; none 0. Example: "int32 A",
            // "double[2] B", "char[10] C", "unicode[5] D" gives 4 + 8 + 10 + 10 = 32.
            string err = Scan( values, 
                ( size ) => retval = new IwHeaderItem[size],
                ( index, name ) => 
                    retval[index] = m_wrapper.CreateHeaderItem( name, GenericDataTypes.Object, 0, false ),
                ( index, name ) =>
                {
                    retval[index] = m_wrapper.CreateHeaderItem( name, GenericDataTypes.YesNo, 0, false );
                    ++byteSize;
                },
                ( index, name ) =>
                {
                    retval[index] = m_wrapper.CreateHeaderItem( name, GenericDataTypes.OnOff, 0, false );
                    ++byteSize;
                },
                ( index, name ) =>
                {
                    retval[index] = m_wrapper.CreateHeaderItem( name, GenericDataTypes.TrueFalse, 0, false );
                    ++byteSize;
                },
                ( index, name ) =>
                {
                    retval[index] = m_wrapper.CreateHeaderItem( name, GenericDataTypes.Int32, 0, false );
                    byteSize += 4;
                },
                ( index, name, fractionalDigits, scientific ) =>
                {
                    retval[index] = m_wrapper.CreateHeaderItem( name, GenericDataTypes.Double, fractionalDigits, scientific );
                    byteSize += 8;
                }, 
                ( index, name, length ) =>
                {
                    retval[index] = m_wrapper.CreateHeaderItem( name, GenericDataTypes.AnsiString, length, false );
                    byteSize += length;
                },
                ( index, name, length ) =>
                {
                    retval[index] = m_wrapper.CreateHeaderItem( name, GenericDataTypes.UnicodeString, length, false );
                    byteSize += 2 * length;
                } );

            // With null or empty input the array stays null and bytes is 0. On error the array is
            // still filled, with Object placeholders for the bad items.
            valueDescriptors = retval;
            bytes = byteSize;
            return err;
        }

        /// <summary>
        /// Scans an valueDescriptors encoding string and produces an <see cref="DataHeader.DataItemBunch"/> object from that.
        /// </summary>
        /// <param name="values">The string that contains the valueDescriptors descriptors to scan.</param>
        /// <param name="bunch">The <see cref="DataHeader.DataItemBunch"/> object that was produced on success, otherwise null.</param>
        [SuppressMessage( "Microsoft.Design", "CA1062:Validate arguments of public methods",
            Justification = "False positive caused by Scan's lambda expression." )]
        [SuppressMessage( "Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Only return null if any exception is caught." )]
        public static void Scan( string values, out DataHeader.DataItemBunch bunch )
        {
            DataHeader.DataItemBunch retval = null;
            // "none" and blank lines are dropped here. The bunch then holds only typed entries,
            // and its order stops matching line positions when such lines occur.
            if (Scan( values,
                ( size ) => retval = new DataHeader.DataItemBunch(),
                ( index, name ) => { return; },
                ( index, name ) => retval.AddYesNo( name ),
                ( index, name ) => retval.AddOnOff( name ),
                ( index, name ) => retval.AddTrueFalse( name ),
                ( index, name ) => retval.AddInt32( name ),
                ( index, name, fractionalDigits, scientific ) => retval.AddDouble( name, fractionalDigits, scientific ),
                ( index, name, length ) => retval.AddAnsiString( name, length ),
                ( index, name, length ) => retval.AddUnicodeString( name, length ) ) != null)
            {
                // Any invalid item discards the whole bunch. Null or empty input also gives null,
                // but without an error.
                retval = null;
            }

            bunch = retval;
        }
    }
}
