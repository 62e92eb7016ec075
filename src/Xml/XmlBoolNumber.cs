/*
 * Boolean item whose Text and TextInvariant use "1" and "0". XML reading and writing keep the
 * inherited variant lists, so "True" and "1.0" are still accepted on read.
 */
using System.Xml;

namespace Brimerel.Prometheus.Xml
{
	public class XmlBoolNumber : XmlBool
	{
		#region data members

		private string	m_trueLocale		= "1";
		private string	m_falseLocale		= "0";
		private string	m_trueInvariant		= "1";
		private string	m_falseInvariant	= "0";

		#endregion


		#region construction/destruction

		protected XmlBoolNumber()
		{
		}

		public XmlBoolNumber(string name)
			: base(name)
		{
		}

		public XmlBoolNumber(string name, bool? value)
			: base(name,value)
		{
		}

		#endregion


		#region virtual strings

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
			// Creates an instance of this subclass so the clone keeps the numeric text strings;
			// state comes from the inherited CopyTo.
			XmlBoolNumber clone = new XmlBoolNumber();
			CopyTo(clone);
			return clone;
		}

		#endregion
	}
}
