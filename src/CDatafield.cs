/*
 * Wraps one datafield element, with a tag, two indicator attributes and subfield children, either
 * in a private document or bound to an existing node. Subfield access goes through CSubfields
 * instances created afresh on each call over the current root node. SubfieldsText converts between
 * the element and a flat string of code/value pairs marked by dollar signs, while
 * get_SubfieldsText joins only the values with a caller-chosen separator. Sort rebuilds the
 * subfields in the order of their serialized XML.
 */
using System;
using System.Collections;
using System.Xml;

using System.Text;

namespace MarcXmlParserEx
{
	/// <summary>
	/// c#数据字段（Datafield）类.
	/// </summary>
	public class CDatafield
	{
		protected XmlDocument ptCurrentDoc;
		protected XmlNode ptCurrentRootNode;
		public CDatafield()
		{
			ptCurrentDoc = new XmlDocument();
			// The template's indicators are empty attributes, so a fresh field reads Ind1 and Ind2
			// as "" rather than the " " fallback used when the attribute is absent.
			ptCurrentDoc.LoadXml("<datafield tag='999' ind1='' ind2=''></datafield>");
			ptCurrentRootNode = ptCurrentDoc.SelectSingleNode("./*[local-name() ='datafield']");
		}
		/// <summary>
		/// Subfields are ordered by the default string comparison of each subfield's whole
		/// OuterXml, not by code alone.
		/// </summary>
		public void Sort()
		{
			ArrayList Info = new ArrayList();
			CSubfields ptSubfields = new CSubfields(ptCurrentRootNode);

			for (int i=0; i<ptSubfields.Count; i++)
			{
				Info.Add(ptSubfields.Subfield(i).OuterXml);
				ptSubfields.Remove(i);
			}

			Info.Sort();

			for (int i=0; i<Info.Count; i++)
			{
				CSubfield ptSubfield = new CSubfield();
				// Each sorted string is parsed into a new CSubfield before being added back.
				ptSubfield.load_Xml(Info[i].ToString());
				ptSubfields.Add(ptSubfield);
			}

			Info.Clear();
		}
		public void ReConstruct()
		{
			ptCurrentDoc.LoadXml("<datafield tag='999' ind1='' ind2=''></datafield>");
			ptCurrentRootNode = ptCurrentDoc.SelectSingleNode("./*[local-name() ='datafield']");
		}
		/// <summary>
		/// Adopts the node without copying it and without switching ptCurrentDoc; a node with
		/// another name is still adopted and false is returned.
		/// </summary>
		public bool load_RootNode(ref XmlNode ptDatafieldNode)
		{
			ptCurrentRootNode = ptDatafieldNode;
			if (ptCurrentRootNode.Name == "datafield")
				return true;
			else
				return false;
		}
		public bool load_Xml(string DatafieldXml)
		{
			ptCurrentDoc.LoadXml(DatafieldXml);
			ptCurrentRootNode = ptCurrentDoc.SelectSingleNode("./*[local-name() ='datafield']");
			if (ptCurrentRootNode != null)
				return true;
			else
				return false;
		}
		//=========================
		public string Tag
		{
			get
			{
				XmlNode a = ptCurrentRootNode.Attributes.GetNamedItem("tag");
				if (a != null)
					return a.Value;
				else
					return "";
			}
			set
			{
				XmlElement ptXmlElem = (XmlElement)ptCurrentRootNode;
				ptXmlElem.SetAttribute("tag",value);
			}
		}
		//=========================
		public string Ind1
		{
			// A missing ind1 attribute reads as a single space.
			get
			{
				XmlNode a = ptCurrentRootNode.Attributes.GetNamedItem("ind1");
				if (a != null)
					return a.Value;
				else
					return " ";
			}
			set
			{
				XmlElement ptXmlElem = (XmlElement)ptCurrentRootNode;
				ptXmlElem.SetAttribute("ind1",value);
			}
		}
		//=========================
		public string Ind2
		{
			get
			{
				XmlNode a = ptCurrentRootNode.Attributes.GetNamedItem("ind2");
				if (a != null)
					return a.Value;
				else
					return " ";
			}
			set
			{
				XmlElement ptXmlElem = (XmlElement)ptCurrentRootNode;
				ptXmlElem.SetAttribute("ind2",value);
			}
		}
		//=========================
		public string OuterXml
		{
			get
			{
				return ptCurrentRootNode.OuterXml;
			}
		}
		//=========================
		public string InnerText
		{
			get
			{
				return ptCurrentRootNode.InnerText;
			}
		}
		//=========================
		public XmlNode RootNode
		{
			set
			{
				ptCurrentRootNode = value;
				ptCurrentDoc = ptCurrentRootNode.OwnerDocument;
			}
			get
			{
				return ptCurrentRootNode;
			}
		}
		//=========================
		public CSubfields Subfields
		{
			get
			{
				CSubfields SubfieldList = new CSubfields(ptCurrentRootNode);
				return SubfieldList;
			}
		}
		//=========================
		public string SubfieldsText
		{
			get
			{
				// Example: subfields a="Title" and b="Sub" produce "$aTitle$bSub".
				StringBuilder sb = new StringBuilder();
				CSubfields SubfieldList = new CSubfields(ptCurrentRootNode);
				if (SubfieldList.Count > 0)
				{
					for (int i=0; i<SubfieldList.Count; i++)
					{
						sb.Append("$");
						sb.Append(SubfieldList.Subfield(i).Code);
						sb.Append(SubfieldList.Subfield(i).Value);
					}
				}
				return sb.ToString();
			}
			// The value is split on every "$". Each piece, including any text before the first
			// dollar, is read as a one-character code followed by its value. Pieces of one
			// character or less are dropped. Example: "$aTitle$b$cX" adds a=Title and c=X.
			set
			{
				// 根据分隔符“$”拆分子字段字符串
				char[] chSep = "$".ToCharArray();
				int num;
				CSubfield Subfield;

				// 清空所有子字段  2005.8.5
				CSubfields SubfieldList = this.Subfields;
				for ( int i=0; i<SubfieldList.Count; i++ )
				{
					SubfieldList.Remove(i);
				}

				string [] itemized = value.Split(chSep);
				System.Collections.IEnumerator myEnumerator = itemized.GetEnumerator();
				num = itemized.Length;
				if (num==1)
				{
					// A string with no "$" becomes a single subfield a holding the whole string;
					// an empty string adds nothing.
					if (value.Length>0)
					{
						Subfield = new CSubfield();
						//2005.8.5新增======================
						Subfield.Code = "a";
						Subfield.Value = value;
						SubfieldList = this.Subfields;
						SubfieldList.Add(Subfield);
						//==================================
					}
				}
				else
				{
					// 取出子字段列表集
					SubfieldList = this.Subfields;
					// 创建子字段对象实例
					Subfield = new CSubfield();
					// 移动到下一个子字段
					myEnumerator.MoveNext();
					// 得到子字段
					string citem = (string)myEnumerator.Current;
					if (citem.Length > 1)
					{
						// Reloading the template before each piece makes code and value start from
						// the default subfield rather than from the previous piece's node.
						Subfield.ReConstruct();
						// 提取子字段代码
						Subfield.Code = citem.Substring(0,1);
						Subfield.Value = citem.Substring(1);
						// 加入子字段
						SubfieldList.Add(Subfield);
					}
					// 继续移动
					while (myEnumerator.MoveNext())
					{ 
						// 得到子字段
						citem = (string)myEnumerator.Current;
						if (citem.Length > 1)
						{
							Subfield.ReConstruct();
							// 提取子字段代码
							Subfield.Code = citem.Substring(0,1);
							Subfield.Value = citem.Substring(1);
							// 加入子字段
							SubfieldList.Add(Subfield);
						}

					}
				}
			}
		}
		//=========================
		public string get_SubfieldsText(string sepchars)
		{
			// Subfield codes are omitted. With separator " ", subfields a="Title" and b="Sub" give
			// "Title Sub".
			StringBuilder sb = new StringBuilder();
			CSubfields SubfieldList = new CSubfields(ptCurrentRootNode);
			if (SubfieldList.Count > 0)
			{
				for (int i=0; i<SubfieldList.Count; i++)
				{
					if (i>0)
						sb.Append(sepchars);
					sb.Append(SubfieldList.Subfield(i).Value);
				}
			}
			return sb.ToString();
		}
	}//end of CDatafield Class
}//end of MarcXmlParserEx namespace
