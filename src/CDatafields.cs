/*
 * Wraps the direct datafield children of one record XML node, keeping a current node list that
 * Count, Datafield(int) and Remove(int) all index into. The Filter overloads replace that list
 * with the result of an XPath query on tag and subfield values. Refresh and both Clean overloads
 * reset it to all datafield children. Add, Remove and the tag lookups work on the record node
 * itself. Case-insensitive value matching uses XPath translate() with the two static letter
 * tables, which are extended on first use, and XPathQuoteString turns any text into a valid XPath
 * string expression.
 */
using System;
using System.Xml; 
using System.Text;
using System.Text.RegularExpressions;

namespace MarcXmlParserEx
{
	public class CDatafields
	{
		/// <summary>
		/// Record node whose direct children are queried and edited; set once by the constructor.
		/// </summary>
		protected XmlNode ptCurrentRootNode; 
		/// <summary>
		/// Current view used by Count and the index-based members; it may be a filtered subset, and
		/// Add or Remove do not reload it, so indexes stay tied to the last query until Refresh,
		/// Clean or a Filter runs.
		/// </summary>
		protected XmlNodeList ptCurrentDatafieldList;
		/// <summary>
		/// Shared by all instances: UpperChars and LowerChars are the from and to arguments of
		/// XPath translate(), so they must stay equal in length and aligned by position; a length
		/// of 26 marks them as not yet extended.
		/// </summary>
		protected static string UpperChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
		protected static string LowerChars = "abcdefghijklmnopqrstuvwxyz";

		/// <summary>
		/// Appends the 62 entries of each code table to the static strings, pairing index i of the
		/// upper table with index i of the lower table, so both grow to 88 characters and
		/// translate() maps each upper character to its partner. Being static, it changes the
		/// tables for every instance; the Filter overloads call it only while a length is still 26,
		/// so later calls skip it.
		/// </summary>
		private void make_TranslationString()
		{
			short[] UppersUnicode = new short[]
				{192, 193, 7842, 195, 7840, 258, 7856, 7854, 7858, 7860, 7862, 
					 194, 7846, 7844, 7848, 7850, 7852, 272, 200, 201, 7866, 7868, 
					 7864, 202, 7872, 7870, 7874, 7876, 7878, 204, 205, 7880, 296, 
					 7882, 210, 211, 7886, 213, 7884, 212, 7890, 7888, 7892, 7894, 
					 7896, 416, 7900, 7898, 7902, 7904, 7906, 217, 218, 7910, 360, 
					 7908, 431, 7914, 7912, 7916, 7918, 7920};

			short[] LowersUnicode = new short[]
				{224, 225, 7843, 227, 7841, 259, 7857, 7855, 7859, 7861, 7863, 
					 226, 7847, 7845, 7849, 7851, 7853, 273, 232, 233, 7867, 7869, 
					 7865, 234, 7873, 7871, 7875, 7877, 7879, 236, 237, 7881, 297, 
					 7883, 242, 243, 7887, 245, 7885, 244, 7891, 7889, 7893, 7895, 
					 7897, 417, 7901, 7899, 7903, 7905, 7907, 249, 250, 7911, 361, 
					 7909, 432, 7915, 7913, 7917, 7919, 7921};

			StringBuilder ptLower = new StringBuilder(LowerChars);
			StringBuilder ptUpper = new StringBuilder(UpperChars);

			char sChar = ' ';
			// The bound 62 matches the length of both tables; an edit to them must keep them equal
			// in size and order.
			for (int i = 0; i < 62; i++)
			{
				sChar = (char) LowersUnicode[i];
				ptLower.Append(sChar);
				sChar = (char) UppersUnicode[i];
				ptUpper.Append(sChar);
			}
			UpperChars = ptUpper.ToString();
			LowerChars = ptLower.ToString();
			}


