namespace Brimerel.Prometheus.Privileges {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Globalization;
    using System.Text;
    
    /// <summary>
    /// Implements a type converter for the RoleItemContainer class. I.e. the container's format is
    /// extended by the ability to construct the container from or convert it into a string.
    /// </summary>
    public class PrivilegesConverter : TypeConverter {
        /// <summary>
        /// Holds a @TimeSpan set at 10957.266 days, which corresponds to 30 years.
        /// </summary>
        public static readonly TimeSpan MinimumCountingAsUnlimited = TimeSpan.FromDays(365.2422 * MinYearsCountingAsUnlimited);
        /// <summary>
        /// Holds a @TimeSpan set at 36524.22 days, which corresponds to 100 years.
        /// </summary>
        public static readonly TimeSpan MinimumCountingAsVoid = TimeSpan.FromDays(365.2422 * MinYearsCountingAsVoid);
        /// <summary>
        /// Holds the value 30, i.e. any timeout considered to be a span of 30 or more years is
        /// handled as if it is an endless timeout.
        /// </summary>
        public const int MinYearsCountingAsUnlimited = 30;
        /// <summary>
        /// Holds the value 100, i.e. any timeout considered to be a span of 100 or more years is
        /// handled as if it does not exist.
        /// </summary>
        public const int MinYearsCountingAsVoid = 100;

        /// <summary>
        /// Holds a @HashSet of Role.DefaultRoles which is used to speed up serialization.
        /// </summary>
        private static readonly HashSet<string> m_defaults = new HashSet<string>(Role.DefaultRoles, StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// Gets or sets a format string which is used when converting a date. If a null string is
        /// set the culture's LongDatePattern is used.
        /// <remarks>
        /// <para>
        /// <b>Do not use backslashes to quote characters within FormattingString.</b> This leads to
        /// at least one of the following errors:
        /// <list>
        ///   <item>Tread.CurrentThread.CurrentCulture.DateTimeFormat.LongDatePattern
        ///         not accepted, even if LongDatePatter returns "dddd, dd MMMM yyyy".</item>
        ///   <item>Least significant digit of the years can be different from the most significant
        ///         digit.</item>
        /// </list>
        /// </para>
        /// </remarks>
        /// </summary>
        public string FormattingString {get; set;}

        /// <summary>
        /// Returns whether this converter can convert an an object of the given type to an @string.
        /// </summary>
        /// <param name="context">An @ITypeDescriptorContext that provides a format context. Not
        /// used.</param>
        /// <param name="sourceType">A @Type that represents the type you want to convert from.
        /// </param>
        /// <returns>true if this converter can convert an an object of the given type to an @string,
        /// otherwise false.</returns>
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) {
            // Only strings can be parsed. context is ignored.
            return sourceType == typeof(string);
        }

        /// <summary>
        /// Returns whether this converter can convert an @string to an object of the given type.
        /// </summary>
        /// <param name="context">An @ITypeDescriptorContext that provides a format context. Not
        /// used.</param>
        /// <param name="destinationType">A @Type that represents the type you want to convert to.
        /// </param>
        /// <returns>true if this converter can convert an @string to an object of the given type,
        /// otherwise false.</returns>
        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType) {
            // Only string output is supported.
            return destinationType == typeof(string);
        }

