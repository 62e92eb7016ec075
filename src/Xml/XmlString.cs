using System;
using System.Xml;

namespace Brimerel.Prometheus.Xml
{
	/// <summary>
	/// Element with a string value. Value, Text and XmlValue are the same string, with no trimming
	/// or conversion.
	/// </summary>
	public class XmlString : XmlCoreItem
	{
		#region data members

		private string	m_value;

		#endregion


		#region construction/destruction

		protected XmlString()
		{
		}
		public XmlString(string name) : base(name)
		{
		}
		public XmlString(string name, string value) : base(name)
		{
			Value = value;
		}

		#endregion


		#region internals

		/// <summary>
		/// Get/Set the current value.
		/// </summary>
		public string Value
		{
			get{ return m_value;			}
			set{ m_value = value;			}
		}

		#endregion


		#region text

		/// <summary>
		/// User format.
		/// </summary>
		public string Text
		{
			get { return Value; }
			set { Value = value; }
		}

		#endregion


		#region xml representation

		/// <summary>
		/// For the interface to be used by the framework.
		/// </summary>
		public override object XmlValue
		{
			get{return Value;}
			set
			{
				// Non-string values are stored through ToString.
				if( value==null ) Value = null;
				else Value = value.ToString();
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
			XmlString dst = target as XmlString;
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
			XmlString clone = new XmlString();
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
						// CDATA is read too, unlike the numeric and boolean items. With several
						// text or CDATA nodes only the last is kept, so "a<![CDATA[b]]>" yields
						// "b".
						case XmlNodeType.CDATA:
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
