/*
 * Boolean item in which true is shown as "Negative" and false as "Positive". Reading also accepts
 * the numeric and True/False forms, and XML output stays "1" or "0".
 */
using System.Xml;

namespace Brimerel.Prometheus.Xml
{
	public class XmlPositiveNegative : XmlBool
	{
		#region data members

		/// <summary>
		/// Negative maps to true and Positive to false, mirroring index 0, where "1" and "0" are
		/// written to XML.
		/// </summary>
		private string[]	m_trueVariants		= new string[]{"1","Negative","True","1.0"};
		private string[]	m_falseVariants		= new string[]{"0","Positive","False","0.0"};
		private string		m_trueLocale		= "Negative";
		private string		m_falseLocale		= "Positive";
		private string		m_trueInvariant		= "Negative";
		private string		m_falseInvariant	= "Positive";

		#endregion


		#region construction/destruction

		protected XmlPositiveNegative()
		{
		}

		public XmlPositiveNegative(string name)
			: base(name)
		{
		}
		public XmlPositiveNegative(string name, bool? value)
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
			// Creates this subclass so the clone keeps the Positive/Negative vocabulary.
			XmlPositiveNegative clone = new XmlPositiveNegative();
			CopyTo(clone);
			return clone;
		}

		#endregion
	}
}