        /// <summary>
        /// Creates a @Role.RoleItem from a string recieved by a given @CultureInfo.
        /// </summary>
        /// <param name="source">The string from which a @Role.RoleItem should be constructed.
        /// </param>
        /// <param name="culture">The @CultureInfo that determines the format of source.</param>
        /// <param name="now">A value which is used as the current time.</param>
        /// <param name="format">The format of the expiry date. If null, the culture's standard
        /// format is used.</param>
        /// <returns>A valid @Role.RoleItem.</returns>
        public static RoleItem ParseItem(string source, CultureInfo culture, DateTime now, string format) {
            if(culture.Equals(CultureInfo.InvariantCulture)) {
                // Invariant items have the form "1,<privilege>,<seconds from now>". The leading
                // "1" is checked but carries no value.
                string[] elements = source.Split(new char[]{','});
                if(elements.Length != 3) {
                    throw new ArgumentException("source does not have the expected format.");
                }
                if(elements[0].Trim() != "1") {
                    throw new ArgumentException("source does not have the expected format.");
                }
                int seconds;
                // The seconds are relative to "now", so a timeout read back is shifted by the time
                // between writing and reading.
                if(!int.TryParse(elements[2], NumberStyles.Integer, culture, out seconds)) {
                    throw new ArgumentException("source does not have the expected format.");
                }
                DateTime timeout;
                // Any negative count, including the -1 written by Format, means no expiry. Zero
                // yields a timeout equal to now, which Format treats as already expired.
                if(seconds < 0) {
                    timeout = DateTime.MaxValue;
                } else {
                    timeout = now.AddSeconds(seconds);
                }
                return new RoleItem(elements[1].Trim(), timeout);
            } else {
                Dictionary<string, Role.Set> dict = new Dictionary<string, Role.Set>(StringComparer.InvariantCulture);
                foreach(Role.Set set in Enum.GetValues(typeof(Role.Set))) {
                    string roleName;
                    if(Role.TryGetValue(set, out roleName, culture)) {
                        // A later set with the same lower-cased display name overwrites an earlier
                        // one.
                        dict[roleName.ToLower(culture)] = set;
                    }
                }
                string privilege, dateString;
                int index = source.IndexOf("->");
                int altIndex = source.IndexOf('→');

                if(index == -1) {
                    if(altIndex == -1) {
                        throw new ArgumentException("source does not have the expected format.");
                    } else {
                        privilege = source.Substring(0, altIndex).Trim();
                        dateString = source.Substring(altIndex + 1);
                    }
                } else {
                    // When both arrow forms occur, the one that comes first ends the privilege
                    // name. The Unicode arrow is one character long and "->" is two, which is why
                    // the offsets are +1 and +2.
                    if(altIndex != -1 && altIndex < index) {
                        privilege = source.Substring(0, altIndex).Trim();
                        dateString = source.Substring(altIndex + 1);
                    } else {
                        privilege = source.Substring(0, index).Trim();
                        dateString = source.Substring(index + 2);
                    }
                }
                DateTime date;
                if(!DateTime.TryParseExact(dateString, format, culture, DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AssumeLocal, out date)) {
                    // "unlimited" is checked only after the date fails to parse. It matches the "
                    // -> unlimited" text written by Format, compared case-sensitively after
                    // trimming.
                    if(dateString.Trim() == "unlimited") {
                        date = DateTime.MaxValue;
                    } else {
                        throw new ArgumentException("invalid date format");
                    }
                }
                
                Role.Set privSet;
                // Maps a displayed role name back to its machine name. Dictionary keys were
                // lower-cased with the same culture because the comparer itself is case-sensitive.
                // Names that match no Role.Set are kept as typed.
                if(dict.TryGetValue(privilege.ToLower(culture), out privSet)) {
                    privilege = Role.GetMachineNameOf(privSet);
                }
                return new RoleItem(privilege, date);
            }
        }

        /// <summary>
        /// Creates a @Role.RoleItem from a string recieved by a given @CultureInfo.
        /// </summary>
        /// <param name="source">The string from which a @Role.RoleItem should be constructed.
        /// </param>
        /// <param name="culture">The @CultureInfo that determines the format of source.</param>
        /// <param name="now">A value which is used as the current time.</param>
        /// <returns>A valid @Role.RoleItem.</returns>
        public static RoleItem ParseItem(string source, CultureInfo culture, DateTime now) {
            // Uses the culture's long date pattern, not FormattingString, because this method is
            // static.
            return ParseItem(source, culture, now, culture.DateTimeFormat.LongDatePattern);
        }

