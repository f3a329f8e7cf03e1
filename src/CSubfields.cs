/*
 * Wraps the direct subfield children of one datafield node with a current list that Count,
 * Subfield(int) and Remove(int) index into; the constructor, Refresh and Clean reload it, while
 * the code-based lookups query the datafield node directly.
 */
using System;
using System.Xml;

namespace MarcXmlParserEx
{
	public class CSubfields
	{
		protected XmlNode ptCurrentRootNode;
		protected XmlNodeList ptCurrentSubfieldList;

		/// <summary>
		/// Stores the node itself, so Add, Remove and Clean edit the datafield in its own document.
		/// </summary>
		public CSubfields(XmlNode ptDatafieldNode)
		{
			ptCurrentRootNode = ptDatafieldNode;
			ptCurrentSubfieldList = ptCurrentRootNode.SelectNodes("./*[local-name() ='subfield']");
		}
		
		public void Refresh()
		{
			ptCurrentSubfieldList = ptCurrentRootNode.SelectNodes("./*[local-name() ='subfield']");
		}

		public int Count
		{
			get
			{
				return ptCurrentSubfieldList.Count;
			}
		}

		/// <summary>
		/// Deep-imports the subfield into the datafield's document and appends it last; Count
		/// changes only after Refresh.
		/// </summary>
		public void Add(CSubfield Subfield)
		{
			ptCurrentRootNode.AppendChild(ptCurrentRootNode.OwnerDocument.ImportNode(Subfield.RootNode, true));
		}
		
		public void Remove(int SubfieldIndex)
		{
			ptCurrentRootNode.RemoveChild(ptCurrentSubfieldList.Item(SubfieldIndex));
		}
				
		/// <summary>
		/// Removes subfields whose Value is empty, then reloads the list; CDatafields.Clean relies
		/// on the resulting Count to drop datafields left with no subfields.
		/// </summary>
		public void Clean()
		{
			CSubfield thisSubfield = new CSubfield();
			
			XmlNode ptXmNd;
			for (int i = 0; i < ptCurrentSubfieldList.Count; i++)
			{
				ptXmNd = ptCurrentSubfieldList.Item(i);
				thisSubfield.load_RootNode(ref ptXmNd);
				if (thisSubfield.Value.Length == 0)
				{
					ptCurrentRootNode.RemoveChild(ptCurrentSubfieldList.Item(i));
				}
			}
			ptCurrentSubfieldList = ptCurrentRootNode.SelectNodes("./*[local-name() ='subfield']");
		}
		
		public CSubfield Subfield(int Index)
		{
			CSubfield thisSubfield = new CSubfield();
			XmlNode ptXmNd = ptCurrentSubfieldList.Item(Index);
			thisSubfield.load_RootNode(ref ptXmNd);		
			return thisSubfield;
		}
		
		/// <summary>
		/// Takes the first subfield with the code in document order; sSfCode goes inside single
		/// quotes as written. Returns false and leaves ptSubfield as it was when nothing matches.
		/// </summary>
		public bool get_Subfield(string sSfCode, ref CSubfield ptSubfield)
		{
			XmlNode ptXmlNd;
			string sXPath ="./*[local-name() ='subfield'][@code='"+sSfCode+"']";
			ptXmlNd = ptCurrentRootNode.SelectSingleNode(sXPath);
			if (ptXmlNd != null)
			{
				ptSubfield.load_RootNode(ref ptXmlNd);
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Returns a fresh, unloaded CSubfield rather than null when no subfield has the code.
		/// </summary>
		public CSubfield Subfield(string sSfCode)
		{
			CSubfield thisSubfield = new CSubfield();

			XmlNode ptXmlNd;
			string sXPath ="./*[local-name() ='subfield'][@code='"+sSfCode+"']";
			ptXmlNd = ptCurrentRootNode.SelectSingleNode(sXPath);
			if (ptXmlNd != null)
			{
				thisSubfield.load_RootNode(ref ptXmlNd);		
			}
			return thisSubfield;
		}
		
		public void Remove(ref CSubfield ptSf)
		{
			ptCurrentRootNode.RemoveChild(ptSf.RootNode);
		}
	}
}
