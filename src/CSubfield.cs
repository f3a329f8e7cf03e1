/*
 * Wraps one subfield element, with code, id and type attributes and a text or CDATA child, either
 * in a private document or bound to an existing node. The Value setter chooses between a text node
 * and a CDATA section depending on whether the new value contains angle brackets, and replaces the
 * child when its kind must change. ReConstruct and load_Xml reload the private document, while
 * load_RootNode and RootNode point it at the bound node's owner.
 */
using System;
using System.Xml;


namespace MarcXmlParserEx
{
	/// <summary>
	/// c#子字段（Subfield）类.
	/// </summary>
	public class CSubfield
	{
		protected XmlDocument ptCurrentDoc;
		protected XmlNode ptCurrentRootNode;

		//====================
		public CSubfield()
		{
			ptCurrentDoc = new XmlDocument();
			ptCurrentDoc.LoadXml("<subfield code='a'></subfield>");
			ptCurrentRootNode = ptCurrentDoc.SelectSingleNode("./*[local-name() ='subfield']");
		}
		//====================
		public void ReConstruct()
		{
			ptCurrentDoc.LoadXml("<subfield code='a'></subfield>");
			ptCurrentRootNode = ptCurrentDoc.SelectSingleNode("./*[local-name() ='subfield']");
		}
		//====================
		public bool load_Xml(string SubfieldStream)
		{
			ptCurrentDoc.LoadXml(SubfieldStream);
			ptCurrentRootNode = ptCurrentDoc.SelectSingleNode("./*[local-name() ='subfield']");
			if (ptCurrentRootNode != null)
				return true;
			else
				return false;
		}
		//====================
		public bool load_RootNode(ref XmlNode ptSubfieldRootNode)
		{
			// The node is adopted whatever its name, but the document reference switches to its
			// owner only when it is named subfield.
			ptCurrentRootNode = ptSubfieldRootNode;
			if (ptCurrentRootNode.Name == "subfield")
			{
				ptCurrentDoc = ptCurrentRootNode.OwnerDocument;
				return true;
			}
			else
			{
				return false;
			}
		}
		//====================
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
		//====================
		public string Code
		{
			get
			{
				XmlNode a = ptCurrentRootNode.Attributes.GetNamedItem("code");
				if (a != null)
					return a.Value;
				else
					return "";
			}
			set
			{
				XmlElement ptXmlElem = (XmlElement)ptCurrentRootNode;
				ptXmlElem.SetAttribute("code",value);
			}
		}
		//====================
		public string Type
		{
			get
			{
				// A missing type attribute reads as "TEXT".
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
		//====================
		public string Value
		{
			set
			{
				if (ptCurrentRootNode.HasChildNodes)
				{
					XmlNode ptChildNode = ptCurrentRootNode.FirstChild;
					// The existing child is kept when its kind already fits the new value.
					// Example: a text child given "a<b" is removed and replaced by a CDATA
					// section, and a CDATA child given "plain" becomes a text node.
					if((isCDATA(value)&&(ptChildNode.NodeType==XmlNodeType.CDATA))
						||(!isCDATA(value)&&(ptChildNode.NodeType!=XmlNodeType.CDATA)))
					{
						ptChildNode.Value = value;
					}
					else
					{
						// After removing the first child, the replacement is appended after any
						// other children.
						ptCurrentRootNode.RemoveChild(ptChildNode);
						if (isCDATA(value))
						{
							ptCurrentRootNode.AppendChild(ptCurrentRootNode.OwnerDocument.CreateCDataSection(value));
						}
						else
						{
							ptCurrentRootNode.AppendChild(ptCurrentRootNode.OwnerDocument.CreateTextNode(value));
						}

					}
				}
				else
				{
					if (isCDATA(value))
					{
						ptCurrentRootNode.AppendChild(ptCurrentRootNode.OwnerDocument.CreateCDataSection(value));
					}
					else
					{
						ptCurrentRootNode.AppendChild(ptCurrentRootNode.OwnerDocument.CreateTextNode(value));
					}
				}
			}
			get
			{
				// Returns all descendant text, so CDATA content reads without its markers.
				if (ptCurrentRootNode != null)
					return ptCurrentRootNode.InnerText;
				else
					return "";
			}
		}
		//====================
		public string OuterXml
		{
			get
			{
				return ptCurrentRootNode.OuterXml;
			}
		}
		//====================
		public string InnerText
		{
			get
			{
				return ptCurrentRootNode.InnerText;
			}
		}
		//====================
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

		//判别是否需要包含在CDATA中
		private bool isCDATA(string sData)
		{
			// Only '<' and '>' select CDATA; any other character, such as an ampersand, stays in a
			// text node, which is escaped when serialized.
			bool bCDATA = false;
			if ( (sData.IndexOf('>') >= 0)
				|| (sData.IndexOf('<') >= 0))
			{
				bCDATA = true;
			}
			return bCDATA;
		}

	}//end of CSubfield Class
}//end of MarcXmlParserEx namespace