        /// <summary>
        /// Converts a string to the matching RoleItemContainer.
        /// </summary>
        /// <param name="context">An @ITypeDescriptorContext that provides a format context. Not
        /// used.</param>
        /// <param name="culture">A @CultureInfo which determines the format.
        /// </param>
        /// <param name="value">The @Object to convert.</param>
        /// <returns>An @Object that represents the converted value.</returns>
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) {
            if(value.GetType() == typeof(string)) {
                // All items share one "now", so relative timeouts within a single string are
                // consistent with each other.
                DateTime now = DateTime.Now;
                RoleItemContainer ret = new RoleItemContainer();
                string s;
                if(culture.Equals(CultureInfo.InvariantCulture)) {
                    string[] privileges = value.ToString().Split(new char[]{';'});
                    if(privileges.Length == 0) {
                        return new RoleItemContainer();
                    }
                    int start = 0;
                    s = privileges[0].Trim();
                    // The first segment is taken as the current role unless it already looks like
                    // an item ("1,..."). An empty first segment sets an empty current role.
                    if(!s.StartsWith("1,", StringComparison.InvariantCulture)) {
                        start = 1;
                        ret.CurrentRole = s;
                    }
                    for(int i = start; i < privileges.Length; i++) {
                        ret.Add(ParseItem(privileges[i], culture, now));
                    }
                } else {
                    s = value.ToString().Trim();
                    if(s == "") {
                        return ret;
                    }
                    int delim = s.IndexOf(culture.TextInfo.ListSeparator);
                    int one = s.IndexOf("->");
                    int two = s.IndexOf('→');
                    if(one == -1) {
                        one = two;
                    } else if(two != -1) {
                        one = Math.Min(one, two);
                    }
                    // Leading text is the current role only if a list separator comes before the
                    // first arrow. Without any separator or arrow, the whole text is the role. If
                    // an arrow comes first, there is no current role and everything is items.
                    if(delim >= 0 && (one < 0 || delim < one)) {
                        ret.CurrentRole = s.Substring(0, delim).Trim();
                        s = s.Substring(delim + 1).Trim();
                    } else if(delim < 0 && one < 0) {
                        ret.CurrentRole = s;
                        s = "";
                    }
                    // FormattingString takes precedence over the culture's long date pattern and
                    // must match the pattern Format used when writing.
                    string format = FormattingString ?? culture.DateTimeFormat.LongDatePattern;
                    while(s != "") {
                        one = s.IndexOf("->");
                        two = s.IndexOf('→');
                        if(one == -1) {
                            one = two;
                        } else if(two != -1) {
                            one = Math.Min(one, two);
                        }
                        if(one < 0) {
                            throw new ArgumentException("invalid format");
                        }
                        int next = s.IndexOf("->", one + 1);
                        two = s.IndexOf('→', one + 1);
                        if(next == -1) {
                            next = two;
                        } else if(two != -1) {
                            next = Math.Min(next, two);
                        }
                        string item;
                        if(next < 0) {
                            item = s;
                            s = "";
                        } else {
                            // The next item starts at the arrow found at "next", so its name
                            // begins after the last list separator before that arrow. Searching
                            // backwards keeps separators inside the current item's date, such as
                            // the comma in "dddd, dd MMMM yyyy", as part of that date.
                            delim = s.LastIndexOf(culture.TextInfo.ListSeparator, next - 1);
                            // A separator at or before the current arrow means there is none
                            // between the two arrows, so the two items cannot be told apart.
                            if(delim <= one) {
                                throw new ArgumentException("invalid format");
                            }
                            item = s.Substring(0, delim);
                            // Skips exactly one character, so this split assumes a one-character
                            // list separator.
                            s = s.Substring(delim + 1);
                        }
                        ret.Add(ParseItem(item, culture, now, format));
                    }
                }
                return ret;
            } else {
                throw new ArgumentException();
            }
        }

        /// <summary>
        /// Formats a @Role.RoleItem using a given @StringBuilder and @CultureInfo.
        /// </summary>
        /// <param name="item">The item to format.</param>
        /// <param name="sb">The @StringBuilder to use.</param>
        /// <param name="culture">The @CultureInfo which determines the format.</param>
        /// <param name="now">A value which is used as the current time.</param>
        /// <param name="initialDelimiter">A delimiter which is appended to sb before the
        /// description of the item. Note that, for a culture-invariant format, this parameter
        /// will always be appended, for any other format the parameter is only added when the
        /// item is not a default privilege, has not expired and its timeout lies less than
        /// MinimumCountingAsVoid ahead.</param>
        /// <param name="format">The format of the expiry date. If null, the culture's standard
        /// format is used.</param>
        /// <returns>A value which represents whether initialDelimiter has actually been appended.
        /// </returns>
        public static bool Format(RoleItem item, StringBuilder sb, CultureInfo culture, DateTime now, string initialDelimiter, string format) {
            if(culture.Equals(CultureInfo.InvariantCulture)) {
                sb.Append(initialDelimiter);
                if(item.Timeout <= now) {
                    sb.Append("1,");
                    // Expired items keep the stored privilege name. All other items are written
                    // with their UI name.
                    sb.Append(item.Privilege);
                    sb.Append(",0");
                } else {
                    TimeSpan ts = item.Timeout - now;
                    // Spans of 30 years or more are written as -1 so they read back as
                    // DateTime.MaxValue instead of a fixed date.
                    if(ts >= MinimumCountingAsUnlimited) {
                        sb.Append("1,");
                        sb.Append(Role.GetUiNameOf(item.Privilege, culture));
                        sb.Append(",-1");
                    } else {
                        sb.Append("1,");
                        sb.Append(Role.GetUiNameOf(item.Privilege, culture));
                        sb.Append(',');
                        // Rounded to whole seconds. Below 30 years this stays under about 946.7
                        // million seconds, so it fits the int that ParseItem reads back.
                        sb.Append(ts.TotalSeconds.ToString("F0", culture));
                    }
                }
                return true;
            } else {
                // Default roles are never listed in culture-specific text. Timeouts 100 years or
                // more ahead are dropped as void, and timeouts 30 to 100 years ahead are shown as
                // unlimited.
                if(m_defaults.Contains(item.Privilege)) {
                    return false;
                }
                // Returning false leaves sb untouched, so the caller keeps its current delimiter
                // for the next item.
                if(item.Timeout <= now) {
                    return false;
                }
                TimeSpan timespan = item.Timeout - now;
                if(timespan >= MinimumCountingAsVoid) {
                    return false;
                }
                sb.Append(initialDelimiter);
                sb.Append(Role.GetUiNameOf(item.Privilege, culture));
                if(timespan >= MinimumCountingAsUnlimited) {
                    sb.Append(" -> unlimited");
                } else {
                    // Only the date part is usually shown, so subtracting 4.5 hours moves timeouts
                    // before 04:30 to the previous day. A timeout at 03:00 is shown with the day
                    // before, and one at 05:00 keeps its own day. ParseItem does not add the 4.5
                    // hours back.
                    TimeSpan timeAdd = TimeSpan.FromHours(4.5);
                    sb.Append(" -> ");
                    sb.Append((item.Timeout - timeAdd).ToString(format, culture));
                }
                return true;
            }
        }

        /// <summary>
        /// Formats a @Role.RoleItem using a given @StringBuilder and @CultureInfo.
        /// </summary>
        /// <param name="item">The item to format.</param>
        /// <param name="sb">The @StringBuilder to use.</param>
        /// <param name="culture">The @CultureInfo which determines the format.</param>
        /// <param name="now">A value which is used as the current time.</param>
        /// <param name="initialDelimiter">A delimiter which is appended to sb before the
        /// description of the item. Note that, for a culture-invariant format, this parameter
        /// will always be appended, for any other format the parameter is only added when the
        /// item is not a default privilege, has not expired and its timeout lies less than
        /// MinimumCountingAsVoid ahead.</param>
        /// <returns>A value which represents whether initialDelimiter has actually been appended.
        /// </returns>
        public static bool Format(RoleItem item, StringBuilder sb, CultureInfo culture, DateTime now, string initialDelimiter) {
            return Format(item, sb, culture, now, initialDelimiter, culture.DateTimeFormat.LongDatePattern);
        }

        /// <summary>
        /// Converts a RoleItemContainer to a string.
        /// </summary>
        /// <param name="context">An @ITypeDescriptorContext that provides a format context. Not
        /// used.</param>
        /// <param name="culture">A @CultureInfo which determines the format.
        /// </param>
        /// <param name="value">The @Object to convert.</param>
        /// <param name="destinationType">The @Type to convert the value parameter to.</param>
        /// <returns>An @Object that represents the converted value.</returns>
        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType) {
            if(destinationType == typeof(string)) {
                if(null == value) {
                    throw new ArgumentNullException("value");
                }
                RoleItemContainer container = value as RoleItemContainer;
                if(null == container) {
                    throw new ArgumentException("type RoleItemContainer expected", "value");
                }
                StringBuilder sb = new StringBuilder();
                sb.Append(container.CurrentRole);
                // Tracks default roles not yet written. In invariant form every default role is
                // always written with an unlimited timeout, whatever the container stores for it.
                HashSet<string> didNotAdd = new HashSet<string>(Role.DefaultRoles, StringComparer.InvariantCultureIgnoreCase);
                DateTime now = DateTime.Now;
                if(culture.Equals(CultureInfo.InvariantCulture)) {
                    String delim = "";
                    // The current role, even an empty one, is always the first ';'-separated
                    // segment. ConvertFrom relies on this.
                    sb.Append(';');
                    foreach(KeyValuePair<string, DateTime> pair in container) {
                        if(didNotAdd.Contains(pair.Key)) {
                            didNotAdd.Remove(pair.Key);
                            // A default role found in the container is written unlimited and
                            // removed, so the loop below does not write it twice.
                            Format(new RoleItem(pair.Key, DateTime.MaxValue), sb, culture, now, delim);
                        } else {
                            Format(new RoleItem(pair.Key, pair.Value), sb, culture, now, delim);
                        }
                        delim = ";";
                    }
                    foreach(string s in didNotAdd) {
                        Format(new RoleItem(s, DateTime.MaxValue), sb, culture, now, delim);
                        delim = ";";
                    }
                } else {
                    string format = FormattingString ?? culture.DateTimeFormat.LongDatePattern;
                    // The separator follows the current role even when no item is written.
                    // ConvertFrom trims the text and still reads "role," as just the current role.
                    sb.Append(culture.TextInfo.ListSeparator + " ");
                    String delim = "";
                    foreach(KeyValuePair<string, DateTime> pair in container) {
                        // The delimiter only becomes non-empty once an item has actually been
                        // written, so skipped items leave no stray separators.
                        if(Format(new RoleItem(pair.Key, pair.Value), sb, culture, now, delim, format)) {
                            delim = culture.TextInfo.ListSeparator + " ";
                        }
                    }
                }
                return sb.ToString();
            }
            // Only string is supported as a destination; any other type yields null rather than an
            // exception.
            return null;
        }

        /// <summary>
        /// Returns whether changing a value on this object requires a call to
        /// CreateInstance to create a new value.
        /// </summary>
        /// <param name="context">An @ITypeDescriptorContext that provides a format context. Not
        /// used.</param>
        /// <returns>true if changing a property on this object requires a
        /// call to CreateInstance to create a new value, otherwise false.</returns>
        public override bool GetCreateInstanceSupported(ITypeDescriptorContext context) {
            return false;
        }

        /// <summary>
        /// Returns whether this object supports properties. By default,
        /// this is false.
        /// </summary>
        /// <param name="context">An @ITypeDescriptorContext that provides a format context. Not
        /// used.</param>
        /// <returns>true if GetProperties() should be called to find the properties of
        /// this object, otherwise false.</returns>
        public override bool GetPropertiesSupported(ITypeDescriptorContext context) {
            return false;
        }

        /// <summary>
        /// Returns whether the set of standard values returned from
        /// GetStandardValues() is an exclusive list.
        /// </summary>
        /// <param name="context">An @ITypeDescriptorContext that provides a format context. Not
        /// used.</param>
        /// <returns>true if the GetStandardValues() returns an exhaustive list of possible
        /// values; false otherwise.</returns>
        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context) {
            return false;
        }

        /// <summary>
        /// Returns whether this object supports a standard set of values
        /// that can be picked from a list.
        /// </summary>
        /// <param name="context">An @ITypeDescriptorContext that provides a format context. Not
        /// used.</param>
        /// <returns>true if GetStandardValues() should be called to find the common values the
        /// object supports, otherwise false.</returns>
        public override bool GetStandardValuesSupported(ITypeDescriptorContext context) {
            return false;
        }
    }
}
