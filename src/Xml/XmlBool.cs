/*
 * Holds a nullable boolean that is read from and written to XML as text, with separate
 * vocabularies for XML, culture text and invariant text. Reading accepts any entry of TrueVariants
 * or FalseVariants, and writing emits the first entry of each. The virtual string properties let
 * subclasses swap these vocabularies while reusing the parsing, copying and XmlReader processing
 * here.
 */
using System;
using System.Xml;

namespace Brimerel.Prometheus.Xml
{
	public class XmlBool : XmlCoreItem
	{
		#region data members

		private bool?		m_value;
		/// <summary>
		/// Accepted on read, compared case-insensitively; index 0 is what XmlValue emits.
		/// </summary>
		private string[]	m_trueVariants		= new string[]{"1","True","1.0"};
		private string[]	m_falseVariants		= new string[]{"0","False","0.0"};
		/// <summary>
		/// These strings drive Text and TextInvariant only, not XML reading.
		/// </summary>
		private string		m_trueLocale		= "True";
		private string		m_falseLocale		= "False";
		private string		m_trueInvariant		= "True";
		private string		m_falseInvariant	= "False";

		#endregion


		#region construction/destruction

		protected XmlBool()
		{
		}

		public XmlBool(string name)
			: base(name)
		{
		}

		public XmlBool(string name, bool? value)
			: base(name)
		{
			Value = value;
		}

		#endregion


		#region internals

		/// <summary>
		/// Get/Set the current value.
		/// </summary>
		public bool? Value
		{
			get{ return m_value;			}
			set{ m_value = value;			}
		}

		#endregion
		#region text representation

		/// <summary>
		/// Text: culture dependent.
		/// </summary>
		public string Text
		{
			get
			{
				if( !Value.HasValue ) return null;
				return Value.Value ? TrueLocale : FalseLocale;
			}
			set
			{
				// Input is trimmed and compared case-insensitively. " true " becomes true, while
				// "yes" or null clears the value to null.
				string s = (value ?? "").Trim();
				if(      s.Equals(TrueLocale,StringComparison.InvariantCultureIgnoreCase) )  m_value =  true;
				else if( s.Equals(FalseLocale,StringComparison.InvariantCultureIgnoreCase) ) m_value = false;
				else m_value = null;
			}
		}

		/// <summary>
		/// Text Invariant: not culture dependent.
		/// </summary>
		public string TextInvariant
		{
			get
			{
				if( !Value.HasValue ) return null;
				return Value.Value ? TrueInvariant : FalseInvariant;
			}
			set
			{
				string s = (value ?? "").Trim();
				if(      s.Equals(TrueInvariant,StringComparison.InvariantCultureIgnoreCase) )  m_value =  true;
				else if( s.Equals(FalseInvariant,StringComparison.InvariantCultureIgnoreCase) ) m_value = false;
				else m_value = null;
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
				if( !m_value.HasValue ) return null;
				// With the default vocabulary, true is written as "1" and false as "0".
				return m_value.Value ? TrueVariants[0] : FalseVariants[0];
			}
			set
			{
				if( value==null )
				{
					Value = null;
				}
				else
				{
					// True variants are tested before false variants, and the first match wins;
					// for example, "1.0" becomes true. Unrecognised text sets the value to null.
					string s = value.ToString().Trim();
					foreach(string variant in TrueVariants)
					{
						if( s.Equals(variant,StringComparison.InvariantCultureIgnoreCase) )
						{
							Value = true;
							return;
						}
					}
					foreach(string variant in FalseVariants)
					{
						if( s.Equals(variant,StringComparison.InvariantCultureIgnoreCase) )
						{
							Value = false;
							return;
						}
					}
					Value = null;
				}
			}
		}

		#endregion
		#region virtual strings

		/// <summary>
		/// Subclasses override these properties to change the vocabulary without touching the
		/// parsing code.
		/// </summary>
		protected virtual string[]	TrueVariants	{ get{return m_trueVariants;	}}
		protected virtual string[]	FalseVariants	{ get{return m_falseVariants;	}}
		protected virtual string	TrueLocale		{ get{return m_trueLocale;		}}
		protected virtual string	FalseLocale		{ get{return m_falseLocale;		}}
		protected virtual string	TrueInvariant	{ get{return m_trueInvariant;	}}
		protected virtual string	FalseInvariant	{ get{return m_falseInvariant;	}}

		#endregion


		#region copy / clone

		/// <summary>
		/// Copy to another instance.
		/// </summary>
		/// <param name="target"></param>
		public override void CopyTo(XmlCoreItem target)
		{
			// The string arrays are shared by reference with the target, not duplicated.
			XmlBool dst = target as XmlBool;
			base.CopyTo(target);
			if( dst!=null )
			{
				dst.Value			= Value;
				dst.m_trueVariants	= m_trueVariants;
				dst.m_falseVariants	= m_falseVariants;
				dst.m_trueLocale	= m_trueLocale;
				dst.m_falseLocale	= m_falseLocale;
				dst.m_trueInvariant	= m_trueInvariant;
				dst.m_falseInvariant= m_falseInvariant;
			}
		}

		/// <summary>
		/// Clone to new instance.
		/// </summary>
		/// <returns></returns>
		public override object Clone()
		{
			// The parameterless constructor leaves the name unset; CopyTo supplies it.
			XmlBool clone = new XmlBool();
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
			// When StandardPreProcess rejects the element, it is skipped. Otherwise every text
			// node up to the end element is assigned through XmlValue, so the last text node wins.
			// Parsed stays true even when the text is not recognised.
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
