using System;
using System.Globalization;
using System.Net.NetworkInformation;

namespace Brimerel.Prometheus.IO
{
    /// <summary>
    /// Capsulates a Mac address (48 bit long value).
    /// </summary>
    public class MacAddress
    {
        /// <summary>
        /// Is the address value private.
        /// </summary>
        private long m_address;

        /// <summary>
        /// Initializes a new instance of the MacAddress class. Copy constructor.
        /// </summary>
        /// <param name="address">The address from which the new address will be copied.</param>
        public MacAddress( long address )
        {
            // if the address is out of bound, we will return an invalid address.
            if (address < 0 || address > 0xffffffffffffL)
            {
                // -1 is the single invalid marker. Valid and ToString rely on every out-of-range
                // input being stored as that value.
                address = -1;
            }
            m_address = address;
        }

        /// <summary>
        /// Initializes a new instance of the MacAddress class. Copy constructor.
        /// </summary>
        /// <param name="address">The address from which the new address will be copied.</param>
        public MacAddress( string address )
        {
            MacAddress macAddress;
            if ( TryParse( address, out macAddress ) == false )
            {
                // A failed parse stores -1 even when TryParse produced a partial value, so
                // "00-1a-2b" becomes invalid here.
                m_address = -1;
            }
            else
            {
                m_address = macAddress.m_address;
            }
        }

        /// <summary>
        /// Gets if the Mac address is a valid one.
        /// </summary>
        public bool Valid
        {
            get
            {
                return (m_address >= 0) && (m_address <= 0xffffffffffffL);
            }
        }

        /// <summary>
        /// Gets if the Mac address is unassigned (0:0:0:0:0:0, interface is unconfigured).
        /// </summary>
        public bool Unassigned
        {
            get
            {
                return m_address == 0;
            }
        }

        /// <summary>
        /// Gets if the Mac address is the broadcast value (ff:ff:ff:ff:ff:ff, addressed to everyone).
        /// </summary>
        public bool Broadcast
        {
            get
            {
                return m_address == 0xffffffffffffL;
            }
        }

        #region Standard interface methods

        /// <summary>
        /// Standard cast to long.
        /// </summary>
        /// <param name="mac">The Mac address to cast.</param>
        /// <returns>The long that is the actual address.</returns>
        public static implicit operator long( MacAddress mac )
        {
            // A null MacAddress throws NullReferenceException here.
            return mac.m_address;
        }

        /// <summary>
        /// Standard overloading of the == operator.
        /// </summary>
        /// <param name="val1">The first value to compare.</param>
        /// <param name="val2">The second value to compare.</param>
        /// <returns>true if equal. Otherwise false.</returns>
        public static bool operator ==( MacAddress val1, MacAddress val2 )
        {
            // This covers two nulls as well as the same instance. Two invalid addresses compare
            // equal, since both hold -1.
            if (object.ReferenceEquals( val1, val2 ) == true)
            {
                return true;
            }
            if (((object)val1 == null) || ((object)val2 == null))
            {
                return false;
            }
            return val1.m_address == val2.m_address;
        }

        /// <summary>
        /// Standard overloading of the GetHashCode() operator.
        /// </summary>
        /// <returns> A hash code for the current Object.</returns>
        public override int GetHashCode()
        {
            // The hash comes from the same value that == compares, so equal addresses hash alike.
            return m_address.GetHashCode();
        }

        /// <summary>
        /// Standard overloading of the != operator.
        /// </summary>
        /// <param name="val1">The first value to compare.</param>
        /// <param name="val2">The second value to compare.</param>
        /// <returns>true if not equal. Otherwise false.</returns>
        public static bool operator !=( MacAddress val1, MacAddress val2 )
        {
            if (object.ReferenceEquals( val1, val2 ) == true)
            {
                return false;
            }
            if (((object)val1 == null) || ((object)val2 == null))
            {
                return true;
            }
            return val1.m_address != val2.m_address;
        }

        /// <summary>
        /// Standard overloading of the Equals() method.
        /// </summary>
        /// <param name="o">The object to compare with.</param>
        /// <returns>true if equal. Otherwise false.</returns>
        public override bool Equals( object o )
        {
            // An argument that is not a MacAddress becomes null and compares unequal.
            return this == (o as MacAddress);
        }