		/// <summary>
		/// Selects direct children whose local name is datafield, so namespaced and unnamespaced
		/// records both match; the node is stored, not copied, so edits go into the caller's
		/// document.
		/// </summary>
		public CDatafields(ref XmlNode ptRecordRootNode)
		{
			ptCurrentRootNode = ptRecordRootNode;
			ptCurrentDatafieldList = ptCurrentRootNode.SelectNodes("./*[local-name() ='datafield']");
		}
		
		/// <summary>
		/// Drops any filter and reloads all datafield children; call it after Add or Remove before
		/// relying on Count or indexes.
		/// </summary>
		public void Refresh()
		{
			ptCurrentDatafieldList = ptCurrentRootNode.SelectNodes("./*[local-name() ='datafield']");
		}

		public int Count
		{
			get
			{
				return ptCurrentDatafieldList.Count;
			}
		}

		/// <summary>
		/// ImportNode with deep set to true copies the datafield and its subfields into this
		/// record's document, so the source may belong to another document and the object passed in
		/// is not tied to the appended node. The new node goes last and shows in Count only after
		/// Refresh.
		/// </summary>
		public void Add(CDatafield ptDatafield)
		{
			ptCurrentRootNode.AppendChild(ptCurrentRootNode.OwnerDocument.ImportNode(ptDatafield.RootNode,true));
		}
		
		/// <summary>
		/// The index refers to the current, possibly filtered list, not to the position among all
		/// children.
		/// </summary>
		public void Remove(int DatafieldIndex)
		{
			ptCurrentRootNode.RemoveChild(ptCurrentDatafieldList.Item(DatafieldIndex));
		}

		/// <summary>
		/// The datafield's node must be a direct child of this record node, or XmlNode.RemoveChild
		/// throws ArgumentException; a datafield passed to Add is not that child, since Add appends
		/// a copy.
		/// </summary>
		public void Remove(ref CDatafield ptDatafield)
		{
			ptCurrentRootNode.RemoveChild(ptDatafield.RootNode);
		}

		/// <summary>
		/// One CDatafield is reused as a cursor: each datafield has its empty subfields removed
		/// through CSubfields.Clean, and if none remain the datafield itself is removed. The list
		/// is re-selected afterwards, which also discards any active filter.
		/// </summary>
		public void Clean()
		{
			CDatafield aDatafield = new CDatafield();
			XmlNode ptXmNd;
			for (int i = 0; i < ptCurrentDatafieldList.Count; i++)
			{
				ptXmNd = ptCurrentDatafieldList.Item(i);
				aDatafield.load_RootNode(ref ptXmNd);
				aDatafield.Subfields.Clean();
				if (aDatafield.Subfields.Count == 0)
				{
					ptCurrentRootNode.RemoveChild(ptCurrentDatafieldList.Item(i));
				}
			}
			ptCurrentDatafieldList = ptCurrentRootNode.SelectNodes("./*[local-name() ='datafield']");
		}

		/// <summary>
		/// Keeps only datafields whose tag occurs in strAliveTags as a substring and removes the
		/// rest; with "245 650" tags 245 and 650 stay, and a tag 50 would stay too because it is
		/// found inside 650. The list is then reloaded without any filter.
		/// </summary>
		public void Clean(string strAliveTags)
		{
			CDatafield aDatafield = new CDatafield();
			XmlNode ptXmNd;
			for (int i = 0; i < ptCurrentDatafieldList.Count; i++)
			{
				ptXmNd = ptCurrentDatafieldList.Item(i);
				aDatafield.load_RootNode(ref ptXmNd);
				if (strAliveTags.IndexOf(aDatafield.Tag) < 0)
				{
					ptCurrentRootNode.RemoveChild(ptCurrentDatafieldList.Item(i));
				}
			}
			ptCurrentDatafieldList = ptCurrentRootNode.SelectNodes("./*[local-name() ='datafield']");
		}


