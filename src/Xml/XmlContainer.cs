/*
 * Groups child items under one XML element and dispatches reading to them by element name.
 * Children are held in an array that grows only by appending at its end through the indexer.
 * Copying clones the array and every child that supports cloning.
 */
using System;
using System.Xml;

namespace Brimerel.Prometheus.Xml
{
	public class XmlContainer : XmlCoreItem
	{
		#region data members

		private IXmlWriteItem[]	m_children;

		#endregion


		#region construction/destruction

		protected XmlContainer()
		{
		}
		public XmlContainer(string name) : base(name)
		{
		}

		#endregion


		#region intenrals

		public override IXmlWriteItem[] XmlChildren
		{
			get{return m_children;}
			set{m_children = value;}
		}

		/// <summary>
		/// Reading returns null when no children exist or the index is out of range, instead of
		/// throwing.
		/// </summary>
		public IXmlWriteItem this[int index]
		{
			get
			{
				if( m_children==null )			return null;
				if( index<0 || index>=m_children.Length )	return null;
				return m_children[index];
			}
			// Writing may replace an existing child or append exactly at the end. With 2 children,
			// index 2 grows the array to 3, while index 3 throws. The first write must use index
			// 0.
			set
			{
				if( m_children==null  ) // not existent yet. first index should be 0
				{
					if( index!=0 ) throw new IndexOutOfRangeException("XmlContainer child index not 0 initially.");
					m_children = new IXmlWriteItem[0];
				}

				if( index<0 || index>m_children.Length ) throw new IndexOutOfRangeException("XmlContainer child index invalid.");
				else if( index==m_children.Length )
				{
					// extend for adding:
					IXmlWriteItem[] newArray = new IXmlWriteItem[index+1];
					m_children.CopyTo(newArray,0);
					m_children = newArray;
				}
				m_children[index] = value;
			}
		}

		#endregion


		#region clone/copy

		public override void CopyTo(XmlCoreItem target)
		{
			XmlContainer dst = target as XmlContainer;
			base.CopyTo(target);
			if( dst!=null )
			{
				IXmlWriteItem[] src = XmlChildren;
				// The array is cloned, then each child implementing ICloneable is replaced by its
				// clone. Other children stay shared between source and target.
				if( src!=null ) src = (IXmlWriteItem[])XmlChildren.Clone(); // clone children
				for( int i=0; src!=null && i<src.Length; i++ )
				{
					ICloneable child = src[i] as ICloneable;
					if( child!=null ) src[i] = (IXmlWriteItem)child.Clone();
				}

				dst.XmlChildren = src;
			}
		}
		public override object Clone()
		{
			XmlContainer clone = new XmlContainer();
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
					// Text nodes are ignored. Each element is handed, as a subtree reader, to the
					// first child whose XmlName matches it. A name match on a child that cannot
					// process input still ends the search, and the element is then skipped.
					switch( reader.NodeType )
					{
						case XmlNodeType.Text:
							break;
						case XmlNodeType.Element:
						{
							bool found = false;
							if( XmlChildren!=null )
							{
								foreach(IXmlWriteItem child in XmlChildren)
								{
									if( reader.Name == child.XmlName )
									{
										IXmlReadProcessor childRead = child as IXmlReadProcessor;
										if( childRead!=null )
										{
											found = true;
											childRead.Process(reader.ReadSubtree());
										}
										break;
									}
								}
							}
							// An unmatched element is consumed through its own subtree reader so
							// that reading continues after it.
							if( !found )
							{
								XmlReader msgReader = reader.ReadSubtree();
								msgReader.Read();
								msgReader.Skip();
							}
							break;
						}
						case XmlNodeType.EndElement:
							return;
					}
				}
			}
		}

		#endregion
	}
}