        /// <summary>
        /// Standard overloading of the ToString() method.
        /// </summary>
        /// <returns>A string that represent the mac address.</returns>
        public override string ToString()
        {
            // TryParse also accepts "any" and "all", so these round-trip. "invalid" parses back to
            // the invalid value as well.
            if (Unassigned)
            {
                return "any";
            }
            if (Broadcast)
            {
                return "all";
            }
            if (!Valid)
            {
                return "invalid";
            }

            // The highest octet comes first in upper-case hex, so 0x001A2B3C4D5E gives
            // "00-1A-2B-3C-4D-5E".
            return string.Format( NumberFormatInfo.InvariantInfo,
                "{0:X2}-{1:X2}-{2:X2}-{3:X2}-{4:X2}-{5:X2}", (m_address >> 40) & 255, (m_address >> 32) & 255,
                (m_address >> 24) & 255, (m_address >> 16) & 255, (m_address >> 8) & 255, m_address & 255 );
        }
        #endregion

        /// <summary>
        /// Creates a new <see cref="MacAddress"/> instance, if there is an incorrect address it is ignored and this method
        /// returns false.
        /// </summary>
        /// <param name="mac">The Mac address string to parse.</param>
        /// <param name="macAddress">The <see cref="MacAddress"/> on parsing error is invalid</param>
        /// <returns>true if mac is valid, otherwise false, if something is wrong.</returns>
        public static bool TryParse( string mac, out MacAddress macAddress )
        {
            bool incomplete;
            return TryParse( mac, out macAddress, out incomplete );
        }

        /// <summary>
        /// Converts a hexa string into a <see cref="MacAddress"/>.
        /// </summary>
        /// <param name="mac">The Mac address that shall be parsed.</param>
        /// <param name="macAddress">The <see cref="MacAddress"/> that was parsed.</param>
        /// <param name="incomplete">The <see cref="MacAddress"/> is at least bad-formatted.</param>
        /// <returns>true if the parsing was successful, otherwise false.</returns>
        public static bool TryParse( string mac, out MacAddress macAddress, out bool incomplete )
        {
            // mac must not be null, or Trim throws. Case is ignored and surrounding blanks are
            // removed; an empty or blank string means the unassigned address.
            incomplete = false;

            // Strip of any blanks and all lower case.
            mac = mac.Trim().ToLowerInvariant();

            if (mac == "all")
            {
                macAddress = new MacAddress( 0xffffffffffffL );
                return true;
            }

            if (mac == "any" || mac == "")
            {
                macAddress = new MacAddress( 0L );
                return true;
            }

            // try direct long conversion.
            long longAddress;
            // Bare hex is tried first, so "001a2b3c4d5e" gives 0x1A2B3C4D5E and short forms like
            // "5" are valid. Words made of hex letters, such as "add", also parse here. More than
            // 12 significant digits exceed 48 bits and fail.
            if (long.TryParse( mac, NumberStyles.AllowHexSpecifier, NumberFormatInfo.InvariantInfo, out longAddress ) == true)
            {
                macAddress = new MacAddress( longAddress );
                return macAddress.Valid;
            }

            // we need at least 2 hex digits per address / one separator char and max 6 octets.
            // we accept any incomplete address at this stage.
            if (mac.Length >= 3 && mac.Length <= 17)
            {
                // The longest form is 17 characters: six two-digit groups plus five separators.
                // The third character sets the separator and every later one must match it, so
                // "00-1a:2b" fails.
                char separator = mac[2];
                string stringAdress = "";
                if (" _-.:".IndexOf( separator ) >= 0)
                {
                    // Each pass covers one group, and the final group may have a single digit.
                    for (int index = 0; index < mac.Length; index += 3)
                    {
                        stringAdress += mac[index];
                        if (Uri.IsHexDigit( mac[index] ) == false)
                        {
                            stringAdress = null;
                            break;
                        }

                        // if we have another char, it must be a hex digit, to, that is the second one.
                        if (index + 1 < mac.Length)
                        {
                            stringAdress += mac[index + 1];
                            if (Uri.IsHexDigit( mac[index + 1] ) == false)
                            {
                                stringAdress = null;
                                break;
                            }
                        }

                        // if we are not at the end, there must be a separator.
                        if ((index + 2 < mac.Length) && (mac[index + 2] != separator))
                        {
                            stringAdress = null;
                            break;
                        }
                    }

                    if (stringAdress != null && long.TryParse( stringAdress, NumberStyles.AllowHexSpecifier,
                        NumberFormatInfo.InvariantInfo, out longAddress ) == true)
                    {
                        macAddress = new MacAddress( longAddress );
                        // A valid prefix such as "00-1a-2b" still sets macAddress to 0x1A2B. It
                        // returns false with incomplete set, since it has 6 digits, not 12.
                        incomplete = (stringAdress.Length != 12);
                        return macAddress.Valid && !incomplete;
                    }
                }
            }

            // everything is wrong
            macAddress = new MacAddress( -1 );
            // Here incomplete stays false and the address is the invalid marker.
            return false;
        }
    }
}
