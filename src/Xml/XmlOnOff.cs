/*
 * Boolean item using "On" and "Off" for text. On read it accepts On or Off as well as the numeric
 * and True/False forms, and in XML it still writes "1" and "0".
 */
using System.Xml;

namespace Brimerel.Prometheus.Xml
{
	public class XmlOnOff : XmlBool
	{
		#region data members

		/// <summary>
		/// Index 0 stays numeric, so the XML output matches plain XmlBool.
		/// </summary>
		private string[]	m_trueVariants		= new string[]{"1","On","True","1.0"};
		private string[]	m_falseVariants		= new string[]{"0","Off","False","0.0"};
		private string		m_trueLocale		= "On";
		private string		m_falseLocale		= "Off";
		private string		m_trueInvariant		= "On";
		private string		m_falseInvariant	= "Off";

		#endregion


		#region construction/destruction

		protected XmlOnOff()
		{
		}

		public XmlOnOff(string name)
			: base(name)
		{
		}
		public XmlOnOff(string name, bool? value)
			: base(name,value)
		{
		}

		#endregion


		#region virtual strings

		protected override string[]	TrueVariants	{ get{return m_trueVariants;	}}
		protected override string[]	FalseVariants	{ get{return m_falseVariants;	}}
		protected override string	TrueLocale		{ get{return m_trueLocale;		}}
		protected override string	FalseLocale		{ get{return m_falseLocale;		}}
		protected override string	TrueInvariant	{ get{return m_trueInvariant;	}}
		protected override string	FalseInvariant	{ get{return m_falseInvariant;	}}

		#endregion


		#region clone

		/// <summary>
		/// Clone to new instance.
		/// </summary>
		/// <returns></returns>
		public override object Clone()
		{
			// Creates this subclass so the overridden vocabulary applies to the clone.
			XmlOnOff clone = new XmlOnOff();
			CopyTo(clone);
			return clone;
		}

		#endregion
	}
}
