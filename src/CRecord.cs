/*
 * Holds one MARC XML record in its own document and records any node change, insertion or removal
 * in is_Changed through document events. A record can be loaded from a string, a file or an
 * existing node. Its leader, controlfields and datafields are read and edited through wrappers
 * that act on the live nodes. Positional helpers treat the leader as a fixed-width string, Sort
 * rebuilds the fields in string order of their XML, and the record can be run through an XSLT
 * stylesheet or saved to a file.
 */
using System;
using System.Collections;
using System.Xml;
using System.IO;
using System.Text;
using System.Xml.Xsl;

namespace MarcXmlParserEx
{
	/// <summary>
	/// c#markxml记录（record）类.
	/// </summary>
	public class CRecord
	{
		protected XmlDocument ptCurrentDoc;
		protected XmlNode ptCurrentRootNode;
		/// <summary>
		/// Set to true by the document event handler; only a caller clears it, through is_Changed.
		/// </summary>
		protected bool _is_Changed = false;
		public CRecord()
		{
			ptCurrentDoc = new XmlDocument();
			// With a null XmlResolver, the document does not resolve external resources when
			// loading.
			ptCurrentDoc.XmlResolver = null;
			// Only changes in this object's own document are tracked; a node adopted through
			// load_RootNode from another document raises no events here.
			ptCurrentDoc.NodeChanged += new XmlNodeChangedEventHandler(ptCurrentDoc_Changed);
			ptCurrentDoc.NodeInserted += new XmlNodeChangedEventHandler(ptCurrentDoc_Changed);
			ptCurrentDoc.NodeRemoved += new XmlNodeChangedEventHandler(ptCurrentDoc_Changed);
			ptCurrentDoc.LoadXml("<record><leader></leader></record>");
			ptCurrentRootNode = ptCurrentDoc.SelectSingleNode("./*[local-name() ='record']");
		}

		private void ptCurrentDoc_Changed(object sender,System.EventArgs e)
		{
			_is_Changed = true;
		}

		public bool is_Changed
		{
			get{return _is_Changed;}
			set{_is_Changed = value;}
		}