		/// <summary>
		/// Narrows the current list to datafields with exactly this tag; sTag goes inside the
		/// quotes as written.
		/// </summary>
		public void Filter(string sTag)
		{
			StringBuilder strBXP = new StringBuilder();
			strBXP.Append("./*[local-name() ='datafield'][@tag='");
			strBXP.Append(sTag);
			strBXP.Append("']");
			ptCurrentDatafieldList = ptCurrentRootNode.SelectNodes(strBXP.ToString());
		}
		
		/// <summary>
		/// Keeps datafields with the tag that have a subfield with the code whose value matches
		/// sValue, ignoring case for the letters in the tables. With bEqual the subfield's text()
		/// must equal the value once both are folded to lower case; otherwise the folded string
		/// value of the subfield must contain the folded value, so "smith" matches "John Smith".
		/// sValue goes through XPathQuoteString, while sTag and sCode are inserted inside single
		/// quotes as written.
		/// </summary>
		public void Filter(string sTag, string sCode, string sValue, bool bEqual)
		{
			// Builds the tables before they are embedded in the query; with only the 26 letters,
			// characters outside A to Z would not be folded.
			if (UpperChars.Length == 26 || LowerChars.Length == 26) // uninitialised translate list
			{
				make_TranslationString();
			}

			StringBuilder strBXP = new StringBuilder();
			strBXP.Append("(./*[local-name() ='datafield'])[@tag='");
			strBXP.Append(sTag);
			strBXP.Append("' and (./*[local-name() ='subfield'])[@code='");
			strBXP.Append(sCode);
			if (bEqual)
			{
				strBXP.Append("' and (translate(text() ,'");
				strBXP.Append(UpperChars);
				strBXP.Append("','");
				strBXP.Append(LowerChars);
				strBXP.Append("')=translate(");
				strBXP.Append(XPathQuoteString(sValue));
				strBXP.Append(",'");
				strBXP.Append(UpperChars);
				strBXP.Append("','");
				strBXP.Append(LowerChars);
				strBXP.Append("'))]]");
			}
			else
			{
				strBXP.Append("' and contains(translate(.,'");
				strBXP.Append(UpperChars);
				strBXP.Append("','");
				strBXP.Append(LowerChars);
				strBXP.Append("'),translate(");
				strBXP.Append(XPathQuoteString(sValue));
				strBXP.Append(",'");
				strBXP.Append(UpperChars);
				strBXP.Append("','");
				strBXP.Append(LowerChars);
				strBXP.Append("'))]]");
			}
			ptCurrentDatafieldList = ptCurrentRootNode.SelectNodes(strBXP.ToString());
		}

