/*
 * Holds a nullable double with two format strings: a fixed-point invariant format for XML and a
 * grouped format for culture-dependent user text. Parsing from XML accepts only invariant float
 * syntax, while the text setters also accept thousands separators. Unparsable input always clears
 * the value to null rather than keeping the old one.
 */
using System;
using System.Globalization;
using System.Xml;

namespace Brimerel.Prometheus.Xml
{
	public class XmlDouble : XmlCoreItem
	{
		#region data members

		private double?	m_value;					// the field
		private string	m_formatString;				// formatstring for xml output
		private string	m_formatStringUser;			// formatstring for user output

		#endregion


		#region construction/destruction

		protected XmlDouble()
		{
		}

		/// <summary>
		/// With fractions = 2, the XML format is "F2" and the user format is "N2". The value 1234.5
		/// is then written as "1234.50" in XML and shown as "1,234.50" under an English culture.
		/// </summary>
		public XmlDouble(string name, int fractions) : base(name)
		{
			string frac		= fractions.ToString(NumberFormatInfo.InvariantInfo);
			m_formatString	= "F"+frac;
			m_formatStringUser = "N"+fractions.ToString(NumberFormatInfo.InvariantInfo);
		}
		public XmlDouble(string name, int fractions, double? value) : this(name,fractions)
		{
			Value = value;
		}

		#endregion


		#region internals

		/// <summary>
		/// Get/Set the current value.
		/// </summary>
		public double? Value
		{
			get{ return m_value;			}
			set{ m_value = value;			}
		}

		/// <summary>
		/// Get/Set the format string.
		/// </summary>
		public string FormatString
		{
			get{ return m_formatString;		}
			set{ m_formatString = value;	}
		}
		public string FormatStringUser
		{
			get{ return m_formatStringUser;	}
			set{ m_formatStringUser = value;}
		}

		#endregion


		#region text representation

		/// <summary>
		/// User format
		/// </summary>
		public string Text
		{
			get
			{
				if( !m_value.HasValue ) return null;
				// Formats with the current culture, so the separators follow the user's locale.
				return Value.Value.ToString(FormatStringUser,NumberFormatInfo.CurrentInfo);
			}
			set
			{
				if( value==null )
				{
					Value = null;
				}
				else
				{
					double newValue;
					// Parses with the current culture and allows group separators. Text that
					// cannot be parsed sets the value to null.
					if( double.TryParse(value.Trim(), NumberStyles.Float|NumberStyles.AllowDecimalPoint|NumberStyles.AllowExponent|NumberStyles.AllowLeadingSign|NumberStyles.AllowTrailingWhite|NumberStyles.AllowLeadingWhite|NumberStyles.AllowThousands, NumberFormatInfo.CurrentInfo, out newValue) )
					{
						Value = newValue;
					}
					else
					{
						Value = null;
					}
				}
			}
		}

		/// <summary>
		/// Invariant Format.
		/// </summary>
		public string TextInvariant
		{
			get
			{
				if( !m_value.HasValue )		return null;
				return Value.Value.ToString(FormatString,NumberFormatInfo.InvariantInfo);
			}
			set
			{
				if( value==null )
				{
					Value = null;
				}
				else
				{
					double newValue;
					// Same parsing rules as Text, but with invariant separators, so "1,234.5"
					// parses as 1234.5.
					if( double.TryParse(value.Trim(), NumberStyles.Float|NumberStyles.AllowDecimalPoint|NumberStyles.AllowExponent|NumberStyles.AllowLeadingSign|NumberStyles.AllowTrailingWhite|NumberStyles.AllowLeadingWhite|NumberStyles.AllowThousands, NumberFormatInfo.InvariantInfo, out newValue) )
					{
						Value = newValue;
					}
					else
					{
						Value = null;
					}
				}
			}
		}

		#endregion


		#region xml representation

		/// <summary>
		/// For the interface to be used by the framework.
		/// </summary>
		public override object XmlValue
		{
			// Always uses the invariant fixed-point format, so XML output never contains group
			// separators.
			get { if( !m_value.HasValue ) return null; return m_value.Value.ToString(m_formatString,NumberFormatInfo.InvariantInfo);	}
			set
			{
				if( value==null )
				{
					Value = null;
				}
				else
				{
					string str = value.ToString().Trim();

					double newValue;
					// NumberStyles.Float allows a sign, a decimal point, an exponent and
					// surrounding white space, but no thousands separator. For example, "1,234.5"
					// becomes null.
					if( double.TryParse(str, NumberStyles.Float, NumberFormatInfo.InvariantInfo, out newValue) )
					{
						Value = newValue;
					}
					else
					{
						Value = null;
					}
				}
			}
		}

		#endregion


		#region clone/copy

		/// <summary>
		/// Copy to another instance.
		/// </summary>
		/// <param name="target"></param>
		public override void CopyTo(XmlCoreItem target)
		{
			XmlDouble dst = target as XmlDouble;
			base.CopyTo(target);
			if( dst!=null )
			{
				// Both format strings travel with the value; a clone built without them would
				// format with null strings.
				dst.Value			= Value;
				dst.FormatString	= FormatString;
				dst.FormatStringUser= FormatStringUser;
			}
		}

		/// <summary>
		/// Clone to new instance.
		/// </summary>
		/// <returns></returns>
		public override object Clone()
		{
			// The parameterless constructor sets no formats; CopyTo fills them in.
			XmlDouble clone = new XmlDouble();
			CopyTo(clone);
			return clone;
		}

		#endregion


		#region read processing

		/// <summary>
		/// Basic setup, check and read of xml data. Called by parent in a loop while reader is available.
		/// </summary>
		/// <param name="reader"></param>
		public override void Process(XmlReader reader)
		{
			// Same flow as the other leaf items: the element is skipped on rejection, otherwise
			// each text node is parsed up to the end element.
			Parsed = false;
			if( !StandardPreProcess(reader) )
			{
				reader.Skip();
			}
			else
			{
				Parsed = true;
				while( reader.Read() )
				{
					switch( reader.NodeType )
					{
						case XmlNodeType.Text:
							XmlValue = reader.Value;
							break;
						case XmlNodeType.EndElement:
							return;
					}
				}
			}
		}

		#endregion
	}
}