		/// <summary>
		/// Controlfields and datafields are removed, and each group is sorted by the default string
		/// comparison of its XML. Controlfields are then appended back ahead of datafields, after
		/// the leader and any other remaining children. Each datafield also has its subfields
		/// sorted.
		/// </summary>
		public void Sort()
		{
			ArrayList CtlInfo = new ArrayList();
			ArrayList DataInfo = new ArrayList();
			
			//Controlfields
			CControlfields ctrls = new CControlfields(ref ptCurrentRootNode);
			for (int i=0; i<ctrls.Count; i++)
			{
				CtlInfo.Add(ctrls.Controlfield(i).OuterXml);
				ctrls.Remove(i);
			}

			//Datafields
			CDatafields fields = new CDatafields(ref ptCurrentRootNode);
			for (int i=0; i<fields.Count; i++)
			{
				DataInfo.Add(fields.Datafield(i).OuterXml);
				fields.Remove(i);
			}

			//sort
            CtlInfo.Sort();
			DataInfo.Sort();

			//Controlfields
			for (int i=0; i<CtlInfo.Count; i++)
			{
				CControlfield ctrl = new CControlfield();
				ctrl.load_Xml((string)CtlInfo[i]);
				// Controlfields are imported and appended directly, not through
				// CControlfields.Add, which would refuse a repeated tag.
				ptCurrentRootNode.AppendChild(ptCurrentRootNode.OwnerDocument.ImportNode(ctrl.RootNode,true));
			}

			//Datafields
			for (int i=0; i<DataInfo.Count; i++)
			{
				CDatafield field = new CDatafield();
				field.load_Xml((string)DataInfo[i]);
				field.Sort();
				fields.Add(field);
			}
		}
		public void ReConstruct()
		{
			ptCurrentDoc.LoadXml("<record><leader></leader></record>");
			ptCurrentRootNode = ptCurrentDoc.SelectSingleNode("./*[local-name() ='record']");
		}
		/// <summary>
		/// Adopts the node as is; ptCurrentDoc and its change events are not switched to the node's
		/// owner document.
		/// </summary>
		public bool load_RootNode(ref XmlNode ptRecordRootNode)
		{
			ptCurrentRootNode = ptRecordRootNode;
			if (ptCurrentRootNode != null)
				return true;
			else
				return false;
		}
		public bool load_Xml( string MarcRecordText)
		{
			// Stripping this exact default namespace declaration leaves the elements in no
			// namespace, matching the leader element this class creates without one.
			MarcRecordText = MarcRecordText.Replace("xmlns=\"http://www.loc.gov/MARC21/slim\"","");
			ptCurrentDoc.LoadXml(MarcRecordText);
			ptCurrentRootNode = ptCurrentDoc.SelectSingleNode("./*[local-name() ='record']");
			if (ptCurrentRootNode != null)
			{
				if (ptCurrentRootNode.Attributes.Count>0)
				{
					// Every attribute on the loaded record element is dropped.
					ptCurrentRootNode.Attributes.RemoveAll();
				}
				return true;
			}
			else
			{
				return false;
			}
		}
		public bool load_File(string MarcXmlFileName)
		{
			// Whitespace-only text is skipped while reading, and the finally block closes the
			// reader whether loading succeeds or throws. Unlike load_Xml, the namespace and root
			// attributes are kept.
			XmlTextReader mfreader = new XmlTextReader(MarcXmlFileName);
			mfreader.WhitespaceHandling = WhitespaceHandling.None;
			mfreader.XmlResolver = null;
			try
			{
				ptCurrentDoc.Load(mfreader);
				ptCurrentRootNode = ptCurrentDoc.SelectSingleNode("./*[local-name() ='record']");
				if (ptCurrentRootNode != null )
				{
					return true;
				}
				return false;
			}
			finally
			{
				mfreader.Close();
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
			get
			{
				return ptCurrentRootNode;
			}
		}
		//=========================
		public CDatafields Datafields
		{
			get
			{
				CDatafields Df = new CDatafields(ref ptCurrentRootNode);
				return Df;
			}
		}
		//=========================
		public CControlfields Controlfields
		{
			get
			{
				CControlfields Cf= new CControlfields(ref ptCurrentRootNode);
				return Cf;
			}
		}
		//=========================
		public string Leader
		{
			// Replaces the first child of an existing leader, adds text to an empty leader, or
			// appends a new leader after the record's other children when there is none.
			set
			{
				XmlNode ptChildNode;
				XmlNode Leader = ptCurrentRootNode.SelectSingleNode("./*[local-name() ='leader']");
				if (Leader!=null)
				{
					if (Leader.HasChildNodes)
					{
						ptChildNode = Leader.FirstChild;
						ptChildNode.Value = value;
					}
					else
					{
						Leader.AppendChild(ptCurrentRootNode.OwnerDocument.CreateTextNode(value));
					}

				}
				else
				{
					Leader = ptCurrentRootNode.OwnerDocument.CreateElement("leader");
					Leader.AppendChild(ptCurrentRootNode.OwnerDocument.CreateTextNode(value));
					ptCurrentRootNode.AppendChild(Leader);
				}
			}
			// When no leader exists, reading creates an empty one, so the getter itself modifies
			// the document and sets is_Changed.
			get
			{
				XmlNode Leader = ptCurrentRootNode.SelectSingleNode("./*[local-name() ='leader']");
				if (Leader!=null)
				{
					return Leader.InnerText;
				}
				else
				{
					Leader = ptCurrentRootNode.OwnerDocument.CreateElement("leader");
					Leader.AppendChild(ptCurrentRootNode.OwnerDocument.CreateTextNode(""));
					ptCurrentRootNode.AppendChild(Leader);
					return Leader.InnerText;
				}
			}
		}
		//=========================
		public void set_LeaderValueByPos(string sValue, int StartPos, int EndPos)
		{
			// Fits sValue to the range exactly as CControlfield.set_ValueByPos does. Example: with
			// no leader text, StartPos 5, EndPos 9 and "nam" give five spaces followed by "nam  ".
			XmlNode ptChildNode;
			StringBuilder sb = new StringBuilder();
			StringBuilder sb1 = new StringBuilder(sValue);

			int DataLength;
			DataLength = sValue.Length;

			if (DataLength==0)
				return;

			// 定位的开始位置不能大于结束位置
			if (StartPos > EndPos)
				return;

			// 如果字段值大于要进行替换的长度，则截取相应长度的值进行替换
			if (DataLength > EndPos+1-StartPos )
			{
				sb1.Remove(EndPos+1-StartPos,DataLength-(EndPos+1-StartPos));
			}
			// 如果字段值小于要进行替换的长度，则添加空格进行填满
			if (DataLength < EndPos+1-StartPos)
			{
				sb1.Insert(DataLength,new string(' ',EndPos+1-StartPos-DataLength));
			}
			// 查找leader
			XmlNode Leader = ptCurrentRootNode.SelectSingleNode("./*[local-name() ='leader']");
			if (Leader!=null)
			{
				if (Leader.HasChildNodes)
				{
					ptChildNode = Leader.FirstChild;
			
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
					sb.Append(' ',StartPos);
					// 从开始位置插入子字符串
					sb.Insert(StartPos,sb1.ToString());
					Leader.AppendChild(ptCurrentRootNode.OwnerDocument.CreateTextNode(sb.ToString()));
				}
			}
			else
			{
				Leader = ptCurrentRootNode.OwnerDocument.CreateElement("leader");
				sb.Append(' ',StartPos);
				// 从开始位置插入子字符串
				sb.Insert(StartPos,sb1.ToString());
				Leader.AppendChild(ptCurrentRootNode.OwnerDocument.CreateTextNode(sb.ToString()));
				ptCurrentRootNode.AppendChild(Leader);
			}
		}
		//=========================
		public string get_LeaderValueByPos(int StartPos, int EndPos)
		{
			XmlNode Leader;
			StringBuilder sb = new StringBuilder();
			// Unlike the Leader getter, a missing leader yields "" here without creating one.
			Leader = ptCurrentRootNode.SelectSingleNode("./*[local-name() ='leader']");
			// 开始位置不得大于结束位置
			if (EndPos+1-StartPos <= 0)
				return "";

			// 取章节标记的值
			if (Leader != null)
				sb.Append(Leader.InnerText);
			else
				return "";

			// 要定位的开始位置没有超过控制字段的长度
			if (sb.Length >= StartPos)
			{
				// 要定位的结束位置大于控制字段的长度
				if (sb.Length < EndPos + 1)
				{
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
		public string XsltFile_Transform(string XslFileName)
		{
			// Only the record element is fed to the stylesheet. ConformanceLevel.Auto lets output
			// that is plain text or has several top-level elements be written into the returned
			// string.
			XslCompiledTransform cTransform =  new XslCompiledTransform();
			cTransform.Load(XslFileName);
			XmlNodeReader cNodeReader = new XmlNodeReader(ptCurrentRootNode);
			StringBuilder sb = new StringBuilder();
			XmlWriterSettings ptXmlWriterSettings = new XmlWriterSettings();
			ptXmlWriterSettings.ConformanceLevel = ConformanceLevel.Auto;

			cTransform.Transform(cNodeReader,null,System.Xml.XmlWriter.Create(sb,ptXmlWriterSettings),null);

			return sb.ToString();

		}
		//=========================
		public string XsltUri_Transform(string XslUri)
		{
			// Uses the default writer settings, which expect a single well-formed document as
			// output, unlike XsltFile_Transform.
			XslCompiledTransform cTransform =  new XslCompiledTransform();
			using (XmlReader cXslReader = XmlReader.Create(XslUri))
				cTransform.Load(cXslReader);
			XmlNodeReader cNodeReader = new XmlNodeReader(ptCurrentRootNode);
			StringBuilder sb = new StringBuilder();
			cTransform.Transform(cNodeReader,null,XmlWriter.Create(sb),null);

			return sb.ToString();
		}
		//=========================
		public void Save(string XmlFileName)
		{
			// Only the record element is copied into a fresh document, so the file has the record
			// as its root even when this record is bound inside a larger document.
			// PreserveWhitespace is set after parsing, so it affects how the tree is written, not
			// what was kept while loading.
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(ptCurrentRootNode.OuterXml);
			doc.PreserveWhitespace = true;
			XmlWriter writer = XmlWriter.Create(XmlFileName);
			doc.Save(writer);
			// 2014/3/8
			writer.Flush();
			writer.Close();
			doc.RemoveAll();
		}
		//=========================
		public void MoveUp()
		{
			// The first record has no previous sibling and stays where it is.
			if (ptCurrentRootNode.PreviousSibling != null)
				ptCurrentRootNode.ParentNode.InsertBefore(ptCurrentRootNode,ptCurrentRootNode.PreviousSibling);
		}
		//=========================
		public void MoveDown()
		{
			// A last record has no next sibling and stays where it is.
			if (ptCurrentRootNode.NextSibling != null)
				ptCurrentRootNode.ParentNode.InsertAfter(ptCurrentRootNode,ptCurrentRootNode.NextSibling);
		}
	}//end of CRecord Class
}//end of MarcXmlParserEx namespace