		/// <summary>
		/// Same matching as the single-code overload, but both code and value pairs must be met,
		/// each possibly by a different subfield of the same datafield.
		/// </summary>
		public void Filter(string sTag, string sCode1, string sValue1, string sCode2, string sValue2, bool bEqual)
		{
			if (UpperChars.Length == 26 || LowerChars.Length == 26) // uninitialised translate list
			{
				make_TranslationString();
			}

			StringBuilder strBXP = new StringBuilder();
			strBXP.Append("(./*[local-name() ='datafield'])[@tag='");
			strBXP.Append(sTag);
			if (bEqual)
			{
				strBXP.Append("' and (./*[local-name() ='subfield'])[@code='");
				strBXP.Append(sCode1);
				strBXP.Append("' and translate(text(),'");
				strBXP.Append(UpperChars);
				strBXP.Append("','");
				strBXP.Append(LowerChars);
				strBXP.Append("')=translate(");
				strBXP.Append(XPathQuoteString(sValue1));
				strBXP.Append(",'");
				strBXP.Append(UpperChars);
				strBXP.Append("','");
				strBXP.Append(LowerChars);
				strBXP.Append("')] and (./*[local-name() ='subfield'])[@code='");
				strBXP.Append(sCode2);
				strBXP.Append("' and translate(text(),'");
				strBXP.Append(UpperChars);
				strBXP.Append("','");
				strBXP.Append(LowerChars);
				strBXP.Append("')=translate(");
				strBXP.Append(XPathQuoteString(sValue2));
				strBXP.Append(",'");
				strBXP.Append(UpperChars);
				strBXP.Append("','");
				strBXP.Append(LowerChars);
				strBXP.Append("')]]");
			}
			else
			{
				strBXP.Append("' and (./*[local-name() ='subfield'])[@code='");
				strBXP.Append(sCode1);
				strBXP.Append("' and contains(translate(.,'");
				strBXP.Append(UpperChars);
				strBXP.Append("','");
				strBXP.Append(LowerChars);
				strBXP.Append("'),translate(");
				strBXP.Append(XPathQuoteString(sValue1));
				strBXP.Append(",'");
				strBXP.Append(UpperChars);
				strBXP.Append("','");
				strBXP.Append(LowerChars);
				strBXP.Append("'))] and (./*[local-name() ='subfield'])[@code='");
				strBXP.Append(sCode2);
				strBXP.Append("' and contains(translate(.,'");
				strBXP.Append(UpperChars);
				strBXP.Append("','");
				strBXP.Append(LowerChars);
				strBXP.Append("'),translate(");
				strBXP.Append(XPathQuoteString(sValue2));
				strBXP.Append(",'");
				strBXP.Append(UpperChars);
				strBXP.Append("','");
				strBXP.Append(LowerChars);
				strBXP.Append("'))]]");

			}
			ptCurrentDatafieldList = ptCurrentRootNode.SelectNodes(strBXP.ToString());
		}

		/// <summary>
		/// Three-pair form: every code and value pair must be matched by some subfield of the same
		/// datafield, and bEqual applies to all three.
		/// </summary>
		public void Filter(string sTag, string sCode1, string sValue1, string sCode2, string sValue2, string sCode3, string sValue3, bool bEqual)
		{
			if (UpperChars.Length == 26 || LowerChars.Length == 26) // uninitialised translate list
			{
				make_TranslationString();
			}

			StringBuilder strBXP = new StringBuilder();
			strBXP.Append("(./*[local-name() ='datafield'])[@tag='");
			strBXP.Append(sTag);
			if (bEqual)
			{
				strBXP.Append("' and (./*[local-name() ='subfield'])[@code='");
				strBXP.Append(sCode1);
				strBXP.Append("' and translate(text(),'");
				strBXP.Append(UpperChars);
				strBXP.Append("','");
				strBXP.Append(LowerChars);
				strBXP.Append("')=translate(");
				strBXP.Append(XPathQuoteString(sValue1));
				strBXP.Append(",'");
				strBXP.Append(UpperChars);
				strBXP.Append("','");
				strBXP.Append(LowerChars);
				strBXP.Append("')] and (./*[local-name() ='subfield'])[@code='");
				strBXP.Append(sCode2);
				strBXP.Append("' and translate(text(),'");
				strBXP.Append(UpperChars);
				strBXP.Append("','");
				strBXP.Append(LowerChars);
				strBXP.Append("')=translate(");
				strBXP.Append(XPathQuoteString(sValue2));
				strBXP.Append(",'");
				strBXP.Append(UpperChars);
				strBXP.Append("','");
				strBXP.Append(LowerChars);
				strBXP.Append("')] and (./*[local-name() ='subfield'])[@code='");
				strBXP.Append(sCode3);
				strBXP.Append("' and translate(text(),'");
				strBXP.Append(UpperChars);
				strBXP.Append("','");
				strBXP.Append(LowerChars);
				strBXP.Append("')=translate(");
				strBXP.Append(XPathQuoteString(sValue3));
				strBXP.Append(",'");
				strBXP.Append(UpperChars);
				strBXP.Append("','");
				strBXP.Append(LowerChars);
				strBXP.Append("')]]");
			}
			else
			{
				strBXP.Append("' and (./*[local-name() ='subfield'])[@code='");
				strBXP.Append(sCode1);
				strBXP.Append("' and contains(translate(.,'");
				strBXP.Append(UpperChars);
				strBXP.Append("','");
				strBXP.Append(LowerChars);
				strBXP.Append("'),translate(");
				strBXP.Append(XPathQuoteString(sValue1));
				strBXP.Append(",'");
				strBXP.Append(UpperChars);
				strBXP.Append("','");
				strBXP.Append(LowerChars);
				strBXP.Append("'))] and (./*[local-name() ='subfield'])[@code='");
				strBXP.Append(sCode2);
				strBXP.Append("' and contains(translate(.,'");
				strBXP.Append(UpperChars);
				strBXP.Append("','");
				strBXP.Append(LowerChars);
				strBXP.Append("'),translate(");
				strBXP.Append(XPathQuoteString(sValue2));
				strBXP.Append(",'");
				strBXP.Append(UpperChars);
				strBXP.Append("','");
				strBXP.Append(LowerChars);
				strBXP.Append("'))] and (./*[local-name() ='subfield'])[@code='");
				strBXP.Append(sCode3);
				strBXP.Append("' and contains(translate(.,'");
				strBXP.Append(UpperChars);
				strBXP.Append("','");
				strBXP.Append(LowerChars);
				strBXP.Append("'),translate(");
				strBXP.Append(XPathQuoteString(sValue3));
				strBXP.Append(",'");
				strBXP.Append(UpperChars);
				strBXP.Append("','");
				strBXP.Append(LowerChars);
				strBXP.Append("'))]]");
			}
			ptCurrentDatafieldList = ptCurrentRootNode.SelectNodes(strBXP.ToString());
		}

