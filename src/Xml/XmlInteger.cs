using System;
using System.Globalization;
using System.Xml;

namespace Brimerel.Prometheus.Xml
{
	/// <summary>
	/// Nullable int element with a culture-dependent text form and a plain invariant XML form.
	/// </summary>
	public class XmlInteger : XmlCoreItem
	{
		#region data members

		private int?	m_value;					// the field

		#endregion


		#region construction/destruction

		protected XmlInteger()
		{
		}
		public XmlInteger(string name) : base(name)
		{
		}
		public XmlInteger(string name, int? value) : base(name)
		{
			Value = value;
		}

		#endregion


		#region internals

		/// <summary>
		/// Get/Set the current value.
		/// </summary>
		public int? Value
		{
			get{ return m_value;			}
			set{ m_value = value;			}
		}

		#endregion


		#region representations

		/// <summary>
		/// User format: culture sensitive, trims, time-wrapping, thousands seperator.
		/// </summary>
		public string Text
		{
			get
			{
				if( !Value.HasValue ) return null;
				// "N0" adds group separators: 12345 becomes "12,345" in an English culture.
				return Value.Value.ToString("N0",NumberFormatInfo.CurrentInfo);
			}
			set
			{
				if( value==null ) { Value = null; return; }

				int newValue;
				// Accepts separators such as "12,345". Values outside the int range, or unparsable
				// text, clear the value.
				bool r = int.TryParse(value.Trim(),NumberStyles.Integer|NumberStyles.AllowLeadingSign|NumberStyles.AllowTrailingWhite|NumberStyles.AllowLeadingWhite|NumberStyles.AllowThousands, NumberFormatInfo.CurrentInfo, out newValue );
				Value = r ? newValue : (int?)null;
			}
		}

		/// <summary>
		/// Invariant format: not culture sensitive, with trims, time-wrapping and thousands seperastor.
		/// </summary>
		public string TextInvariant
		{
			get
			{
				if( !Value.HasValue ) return null;
				return Value.Value.ToString("N0",NumberFormatInfo.InvariantInfo);
			}
			set
			{
				if( value==null )
				{
					Value = null;
				}
				else
				{
					int newValue;
					bool r = int.TryParse(value.Trim(),NumberStyles.Integer|NumberStyles.AllowLeadingSign|NumberStyles.AllowTrailingWhite|NumberStyles.AllowLeadingWhite|NumberStyles.AllowThousands, NumberFormatInfo.InvariantInfo, out newValue );
					Value = r ? newValue : (int?)null;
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
			get
			{
				if( !Value.HasValue ) return null;
				// XML writes plain digits without separators, so 12345 becomes "12345", unlike
				// TextInvariant.
				return Value.Value.ToString(NumberFormatInfo.InvariantInfo);
			}
			set
			{
				if( value==null ) { Value = null; return; }

				string str = value.ToString().Trim();

				// Add support for floats that are, zero after the separator. Pinnacle sends 0.0000 instead of 0.
				int sep = str.IndexOf('.');
				// A decimal part is accepted only when it parses as zero. "5.000" reads as 5,
				// while "5.5" or "5." clears the value.
				if(sep>=0)
				{
					int test;

					if(int.TryParse(str.Substring(sep+1),NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out test) && (test==0) )
					{
						str = str.Substring(0,sep);
					}
					else
					{
						Value = null;
						return;
					}

				}

				int newValue;
				// NumberStyles.Integer allows a sign and surrounding white space but no group
				// separators.
				Value = int.TryParse(str, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out newValue) ? newValue : (int?)null;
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
			XmlInteger dst = target as XmlInteger;
			base.CopyTo(target);
			if( dst!=null )
			{
				dst.Value = Value;
			}
		}

		/// <summary>
		/// Clone to new instance.
		/// </summary>
		/// <returns></returns>
		public override object Clone()
		{
			XmlInteger clone = new XmlInteger();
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
