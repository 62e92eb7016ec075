using System;
using System.Collections.Specialized;
using System.Xml;

namespace Brimerel.Prometheus.Xml
{
	/// <summary>
	/// Base for named XML items. It holds the name, the attributes and the Parsed flag. Derived
	/// types add a value and override XmlValue, XmlChildren and Process.
	/// </summary>
	public class XmlCoreItem : IXmlWriteItem, IXmlReadProcessor, ICloneable
	{
		#region data members

		private string				m_name;
		private bool				m_parsed;
		private StringDictionary	m_attributes;

		#endregion


		#region construction/destruction

		protected XmlCoreItem()
		{
		}
		public XmlCoreItem(string name)
		{
			m_name = name;
		}

		#endregion


		#region Parsed != default

		public virtual bool Parsed
		{
			get{return m_parsed;}
			set{m_parsed = value;}
		}

		#endregion
		#region clone/copy

		public virtual void CopyTo(XmlCoreItem target)
		{
			target.XmlName = XmlName;
			StringDictionary src = XmlAttributes;
			if( src!=null )
			{
				src = new StringDictionary();
				// Attributes go into a new dictionary so the copy can change them independently.
				// StringDictionary stores keys in lower case.
				foreach(string key in XmlAttributes.Keys) src[key] = XmlAttributes[key];
			}
			target.XmlAttributes = src;
			// Writes the field directly, bypassing the virtual Parsed setter.
			target.m_parsed = m_parsed;
		}
		public virtual object Clone()
		{
			XmlCoreItem clone = new XmlCoreItem();
			CopyTo(clone);
			return clone;
		}

		#endregion


		#region internals
		
		/// <summary>
		/// Xml Name.
		/// </summary>
		public string XmlName
		{
			get{return m_name;}
			set{m_name = value;}
		}

		/// <summary>
		/// Xml Value.
		/// </summary>
		public virtual object XmlValue
		{
			get{return null;}
			set{}
		}

		/// <summary>
		/// Xml Attributes.
		/// </summary>
		public StringDictionary XmlAttributes
		{
			get{return m_attributes;}
			set{m_attributes = value;}
		}

		/// <summary>
		/// Xml Attributes via indexing.
		/// </summary>
		public string this[string key]
		{
			get
			{
				if( m_attributes==null ) return null;
				return m_attributes[key];
			}
			set
			{
				if( m_attributes==null ) m_attributes = new StringDictionary();
				m_attributes[key] = value;
			}
		}

		/// <summary>
		/// Xml Child-Items.
		/// Reading via virtual member only.
		/// </summary>
		public virtual IXmlWriteItem[] XmlChildren
		{
			get{return null;}
			set{}
		}
		
		#endregion


		#region read processing

		/// <summary>
		/// Basic setup, check and read of xml data. Called by parent in a loop while reader is available.
		/// </summary>
		/// <param name="reader"></param>
		protected virtual bool StandardPreProcess(XmlReader reader)
		{
			// skip comments
			while(!reader.EOF && (reader.NodeType==XmlNodeType.None || reader.NodeType==XmlNodeType.XmlDeclaration || reader.NodeType==XmlNodeType.Comment) )
				reader.Read();

			// check for end of container
			if( reader.Name!=XmlName ) return false;

			// grab attributes:
			StringDictionary attren = null;
			if( reader.AttributeCount>0 )
			{
				attren = new StringDictionary();
				for(int i=0; i<reader.AttributeCount; i++)
				{
					reader.MoveToAttribute(i);
					attren[reader.Name] = reader.Value;
				}
			}

			// check for validity. If we have an explicit "valid=false" attribute, we skip this item.
			string valid = attren==null ? null : attren["valid"];
			// Any 'valid' value other than true or yes, such as "false" or "0", rejects the
			// element.
			if( valid!=null && !valid.Equals("true",StringComparison.InvariantCultureIgnoreCase) && !valid.Equals("yes",StringComparison.InvariantCultureIgnoreCase) )
				return false;

			// check for matching unit. If we have an explicit unit attribute, we skip on mismatch.
			string unitLoc = this["unit"];
			string unitExp = attren==null ? null : attren["unit"];
			// A locally set unit must appear with the same value on the element. A missing unit
			// attribute also counts as a mismatch.
			if( unitLoc!=null && !unitLoc.Equals(unitExp,StringComparison.InvariantCultureIgnoreCase) )
			{
				reader.Skip();
				return false;
			}

			// store them
			XmlAttributes = attren;

			return true;
		}

		/// <summary>
		/// Basic setup, check and read of xml data. Called by parent in loop while reader is available.
		/// </summary>
		/// <param name="reader"></param>
		public virtual void Process(XmlReader reader)
		{
			Parsed = false;
		}
		#endregion

	}
}