		/// <summary>
		/// Loads the first datafield with the tag in document order into the caller's object and
		/// returns true, searching all children and ignoring any filter. When nothing matches, the
		/// object is left as it was and false is returned.
		/// </summary>
		public bool get_Datafield(string sTag, ref CDatafield ptDatafield)
		{
			XmlNode ptXmlNd;
			StringBuilder strXPath  = new StringBuilder();
			strXPath.Append("./*[local-name() ='datafield'][@tag='");
			strXPath.Append(sTag);
			strXPath.Append("']");
			ptXmlNd = ptCurrentRootNode.SelectSingleNode(strXPath.ToString());
			if (ptXmlNd != null)
			{
				ptDatafield.load_RootNode(ref ptXmlNd);
				return true;
			}
			else
			{
				return false;
			}
		}
		
		/// <summary>
		/// The index counts within the current list, so after Filter index 0 is the first match.
		/// </summary>
		public CDatafield Datafield(int Index)
		{
			CDatafield thisDatafield = new CDatafield();
			XmlNode ptXmNd = ptCurrentDatafieldList.Item(Index);
			thisDatafield.load_RootNode(ref ptXmNd);		
			return thisDatafield;
		}

		/// <summary>
		/// When no datafield has the tag, a fresh unloaded CDatafield comes back rather than null;
		/// get_Datafield gives a bool result instead.
		/// </summary>
		public CDatafield Datafield(string sTag)
		{
			CDatafield thisDatafield = new CDatafield();

			XmlNode ptXmlNd;
			StringBuilder strXP = new StringBuilder();
			strXP.Append("./*[local-name() ='datafield'][@tag='");
			strXP.Append(sTag);
			strXP.Append("']");
			ptXmlNd = ptCurrentRootNode.SelectSingleNode(strXP.ToString());
			if (ptXmlNd != null)
			{
				thisDatafield.load_RootNode(ref ptXmlNd);		
			}
			return thisDatafield;
		}
		
