/*
 * Wraps one controlfield XML element. The element sits either in a private document built by the
 * constructor, ReConstruct or load_Xml, or is a node borrowed from another document through
 * load_RootNode or RootNode. Every property reads and writes attributes and text directly on the
 * current root node, so edits to a borrowed node show up in the document that owns it.
 * set_ValueByPos and get_ValueByPos treat the element text as a fixed-position string: they pad
 * with spaces and clip to the inclusive StartPos..EndPos range.
 */
using System;
using System.Xml;

using System.Text;

namespace MarcXmlParserEx
{
	/// <summary>
	/// c#控制字段（Controlfield）类.
	/// </summary>
	public class CControlfield
	{
		/// <summary>
		/// The constructor, ReConstruct and load_Xml fill this document; load_RootNode does not
		/// change it, even when the adopted node belongs to another document.
		/// </summary>
		protected XmlDocument ptCurrentDoc;
		/// <summary>
		/// The element that every member works on; properties dereference it without a null check.
		/// </summary>
		protected XmlNode ptCurrentRootNode;
		public CControlfield()
		{
			ptCurrentDoc = new XmlDocument();
			ptCurrentDoc.LoadXml("<controlfield tag='000'></controlfield>");
			ptCurrentRootNode = ptCurrentDoc.SelectSingleNode("./*[local-name() ='controlfield']");
		}
		public void ReConstruct()
		{
			ptCurrentDoc.LoadXml("<controlfield tag='000'></controlfield>");
			ptCurrentRootNode = ptCurrentDoc.SelectSingleNode("./*[local-name() ='controlfield']");
		}
		/// <summary>
		/// Points the wrapper at an existing node without copying it. The node is adopted even when
		/// it is not named controlfield; the false result only reports that case.
		/// </summary>
		public bool load_RootNode(ref XmlNode ptControlfieldNode)
		{
			ptCurrentRootNode = ptControlfieldNode;
			if (ptCurrentRootNode.Name == "controlfield")
				return true;
			else
				return false;
		}
		/// <summary>
		/// Replaces the whole content of the private document. Returns false when the parsed XML
		/// has no controlfield root element, while malformed XML makes LoadXml throw.
		/// </summary>
		public bool load_Xml(string ControlfieldXml)
		{	
			ptCurrentDoc.LoadXml(ControlfieldXml);
			ptCurrentRootNode = ptCurrentDoc.SelectSingleNode("./*[local-name() ='controlfield']");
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
				// An absent tag attribute reads as an empty string rather than null.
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
		public string ID
		{
			get
			{
				XmlNode a = ptCurrentRootNode.Attributes.GetNamedItem("id");
				if (a != null)
					return a.Value;
				else
					return "";
			}
			set
			{
				XmlElement ptXmlElem = (XmlElement)ptCurrentRootNode;
				ptXmlElem.SetAttribute("id",value);
			}
		}
		//=========================
		public string Type
		{
			// A missing type attribute reads as "TEXT".
			get
			{
				XmlNode a = ptCurrentRootNode.Attributes.GetNamedItem("type");
				if (a != null)
					return a.Value;
				else
					return "TEXT";
			}
			set
			{
				XmlElement ptXmlElem = (XmlElement)ptCurrentRootNode;
				ptXmlElem.SetAttribute("type",value);
			}
		}
		//=========================
		public string Value
		{
			set
			{
				// When the element has content, only the first child's value is replaced and any
				// later children are kept. An empty element gets a new text node.
				if (ptCurrentRootNode.HasChildNodes)
				{
					XmlNode ptChildNode = ptCurrentRootNode.FirstChild;
					ptChildNode.Value = value;
				}
				else
				{
					ptCurrentRootNode.AppendChild(ptCurrentRootNode.OwnerDocument.CreateTextNode(value));
				}
			}
			get
			{
				// Returns the concatenated text of all descendants, not just the first child that
				// the setter writes.
				if (ptCurrentRootNode != null)
					return ptCurrentRootNode.InnerText;
				else
					return "";
			}
		}//end of property Value
		//=========================
		public void set_ValueByPos(string sValue, int StartPos, int EndPos)
		{
			XmlNode ptChildNode;
			StringBuilder sb = new StringBuilder();
			StringBuilder sb1 = new StringBuilder(sValue);

			int DataLength;
			DataLength = sValue.Length;

			// An empty sValue leaves the field untouched.
			if (DataLength==0)
				return;

			// 定位的开始位置不能大于结束位置
			if (StartPos > EndPos)
				return;

			// 如果字段值大于要进行替换的长度，则截取相应长度的值进行替换
			if (DataLength > EndPos+1-StartPos )
			{
				// The value is fitted to the width EndPos+1-StartPos. For example, with StartPos 5
				// and EndPos 7 the width is 3: "abcd" is cut to "abc" here, and "a" is padded to
				// "a  " below. After these two steps sb1 is exactly the width long.
				sb1.Remove(EndPos+1-StartPos,DataLength-(EndPos+1-StartPos));
			}
			// 如果字段值小于要进行替换的长度，则添加空格进行填满
			if (DataLength < EndPos+1-StartPos)
			{
				sb1.Insert(DataLength,new string(' ',EndPos+1-StartPos-DataLength));
			}
			// 如果指定的控制字段存在
			if (ptCurrentRootNode.HasChildNodes)
			{
				ptChildNode = ptCurrentRootNode.FirstChild;
			
				// Padding the existing text to at least EndPos+1 characters keeps the Insert and
				// Remove below in range. Example: text "12" with StartPos 5 and EndPos 7 becomes 8
				// characters. Inserting "abc" at index 5 gives "12   abc   ", and removing 3
				// characters from index 8 leaves "12   abc".
				sb.Append(ptChildNode.InnerText);
				if (sb.Length < EndPos+1)
				{
					//字符串的长度必须是EndPos+1，而且要替换的内容的长度等于EndPos+1-StartPos
					sb.Append(' ',EndPos+1-sb.Length);
				}
				// 从开始位置插入子字符串
				sb.Insert(StartPos,sb1.ToString());
				// 从要插入的地方+要插入的长度+1之处开始移动要插入长度的字符长度
				sb.Remove(EndPos+1,sb1.Length);

				ptChildNode.Value = sb.ToString();
			}
			else
			{
				// With no existing text, the result is StartPos spaces followed by the fitted
				// value, and nothing is placed after EndPos.
				sb.Append(' ',StartPos);
				// 从开始位置插入子字符串
				sb.Insert(StartPos,sb1.ToString());
				ptCurrentRootNode.AppendChild(ptCurrentRootNode.OwnerDocument.CreateTextNode(sb.ToString()));
			}
		}
		//=========================
		public string get_ValueByPos(int StartPos, int EndPos)
		{
			StringBuilder sb = new StringBuilder();
			// 开始位置不得大于结束位置
			if (EndPos+1-StartPos <= 0)
				return "";

			// 取章节标记的值
			if (ptCurrentRootNode != null)
				sb.Append(ptCurrentRootNode.InnerText);
			else
				return "";

			// 要定位的开始位置没有超过控制字段的长度
			if (sb.Length >= StartPos)
			{
				// 要定位的结束位置大于控制字段的长度
				if (sb.Length < EndPos + 1)
				{
					// A range that runs past the end is clipped to the text. For "abcdef",
					// StartPos 4 and EndPos 9 give "ef". When StartPos equals the text length, the
					// result is an empty string.
					EndPos = sb.Length -1;
				}	
				string Value = sb.ToString();
				return Value.Substring(StartPos, EndPos+1-StartPos);
			}
			else
			{
				return  "";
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
		public XmlNode RootNode
		{
			// Unlike load_Ml, this also switches the document reference to the node's owner, so a
			// later load_Xml or ReConstruct would reload that owner document.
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
	}//end of CControlfield Class
}//end of MarcXmlParserEx namespace
