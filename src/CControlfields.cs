/*
 * Presents the controlfield children of a record element through a cached node list, which Count,
 * Remove(int) and Controlfield(int) index into. Filter narrows that cache to one tag and Refresh
 * restores the full list. Add uses the filter to refuse a second field with the same tag. Lookups
 * by tag or index return CControlfield wrappers bound to the live nodes, so edits made through
 * them change the record directly.
 */
using System;
using System.Xml;

using System.Text;

namespace MarcXmlParserEx
{
	/// <summary>
	/// c#控制字段集（Controlfields）类.
	/// </summary>
	public class CControlfields
	{
		protected XmlNode ptCurrentRootNode;
		/// <summary>
		/// Set only by the constructor, Refresh and Filter, so any index a caller uses depends on
		/// which of these ran last.
		/// </summary>
		protected XmlNodeList ptCurrentControlfieldList;
		public CControlfields(ref XmlNode ptRecordRootNode)
		{
			ptCurrentRootNode = ptRecordRootNode;
			ptCurrentControlfieldList = ptCurrentRootNode.SelectNodes("./*[local-name() ='controlfield']");
		}
		public void Refresh()
		{
			ptCurrentControlfieldList = ptCurrentRootNode.SelectNodes("./*[local-name() ='controlfield']");
		}
		public int Count
		{
			get
			{
				return ptCurrentControlfieldList.Count;
			}
		}
		/// <summary>
		/// A deep copy is imported into the record's document, so the passed wrapper stays separate
		/// from the record. When a field with the same tag already exists, nothing is added and
		/// false is returned. In both cases the cache is reset to all controlfields.
		/// </summary>
		public bool Add(CControlfield ptControlfield)
		{
			string sTag = ptControlfield.Tag;
			Filter(sTag);
			if (ptCurrentControlfieldList.Count==0)
			{
				//=========2004.12.14=========
				ptCurrentRootNode.AppendChild(ptCurrentRootNode.OwnerDocument.ImportNode(ptControlfield.RootNode,true));
				Refresh();
				return true;
			}
			else
			{
				Refresh();
				return false;
			}
		}
		public void Remove(int ControlfieldIndex)
		{
			ptCurrentRootNode.RemoveChild(ptCurrentControlfieldList.Item(ControlfieldIndex));
		}
		public void Remove(ref CControlfield ptControlfield)
		{
			ptCurrentRootNode.RemoveChild(ptControlfield.RootNode);
		}
		public void Filter(string sTag)
		{
			StringBuilder sb = new StringBuilder();
			// The tag is placed inside single quotes in the XPath expression as given.
			sb.Append("./*[local-name() ='controlfield'][@tag='");
			sb.Append(sTag);
			sb.Append("']");
			ptCurrentControlfieldList = ptCurrentRootNode.SelectNodes(sb.ToString());
		}
		// 2012/8/31
		public bool get_Controlfield(string sTag, ref CControlfield ptControlfield)
		{
			XmlNode node;
			StringBuilder sb = new StringBuilder();
			sb.Append("./*[local-name() ='controlfield'][@tag='");
			sb.Append(sTag);
			sb.Append("']");
			node = ptCurrentRootNode.SelectSingleNode(sb.ToString());
			if (node != null)
			{
				ptControlfield.load_RootNode(ref node);
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// The new wrapper first builds its own template document, then is rebound to the listed
		/// node.
		/// </summary>
		public CControlfield Controlfield(int Index)
		{
			CControlfield ctmpControlfield = new CControlfield();
			//改变非共享属性
			XmlNode ptXmlElement = ptCurrentControlfieldList.Item(Index);
			ctmpControlfield.load_RootNode(ref ptXmlElement);
			//返回临时变量
			return ctmpControlfield;
		}

		/// <summary>
		/// When no field has the tag, the returned wrapper still holds its own default template
		/// with tag 000, detached from the record.
		/// </summary>
		public CControlfield Controlfield(string sTag)
		{
			CControlfield ctmpControlfield = new CControlfield();
			XmlNode ptXmlElement;
			StringBuilder sb = new StringBuilder();
			sb.Append("./*[local-name() ='controlfield'][@tag='");
			sb.Append(sTag);
			sb.Append("']");

			ptXmlElement = ptCurrentRootNode.SelectSingleNode(sb.ToString());
			if (ptXmlElement != null)
			{
				ctmpControlfield.load_RootNode(ref ptXmlElement);
			}
			//返回临时变量
			return ctmpControlfield;
		}
	}//end of CControlfields Class
}//end of MarcXmlParserEx namespace