		/// <summary>
		/// XPath 1.0 string literals have no escape for quotes, so a value is wrapped in a quote
		/// kind it lacks or split at quotes and rebuilt with concat(). For O'Neil the split on '
		/// gives O and Neil, and the result is concat('O',"'",'Neil'). A null input throws
		/// NullReferenceException at IndexOf.
		/// </summary>
		public string XPathQuoteString(string inputstr)	// This is NOT a tag value filter !!! This is an XPath value generating !!!
		{
			StringBuilder strB = new StringBuilder();
			int ixSQ = inputstr.IndexOf("'");
			int ixDQ = inputstr.IndexOf("\"");
			// No quotes: the plain literal is enough, and an empty input gives ''.
			if (ixSQ < 0 && ixDQ < 0)
			{
				strB.Append("'");
				strB.Append(inputstr);
				strB.Append("'");
			}
			else
			{
				// Each apostrophe becomes a double-quoted "'" argument between the pieces, and
				// adjacent apostrophes yield empty pieces, so a''b gives
				// concat('a',"'",'',"'",'b'). At least one apostrophe means at least two pieces,
				// so concat always gets the two or more arguments XPath requires.
				if (ixSQ >= 0 && ixDQ < 0)
				{
					Regex aRegEx = new Regex("'");
					String[] strArray = aRegEx.Split(inputstr);
					strB.Append("concat(");
					strB.Append("'");
					strB.Append(strArray[0]);
					strB.Append("'");
					for (int i = 1; i < strArray.Length; i++)
					{
						strB.Append(",");
						strB.Append("\"'\"");
						strB.Append(",");
						strB.Append("'");
						strB.Append(strArray[i]);
						strB.Append("'");
					}
			
					strB.Append(")");
				}
				else
				{
					// Only double quotes: single-quoted pieces alternate with '"' arguments, so
					// 12"x gives concat('12','"','x').
					if (ixSQ < 0 && ixDQ >= 0)
					{
						Regex aRegEx = new Regex("\"");
						String[] strArray = aRegEx.Split(inputstr);
						strB.Append("concat(");
						strB.Append("'");
						strB.Append(strArray[0]);
						strB.Append("'");
						for (int i = 1; i < strArray.Length; i++)
						{
							strB.Append(",");
							strB.Append("'\"'");
							strB.Append(",");
							strB.Append("'");
							strB.Append(strArray[i]);
							strB.Append("'");
						}
			
						strB.Append(")");
					}
					else
					{
						// Both quote kinds: split at apostrophes first, then SolveDoubleQoute
						// turns each piece into one or more single-quoted arguments; a'b"c becomes
						// concat('a',"'",'b','"','c').
						if (ixSQ >= 0 && ixDQ >= 0)
						{
							Regex aRegEx = new Regex("'");
							String[] strArray = aRegEx.Split(inputstr);
							strB.Append("concat(");
							strB.Append(SolveDoubleQoute(strArray[0]));
							for (int i = 1; i < strArray.Length; i++)
							{
								strB.Append(",");
								strB.Append("\"'\"");
								strB.Append(",");
								strB.Append(SolveDoubleQoute(strArray[i]));
							}
			
							strB.Append(")");
						}
					}
				}
			}
			return strB.ToString();
		}

		/// <summary>
		/// Returns a comma-separated list of single-quoted arguments, not one expression, so it is
		/// only valid inside concat(); a piece without double quotes stays one literal, while b"c
		/// gives 'b','"','c'.
		/// </summary>
		public static string SolveDoubleQoute(string dbquotesstr)	// an Xpath means
		{
			StringBuilder strB = new StringBuilder();
			Regex aRegEx = new Regex("\"");
			String[] strArray1 = aRegEx.Split(dbquotesstr);
		
			if (strArray1.Length == 1)
			{
				strB.Append("'");
				strB.Append(dbquotesstr);
				strB.Append("'");
			}
			else
			{
				strB.Append("'");
				strB.Append(strArray1[0]);
				strB.Append("'");

				for (int i = 1; i < strArray1.Length; i++)
				{
					strB.Append(",");
					strB.Append("'\"'");
					strB.Append(",");
					strB.Append("'");
					strB.Append(strArray1[i]);
					strB.Append("'");
				}
			}
			return strB.ToString();
		}
	}
}
