/*
 * Holds a set of MARC-style XML records in one XmlDocument under a single root element, and keeps
 * a current selection of that root's record children in ptCurrentRecordList. The load methods,
 * ReConstruct and Refresh set the selection to every record child of the root. The Filter
 * overloads build an XPath expression and narrow the selection to the matching records, so Count,
 * Record, Remove(int) and Replace(int, ...) all index into whatever the latest load, Refresh or
 * Filter left. Filters ignore letter case by passing UpperChars and LowerChars, built in the
 * constructor, to XPath translate(), and they embed search values through XPathQuoteString.
 * Document node events set a change flag that callers read and reset through is_Changed, and the
 * whole document can be saved, returned as text or run through an XSLT stylesheet.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Xsl;

namespace MarcXmlParserEx
{
    /// <summary>
    /// Summary description for MarcRecords.
    /// </summary>
    public class CRecords
    {
        // Data Members
        protected XmlDocument ptCurrentDoc; // Records document
        /// <summary>
        /// Current selection of record elements. Every index-based member reads it, and each load,
        /// Refresh or Filter call replaces it.
        /// </summary>
        protected XmlNodeList ptCurrentRecordList; // Record Node list
        /// <summary>
        /// Case-folding alphabets used as the from and to arguments of XPath translate(). They are
        /// static, so all instances share them, and each constructor rebuilds them.
        /// </summary>
        protected static string UpperChars;
        protected static string LowerChars;
        /// <summary>
        /// Set by the document's node events and read or reset through is_Changed.
        /// </summary>
        protected bool _is_Changed= false;


        //============================================================
        // Constructor
        //============================================================
		public CRecords()
		{
            // Starting again from the bare ASCII alphabets on each construction keeps the shared
            // statics from growing when more than one instance is created.
            UpperChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            LowerChars = "abcdefghijklmnopqrstuvwxyz";
            // Upper-case table paired index by index with LowersUnicode below; both must hold
            // exactly 62 entries, in the same order, because the loop copies them pairwise into the
            // XPath translate() maps.
            short[] UppersUnicode = { 0xc0, 0xc1, 0x1ea2, 0xc3, 0x1ea0, 0x102, 0x1eb0, 0x1eae, 0x1eb2, 0x1eb4, 0x1eb6,
							  0xc2, 0x1ea6, 0x1ea4, 0x1ea8, 0x1eaa, 0x1eac, 0x110, 0xc8, 0xc9, 0x1eba, 0x1ebc, 0x1eb8 ,
							  0xca, 0x1ec0, 0x1ebe, 0x1ec2, 0x1ec4, 0x1ec6, 0xcc, 0xcd, 0x1ec8, 0x128, 0x1eca,
							  0xd2, 0xd3, 0x1ece, 0xd5, 0x1ecc, 0xd4, 0x1ed2, 0x1ed0, 0x1ed4, 0x1ed6, 0x1ed8, 0x1a0 , 0x1edc, 0x1eda, 0x1ede, 0x1ee0, 0x1ee2,
							  0xd9, 0xda, 0x1ee6, 0x168, 0x1ee4, 0x1af, 0x1eea, 0x1ee8, 0x1eec, 0x1eee, 0x1ef0};
			short[] LowersUnicode = {0xe0, 0xe1, 0x1ea3, 0xe3, 0x1ea1, 0x103, 0x1eb1, 0x1eaf, 0x1eb3, 0x1eb5, 0x1eb7,
								0xe2, 0x1ea7, 0x1ea5, 0x1ea9, 0x1eab, 0x1ead, 0x111, 0xe8, 0xe9, 0x1ebb, 0x1ebd, 0x1eb9,
								0xea, 0x1ec1, 0x1ebf, 0x1ec3, 0x1ec5, 0x1ec7, 0xec, 0xed, 0x1ec9, 0x129, 0x1ecb, 0xf2, 0xf3,
								0x1ecf, 0xf5, 0x1ecd, 0xf4, 0x1ed3, 0x1ed1, 0x1ed5, 0x1ed7, 0x1ed9, 0x1a1, 0x1edd, 0x1edb, 0x1edf, 0x1ee1, 0x1ee3,
								0xf9, 0xfa, 0x1ee7, 0x169, 0x1ee5, 0x1b0, 0x1eeb, 0x1ee9, 0x1eed, 0x1eef, 0x1ef1	};

			// translate() maps each character of its second argument to the character at the same
			// position in its third. Appending both tables in the same order makes every pair fold
			// to lower case, just as 'A' at position 0 maps to 'a' at position 0.
			System.Text.StringBuilder lower = new System.Text.StringBuilder( LowerChars );
			System.Text.StringBuilder upper = new System.Text.StringBuilder( UpperChars );

			char ch = ' ';
			// The bound must equal the length of both tables. A larger bound would index past
			// their end, and a smaller one would leave the trailing pairs out of the case folding.
			for ( int i=0; i< 62; i++ )
			{
				ch = (char)LowersUnicode[i];
				lower.Append(ch);
				ch = (char)UppersUnicode[i];
				upper.Append(ch);
			}
            UpperChars = upper.ToString();
			LowerChars = lower.ToString();

			ptCurrentDoc = new XmlDocument();
			// With no resolver, loads made through this document do not fetch external resources
			// referenced by the XML.
			ptCurrentDoc.XmlResolver = null;

            // All three node events share one handler, so any DOM edit marks the collection as
            // changed, including those made by Add, Remove and Replace.
            ptCurrentDoc.NodeChanged += new XmlNodeChangedEventHandler(ptCurrentDoc_Changed);
            ptCurrentDoc.NodeInserted += new XmlNodeChangedEventHandler(ptCurrentDoc_Changed);
            ptCurrentDoc.NodeRemoved += new XmlNodeChangedEventHandler(ptCurrentDoc_Changed);

			// Starting from an empty recordset root means DocumentElement is not null when Add,
			// Filter or Refresh runs before anything is loaded.
			ptCurrentDoc.LoadXml("<recordset></recordset>");

			XmlElement rootnode = ptCurrentDoc.DocumentElement;
			// The local-name() test matches record elements whether or not they sit in a
			// namespace, because SelectNodes gets no namespace manager. On the empty root this
			// yields a list with Count 0.
			ptCurrentRecordList = rootnode.SelectNodes( "./*[local-name() ='record']" );


		}

        /// <summary>
        /// The signature fits XmlNodeChangedEventHandler because its event arguments derive from
        /// EventArgs. The event details are ignored.
        /// </summary>
        private void ptCurrentDoc_Changed(object sender, EventArgs e)
        {
            this._is_Changed = true;
        }

        /// <summary>
        /// The setter is the only way the flag returns to false once an edit has set it.
        /// </summary>
        public bool is_Changed
        {
            get { return _is_Changed; }
            set { _is_Changed = value; }
        }
		
		//=============================================================
		// Public Methods
		//=============================================================
		public void ReConstruct()
		{
            // Discards all records and any filter, leaving the same empty recordset that the
            // constructor builds.
            ptCurrentDoc.LoadXml("<recordset></recordset>");

            XmlElement rootnode = ptCurrentDoc.DocumentElement;
            ptCurrentRecordList = rootnode.SelectNodes("./*[local-name() ='record']");
		}
		
        /// <summary>
        /// Replaces the whole document with the given XML text. The root may have any name, and
        /// only its direct record children enter the selection. Malformed text makes LoadXml throw
        /// an XmlException before the selection changes.
        /// </summary>
        public bool load_Xml(string MarcRecordsXml)
        {
            ptCurrentDoc.LoadXml(MarcRecordsXml);

            XmlElement rootnode = ptCurrentDoc.DocumentElement;
            ptCurrentRecordList = rootnode.SelectNodes("./*[local-name() ='record']");

            // The result is true whenever SelectNodes produces a list, even an empty one, so true
            // does not mean any records were found.
            if (ptCurrentRecordList != null) return true; else return false;
        }

        /// <summary>
        /// Reads from a file through a reader that carries no resolver.
        /// </summary>
        public bool load_File(string XmlFileName)
        {
            XmlTextReader txmlReader = new XmlTextReader(XmlFileName);

            // Whitespace-only text between elements is dropped, so the loaded records hold only
            // element and content nodes.
            txmlReader.WhitespaceHandling = WhitespaceHandling.None;
            txmlReader.XmlResolver = null;

            try
            {

                ptCurrentDoc.Load(txmlReader);

                XmlElement rootnode = ptCurrentDoc.DocumentElement;

                // Removing the root's attributes, namespace declarations included, does not rename
                // child elements that are already parsed. The record query below still finds them
                // because it tests local-name().
                rootnode.RemoveAllAttributes();

                ptCurrentRecordList = rootnode.SelectNodes("./*[local-name() = 'record']");

                if (ptCurrentRecordList != null) return true;
                else return false;
            }
            finally
            {
                // Closing in finally releases the file even when Load throws on malformed XML.
                txmlReader.Close();
            }
        }

        /// <summary>
        /// Like load_File, but the document reads the location itself. Whitespace handling
        /// therefore follows the document's PreserveWhitespace setting, which Save turns on.
        /// </summary>
        public bool load_Uri(string XmlUri)
        {
            ptCurrentDoc.Load(XmlUri);

            XmlElement rootnode = ptCurrentDoc.DocumentElement;

            rootnode.RemoveAllAttributes();

            ptCurrentRecordList = rootnode.SelectNodes("./*[local-name() = 'record']");

            if (ptCurrentRecordList != null) return true;
            else return false;
        }

        /// <summary>
        /// Serializes the whole document, not just the filtered selection.
        /// </summary>
        public string OuterXml
        {
            get { return ptCurrentDoc.OuterXml; }
        }

        // Transformation
		public string XsltFile_Transform(string XslFileName)
    	{
     		// The stylesheet reads the whole document through the node reader, so any Filter in
     		// effect does not limit its input.
     		XslCompiledTransform xslT = new XslCompiledTransform();
            xslT.Load(XslFileName);

			XmlNodeReader xmlNR = new XmlNodeReader(ptCurrentDoc);

			System.Text.StringBuilder OutputStr = new System.Text.StringBuilder();
			System.Xml.XmlWriterSettings xs = new XmlWriterSettings();
			// Auto conformance lets the output be a fragment or plain text with no single root
			// element, which the default document conformance would reject.
			xs.ConformanceLevel = ConformanceLevel.Auto;
			
			// The null arguments pass no stylesheet parameters and no resolver for documents the
			// stylesheet loads. The writer targets OutputStr, which is read back below.
			xslT.Transform(xmlNR, null, System.Xml.XmlWriter.Create(OutputStr, xs), null);

            return OutputStr.ToString();
		}

		/// <summary>
		/// Unlike XsltFile_Transform, the output writer here uses default settings, so the result
		/// has to be a document with one root element.
		/// </summary>
		public string XsltUri_Transform(string XslUri)
		{
			XslCompiledTransform xslT = new XslCompiledTransform();
            // Loading through a reader inside using closes the stylesheet source as soon as the
            // stylesheet is compiled.
            using (System.Xml.XmlReader xslR = System.Xml.XmlReader.Create( XslUri ))
                xslT.Load( xslR );

            XmlNodeReader xmlNR = new XmlNodeReader(ptCurrentDoc);

			System.Text.StringBuilder OutputStr = new System.Text.StringBuilder();
			xslT.Transform(xmlNR, null, System.Xml.XmlWriter.Create(OutputStr), null);
            return OutputStr.ToString();
		}

		public void Save(string XmlFileName)
		{
            // The setting stays on the document after Save, so later load_Xml and load_Uri calls
            // keep whitespace-only text nodes. load_File still drops them through its reader
            // settings.
            ptCurrentDoc.PreserveWhitespace = true;

            XmlWriter xw = System.Xml.XmlWriter.Create(XmlFileName);
			// Flush and Close write any buffered output to the file and release it.
			ptCurrentDoc.Save(xw);
			xw.Flush();
			xw.Close();
			
		}

		/// <summary>
		/// Drops any filter by reselecting every record child of the root, which also takes in
		/// records added, removed or replaced since the last selection.
		/// </summary>
		public void Refresh()
		{
		    XmlElement rootnode = ptCurrentDoc.DocumentElement;
		    ptCurrentRecordList = (rootnode.SelectNodes("./*[local-name() ='record']"));

		    return;
		}
		
		/// <summary>
		/// After a Filter this is the number of matching records, not the number in the document.
		/// </summary>
		public int Count
		{
			get { return ptCurrentRecordList.Count;  }
		}

		/// <summary>
		/// ImportNode with deep set to true copies the record's whole subtree into this document,
		/// because a node owned by another document cannot be appended directly. The selection is
		/// not reselected here; Refresh rebuilds it from the document.
		/// </summary>
		public void Add(CRecord ptRecord)
		{
			XmlElement ptRootNode = ptCurrentDoc.DocumentElement;
			ptRootNode.AppendChild( ptCurrentDoc.ImportNode(ptRecord.RootNode, true));

		    return;
		}
		
		public void Remove(int ItemIndex)
		{
		    XmlElement ptRootNode = ptCurrentDoc.DocumentElement;
		    // ItemIndex counts within the current selection, so after a Filter index 0 is the
		    // first matching record, not the first record in the document.
		    ptRootNode.RemoveChild(ptCurrentRecordList.Item(ItemIndex));

		    return;
		}
		
        /// <summary>
        /// The record's root node must be a direct child of this document's root element; otherwise
        /// RemoveChild throws an ArgumentException.
        /// </summary>
        public void Remove(ref CRecord ptRecord)
		{
		    XmlElement ptRootNode = ptCurrentDoc.DocumentElement;
			ptRootNode.RemoveChild(ptRecord.RootNode);

		    return;
		}
		
		public void Replace(int Index, ref CRecord ptNewRecord)
		{
		    XmlElement ptRootNode = ptCurrentDoc.DocumentElement;
		    // Index counts within the current selection, as in Remove(int).
		    XmlNode ptOldNode = ptCurrentRecordList.Item(Index);
		    // The imported copy is appended first, briefly as the last child. ReplaceChild then
		    // moves it into the old record's position and detaches the old record, so the other
		    // records keep their order.
		    XmlNode ptNewNode = ptRootNode.AppendChild( ptCurrentDoc.ImportNode(ptNewRecord.RootNode, true));
		    ptRootNode.ReplaceChild(ptNewNode, ptOldNode);

		    return;
		}
		
		public void Replace(ref CRecord ptOldRecord, ref CRecord ptNewRecord)
		{
		    // ptOldRecord's root node must be a direct child of this root element, as in
		    // Remove(ref CRecord). The new record is imported and moved into place as in
		    // Replace(int, ref CRecord).
		    XmlElement ptRootNode = ptCurrentDoc.DocumentElement;
		    XmlNode ptNewNode = ptRootNode.AppendChild( ptCurrentDoc.ImportNode(ptNewRecord.RootNode, true));
			ptRootNode.ReplaceChild(ptNewNode, ptOldRecord.RootNode);

		    return;
		}

		public CRecord Record(int RecordIndex)
		{
			CRecord tRecord = new CRecord();

            // Item returns null for an index outside 0 to Count-1, and that null is what
            // load_RootNode then receives.
            XmlNode ptRootNode = ptCurrentRecordList.Item(RecordIndex);
			tRecord.load_RootNode( ref ptRootNode );

			return tRecord;
		}

      
		/// <summary>
		/// Selects the records that meet two letter-case-insensitive conditions joined by
		/// strOperator: 'or' accepts either, 'not' requires the first with the second negated, and
		/// anything else requires both. An empty tag searches the whole record text, and '000'
		/// searches the leader. A three-character tag worth 1 to 9 searches a control field; one or
		/// two characters search data fields whose tag starts with them; three other characters
		/// search data fields with that tag; five characters such as '245$a' search a subfield.
		/// </summary>
		public void Filter(string strTag1, string strValue1, string strOperator, string strTag2, string strValue2)
		{
			int nTag1 = 0;
			int nTag2 = 0;
			string sOr = "or";
			string sNot = "not";
			string S000 = "000";

			if( strTag1.Length > 0 )
			{
				if( strTag1.Length == 5 ) 
				{
					// For a five-character tag only the first three characters are parsed, so
					// '245$a' gives nTag1 = 245. Convert.ToInt16 throws a FormatException when the
					// parsed characters are not a number.
					nTag1 = Convert.ToInt16( strTag1.Substring( 0,3 ) );
				}
				else
				{
					// Short tags are parsed too, but only a three-character tag counts as a
					// control field below. For example, '6' parses to 6 yet still selects data
					// fields whose tag starts with '6'.
					nTag1 = Convert.ToInt16(strTag1);
				}				
			}

			if( strTag2.Length > 0 )
			{
				if( strTag2.Length == 5 ) 
				{
					nTag2 = Convert.ToInt16( strTag2.Substring( 0,3 ) );
				}
				else
				{
					nTag2 = Convert.ToInt16(strTag2);
				}				
			}

			// Lowering makes 'OR' and 'Not' act like 'or' and 'not'.
			strOperator = strOperator.ToLower();

			System.Text.StringBuilder fltr = new System.Text.StringBuilder();
			// The outer predicate opened here is closed by the final Append after both conditions,
			// so each branch below must add exactly one complete condition.
			fltr.Append("(./*[local-name() ='record'])[");
            if (strTag1.Length == 0)
            {
                // With no tag, '.' is the string value of the whole record, meaning all its
                // descendant text joined together. Both sides pass through translate(), so the
                // match ignores case for every letter in the two alphabets.
                fltr.Append("contains(translate(.,'");
                fltr.Append(UpperChars); // all chars
                fltr.Append("','");
                fltr.Append(LowerChars);
                fltr.Append("'),translate(");
                fltr.Append(XPathQuoteString(strValue1));
                fltr.Append(",'");
                fltr.Append(UpperChars); // all chars
                fltr.Append("','");
                fltr.Append(LowerChars);
                fltr.Append("'))");
            }
            else if (strTag1.Equals(S000))
            {
                // A nested node-set counts as true when at least one leader child matches, so this
                // holds for a record whose leader contains the value.
                fltr.Append("(./*[local-name() ='leader'])[");
                fltr.Append("contains(translate(.,'");
                fltr.Append(UpperChars); // all chars
                fltr.Append("','");
                fltr.Append(LowerChars);
                fltr.Append("'),translate(");
                fltr.Append(XPathQuoteString(strValue1));
                fltr.Append(",'");
                fltr.Append(UpperChars); // all chars
                fltr.Append("','");
                fltr.Append(LowerChars);
                fltr.Append("'))]");
            }
            else if (strTag1.Length == 3 && nTag1 < 10 && nTag1 >= 1)
            {
                // Only three-character tags worth 1 to 9 reach this branch, such as '008'. '000'
                // was taken by the leader branch, and '010' and above fall through to data fields.
                fltr.Append("(./*[local-name() ='controlfield'])");
                fltr.Append("[@tag='");
                fltr.Append(strTag1);
                fltr.Append("' and ");
                fltr.Append("contains(translate(.,'");
                fltr.Append(UpperChars); // all chars
                fltr.Append("','");
                fltr.Append(LowerChars);
                fltr.Append("'),translate(");
                fltr.Append(XPathQuoteString(strValue1));
                fltr.Append(",'");
                fltr.Append(UpperChars); // all chars
                fltr.Append("','");
                fltr.Append(LowerChars);
                fltr.Append("'))]");
            }
            else
            {
                // Each length branch opens a predicate on datafield that the brackets after
                // contains() close. A one- or two-character tag is tested with substring() as a
                // prefix, so '24' matches tags 240 and 245.
                fltr.Append("(./*[local-name() ='datafield'])");
                if (strTag1.Length == 3)
                {
                    fltr.Append("[@tag='");
                    fltr.Append(strTag1);
                    fltr.Append("' and ");
                }
                else if (strTag1.Length == 2)
                {
                    fltr.Append("[substring(@tag,1,2)='");
                    fltr.Append(strTag1);
                    fltr.Append("' and ");
                }
                else if (strTag1.Length == 1)
                {
                    fltr.Append("[substring(@tag,1,1)='");
                    fltr.Append(strTag1);
                    fltr.Append("' and ");
                }
                else if (strTag1.Length == 5)
                {
                    fltr.Append("[@tag='");
                    fltr.Append(strTag1.Substring(0, 3));
                    // For '245$a' this builds a datafield test for tag 245 around a nested
                    // subfield test for code 'a' that also holds the contains() check. The
                    // character at index 3 is never read, so any separator works.
                    fltr.Append("' and (./*[local-name() ='subfield'])[@code='");
                    fltr.Append(strTag1.Substring(4, 1));
                    fltr.Append("' and ");
                }

                fltr.Append("contains(translate(.,'");
                fltr.Append(UpperChars); // all chars
                fltr.Append("','");
                fltr.Append(LowerChars);
                fltr.Append("'),translate(");
                fltr.Append(XPathQuoteString(strValue1));
                fltr.Append(",'");
                fltr.Append(UpperChars); // all chars
                fltr.Append("','");
                fltr.Append(LowerChars);
                fltr.Append("'))]");
                // This bracket closes the datafield predicate, because the one appended just above
                // closed only the subfield predicate.
                if (strTag1.Length == 5)
                {
                    fltr.Append("]");
                }
            }

			// Only 'or' changes the joining word. 'not' is joined with 'and' and then negates the
			// second condition below.
			if( strOperator.Equals(sOr) )
			{
				fltr.Append(" or ");
			}
			else
			{
				fltr.Append(" and ");
			}

			if( strOperator.Equals(sNot) )
			{
                if (strTag2.Length == 0)
			    {
			        // With no tag, not() covers the whole record text, so a record passes only if
			        // the value appears nowhere in it.
			        fltr.Append("not(contains(translate(.,'");
                    fltr.Append(UpperChars); // all chars
                    fltr.Append("','");
                    fltr.Append(LowerChars);
			        fltr.Append("'),translate(");
                    fltr.Append(XPathQuoteString(strValue2));
                    fltr.Append(",'");
                    fltr.Append(UpperChars); // all chars
                    fltr.Append("','");
                    fltr.Append(LowerChars);
					fltr.Append("')))");
				}	
				else if( strTag2.Equals(S000))
				{
				    // Here not() sits inside the leader predicate, so the condition asks for a
				    // leader that lacks the value, and a record with no leader fails it.
				    fltr.Append("(./*[local-name() ='leader'])[");
				    fltr.Append("not(contains(translate(.,'");
                    fltr.Append(UpperChars); // all chars
                    fltr.Append("','");
                    fltr.Append(LowerChars);
                    fltr.Append("'),translate(");
                    fltr.Append(XPathQuoteString(strValue2));
                    fltr.Append(",'");
                    fltr.Append(UpperChars); // all chars
                    fltr.Append("','");
                    fltr.Append(LowerChars);
			        fltr.Append("')))]");
                
				}
				else if( strTag2.Length ==3 && nTag2 < 10 && nTag2>=1)
				{
				    // A record passes only if it has at least one control field with this tag that
				    // lacks the value, so a record without that field is excluded.
				    fltr.Append("(./*[local-name() ='controlfield'])");
				    fltr.Append("[@tag='");
				    fltr.Append(strTag2);
				    fltr.Append("' and ");

			        fltr.Append("not(contains(translate(.,'");
                    fltr.Append(UpperChars); // all chars
                    fltr.Append("','");
                    fltr.Append(LowerChars);
			        fltr.Append("'),translate(");
                    fltr.Append(XPathQuoteString(strValue2));
                    fltr.Append(",'");
                    fltr.Append(UpperChars); // all chars
                    fltr.Append("','");
                    fltr.Append(LowerChars);
			        fltr.Append("')))]");
                
				}
				else
				{
				    // As in the other tagged branches, the negation sits inside the field
				    // predicate. Some matching data field, or subfield for five-character tags,
				    // must lack the value.
				    fltr.Append("(./*[local-name() ='datafield'])");
				    if (strTag2.Length == 3)
				    {
				        fltr.Append("[@tag='");
				        fltr.Append(strTag2);
				        fltr.Append("' and ");
				    }
				    else if (strTag2.Length == 2)
				    {
				        fltr.Append("[substring(@tag,1,2)='");
				        fltr.Append(strTag2);
				        fltr.Append("' and ");
				    }
				    else if (strTag2.Length == 1)
				    {
				        fltr.Append("[substring(@tag,1,1)='");
				        fltr.Append(strTag2);
				        fltr.Append("' and ");
				    }
				    else if (strTag2.Length == 5)
				    {
				        fltr.Append("[@tag='");
				        fltr.Append(strTag2.Substring(0, 3));
				        fltr.Append("' and (./*[local-name() ='subfield'])[@code='");
				        fltr.Append(strTag2.Substring(4, 1));
				        fltr.Append("' and ");
				    }
			        fltr.Append("not(contains(translate(.,'");
                    fltr.Append(UpperChars); // all chars
                    fltr.Append("','");
                    fltr.Append(LowerChars);
			        fltr.Append("'),translate(");
                    fltr.Append(XPathQuoteString(strValue2));
                    fltr.Append(",'");
                    fltr.Append(UpperChars); // all chars
                    fltr.Append("','");
                    fltr.Append(LowerChars);
					fltr.Append("')))]");
					if(strTag2.Length == 5 )
					{
						fltr.Append("]");
					}
				}
			}
			else
			{
				// These are the same four cases as for the first condition, built from strTag2 and
				// strValue2.
				if(strTag2.Length==0)
				{
				    fltr.Append("contains(translate(.,'");
                    fltr.Append(UpperChars); // all chars
                    fltr.Append("','");
                    fltr.Append(LowerChars);
				    fltr.Append("'),translate(");
                    fltr.Append(XPathQuoteString(strValue2));
                    fltr.Append(",'");
                    fltr.Append(UpperChars); // all chars
                    fltr.Append("','");
                    fltr.Append(LowerChars);
					fltr.Append("'))");
				}	
				else if( strTag2.Equals(S000))
				{
				    fltr.Append("(./*[local-name() ='leader'])[");
				    fltr.Append("contains(translate(.,'");
                    fltr.Append(UpperChars); // all chars
                    fltr.Append("','");
                    fltr.Append(LowerChars);
				    fltr.Append("'),translate(");
                    fltr.Append(XPathQuoteString(strValue2));
                    fltr.Append(",'");
                    fltr.Append(UpperChars); // all chars
                    fltr.Append("','");
                    fltr.Append(LowerChars);
				    fltr.Append("'))]");
				}
				else if( strTag2.Length == 3 && nTag2 < 10 && nTag2>=1)
				{
				    fltr.Append("(./*[local-name() ='controlfield'])");
				    fltr.Append("[@tag='");
				    fltr.Append(strTag2);
				    fltr.Append("' and ");
				    fltr.Append("contains(translate(.,'");
                    fltr.Append(UpperChars); // all chars
                    fltr.Append("','");
                    fltr.Append(LowerChars);
				    fltr.Append("'),translate(");
                    fltr.Append(XPathQuoteString(strValue2));
                    fltr.Append(",'");
                    fltr.Append(UpperChars); // all chars
                    fltr.Append("','");
                    fltr.Append(LowerChars);
					fltr.Append("'))]");
                
				}
				else
				{
				    fltr.Append("(./*[local-name() ='datafield'])");
				    if (strTag2.Length == 3)
				    {
				        fltr.Append("[@tag='");
				        fltr.Append(strTag2);
				        fltr.Append("' and ");
				    }
				    else if (strTag2.Length == 2)
				    {
				        fltr.Append("[substring(@tag,1,2)='");
				        fltr.Append(strTag2);
				        fltr.Append("' and ");
				    }
				    else if (strTag2.Length == 1)
				    {
				        fltr.Append("[substring(@tag,1,1)='");
				        fltr.Append(strTag2);
				        fltr.Append("' and ");
				    }
				    else if (strTag2.Length == 5)
				    {
				        fltr.Append("[@tag='");
				        fltr.Append(strTag2.Substring(0, 3));
				        fltr.Append("' and (./*[local-name() ='subfield'])[@code='");
				        fltr.Append(strTag2.Substring(4, 1));
				        fltr.Append("' and ");
				    }
				    fltr.Append("contains(translate(.,'");
                    fltr.Append(UpperChars); // all chars
                    fltr.Append("','");
                    fltr.Append(LowerChars);
				    fltr.Append("'),translate(");
                    fltr.Append(XPathQuoteString(strValue2));
                    fltr.Append(",'");
                    fltr.Append(UpperChars); // all chars
                    fltr.Append("','");
                    fltr.Append(LowerChars);
					fltr.Append("'))]");
					if(strTag2.Length == 5 )
					{
						fltr.Append("]");
					}
				}
			}
			// Closes the outer record predicate opened before the first condition.
			fltr.Append("]");
			XmlElement ptRootNode = ptCurrentDoc.DocumentElement;
			// For Filter('100', 'smith', 'or', '', 'jones'), tag 100 is not below 10, so the
			// expression selects records that have a 100 data field containing 'smith' in any
			// letter case, or any text containing 'jones'.
			ptCurrentRecordList = ptRootNode.SelectNodes(fltr.ToString());
		}

		/// <summary>
		/// Applies one condition, with the tag chosen as in the two-condition Filter. bEqual true
		/// asks for a whole-value match against text(), and false asks for a substring match
		/// against '.'.
		/// </summary>
		public void Filter(string strTag, string strValue, bool bEqual)
		{
			int nTag = 0;
			string S000="000";

			if( strTag.Length > 0 )
			{
				if( strTag.Length == 5 ) 
				{
					nTag = Convert.ToInt16( strTag.Substring( 0,3 ) );
				}
				else
				{
					nTag = Convert.ToInt16(strTag);
				}				
			}

			System.Text.StringBuilder fltr = new System.Text.StringBuilder();
			fltr.Append("(./*[local-name() ='record'])[");
            if (strTag.Length == 0)
            {
                if (bEqual)
                {
                    // text() converts to the first direct text child of the record element, or to
                    // the empty string when there is none. Equality therefore looks at that one
                    // text node, not at the joined descendant text.
                    fltr.Append("translate(text(),'");
                    fltr.Append(UpperChars); // all chars
                    fltr.Append("','");
                    fltr.Append(LowerChars);
                    fltr.Append("')=translate(");
                    fltr.Append(XPathQuoteString(strValue));
                    fltr.Append(",'");
                    fltr.Append(UpperChars); // all chars
                    fltr.Append("','");
                    fltr.Append(LowerChars);
                    fltr.Append("')");
                }
                else
                {
                    fltr.Append("contains(translate(.,'");
                    fltr.Append(UpperChars); // all chars
                    fltr.Append("','");
                    fltr.Append(LowerChars);
                    fltr.Append("'),translate(");
                    fltr.Append(XPathQuoteString(strValue));
                    fltr.Append(",'");
                    fltr.Append(UpperChars); // all chars
                    fltr.Append("','");
                    fltr.Append(LowerChars);
                    fltr.Append("'))");
                }
            }
            else if (strTag.Equals(S000))
            {
                if (bEqual)
                {
                    // Compares the leader's first text child with the value, ignoring case, so a
                    // leader text 'ABC' equals the value 'abc'.
                    fltr.Append("(./*[local-name() ='leader'])[");
                    fltr.Append("translate(text(),'");
                    fltr.Append(UpperChars); // all chars
                    fltr.Append("','");
                    fltr.Append(LowerChars);
                    fltr.Append("')=translate(");
                    fltr.Append(XPathQuoteString(strValue));
                    fltr.Append(",'");
                    fltr.Append(UpperChars); // all chars
                    fltr.Append("','");
                    fltr.Append(LowerChars);
                    fltr.Append("')]");
                }
                else
                {
                    fltr.Append("(./*[local-name() ='leader'])[");
                    fltr.Append("contains(translate(.,'");
                    fltr.Append(UpperChars); // all chars
                    fltr.Append("','");
                    fltr.Append(LowerChars);
                    fltr.Append("'),translate(");
                    fltr.Append(XPathQuoteString(strValue));
                    fltr.Append(",'");
                    fltr.Append(UpperChars); // all chars
                    fltr.Append("','");
                    fltr.Append(LowerChars);
                    fltr.Append("'))]");
                }
            }
            else if (strTag.Length == 3 && nTag < 10 && nTag >= 1)
            {
                // The same tag rule as in the two-condition Filter applies, so only tags worth 1
                // to 9 reach this branch.
                fltr.Append("(./*[local-name() ='controlfield'])");
                fltr.Append("[@tag='");
                fltr.Append(strTag);
                fltr.Append("' and ");
                if (bEqual)
                {
                    fltr.Append("translate(text(),'");
                    fltr.Append(UpperChars); // all chars
                    fltr.Append("','");
                    fltr.Append(LowerChars);
                    fltr.Append("')=translate(");
                    fltr.Append(XPathQuoteString(strValue));
                    fltr.Append(",'");
                    fltr.Append(UpperChars); // all chars
                    fltr.Append("','");
                    fltr.Append(LowerChars);
                    fltr.Append("')]");
                }
                else
                {
                    fltr.Append("contains(translate(.,'");
                    fltr.Append(UpperChars); // all chars
                    fltr.Append("','");
                    fltr.Append(LowerChars);
                    fltr.Append("'),translate(");
                    fltr.Append(XPathQuoteString(strValue));
                    fltr.Append(",'");
                    fltr.Append(UpperChars); // all chars
                    fltr.Append("','");
                    fltr.Append(LowerChars);
                    fltr.Append("'))]");
                }
            }
            else
            {
                // A three-character tag must equal @tag, shorter tags match as a prefix, and five
                // characters add a subfield test whose code is the character at index 4.
                fltr.Append("(./*[local-name() ='datafield'])");
                if (strTag.Length == 3)
                {
                    fltr.Append("[@tag='");
                    fltr.Append(strTag);
                    fltr.Append("' and ");
                }
                else if (strTag.Length == 2)
                {
                    fltr.Append("[substring(@tag,1,2)='");
                    fltr.Append(strTag);
                    fltr.Append("' and ");
                }
                else if (strTag.Length == 1)
                {
                    fltr.Append("[substring(@tag,1,1)='");
                    fltr.Append(strTag);
                    fltr.Append("' and ");
                }
                else if (strTag.Length == 5)
                {
                    fltr.Append("[@tag='");
                    fltr.Append(strTag.Substring(0, 3));
                    fltr.Append("' and (./*[local-name() ='subfield'])[@code='");
                    fltr.Append(strTag.Substring(4, 1));
                    fltr.Append("' and ");
                }
                if (bEqual)
                {
                    // For a five-character tag, this text() is evaluated inside the subfield
                    // predicate, so equality compares the subfield's own text.
                    fltr.Append("translate(text(),'");
                    fltr.Append(UpperChars); // all chars
                    fltr.Append("','");
                    fltr.Append(LowerChars);
                    fltr.Append("')=translate(");
                    fltr.Append(XPathQuoteString(strValue));
                    fltr.Append(",'");
                    fltr.Append(UpperChars); // all chars
                    fltr.Append("','");
                    fltr.Append(LowerChars);
                    fltr.Append("')]");
                }
                else
                {
                    fltr.Append("contains(translate(.,'");
                    fltr.Append(UpperChars); // all chars
                    fltr.Append("','");
                    fltr.Append(LowerChars);
                    fltr.Append("'),translate(");
                    fltr.Append(XPathQuoteString(strValue));
                    fltr.Append(",'");
                    fltr.Append(UpperChars); // all chars
                    fltr.Append("','");
                    fltr.Append(LowerChars);
                    fltr.Append("'))]");
                }
                // Closes the datafield predicate that encloses the subfield predicate.
                if (strTag.Length == 5)
                {
                    fltr.Append("]");
                }
            }


			// Closes the outer record predicate.
			fltr.Append("]");
			XmlElement ptRootNode = ptCurrentDoc.DocumentElement;
			ptCurrentRecordList = ptRootNode.SelectNodes(fltr.ToString());
		}

		/// <summary>
		/// Selects records that have a data field whose tag equals strTag (three characters) or
		/// starts with it (one or two characters), and that field must hold a subfield with code
		/// strSubfieldCode. That subfield's text must equal the value when bEqual is true or
		/// contain it otherwise, with letter case ignored.
		/// </summary>
		public void Filter(string strTag, string strSubfieldCode, string strValue, bool bEqual)
		{
			System.Text.StringBuilder fltr = new System.Text.StringBuilder();
			fltr.Append("(./*[local-name() ='record'])[(./*[local-name() ='datafield'])");
			if( strTag.Length == 3)
			{
					fltr.Append("[@tag='");
					fltr.Append(strTag);
					fltr.Append("' and (./*[local-name() ='subfield'])[@code='");
			}
			else if( strTag.Length == 2 )
			{
					fltr.Append("[substring(@tag,1,2)='");
					fltr.Append(strTag);
					fltr.Append("' and (./*[local-name() ='subfield'])[@code='");
			}
			else if( strTag.Length == 1 )
			{
					fltr.Append("[substring(@tag,1,1)='");
					fltr.Append(strTag);
					fltr.Append("' and (./*[local-name() ='subfield'])[@code='");
			}
			// The code goes straight into a quoted literal, unlike strValue, which passes through
			// XPathQuoteString.
			fltr.Append(strSubfieldCode);
			if( bEqual == true)
			{
                fltr.Append("' and (translate(text(),'");
                fltr.Append(UpperChars); // all chars
                fltr.Append("','");
                fltr.Append(LowerChars);
                fltr.Append("')=translate(");
                fltr.Append(XPathQuoteString(strValue));
                fltr.Append(",'");
                fltr.Append(UpperChars); // all chars
                fltr.Append("','");
                fltr.Append(LowerChars);
                // The three brackets close, in order, the subfield predicate, the datafield
                // predicate and the outer record predicate.
                fltr.Append("'))]]]");
            }
			else
			{
                fltr.Append("' and contains(translate(.,'");
                fltr.Append(UpperChars); // all chars
                fltr.Append("','");
                fltr.Append(LowerChars);
                fltr.Append("'),translate(");
                fltr.Append(XPathQuoteString(strValue));
                fltr.Append(",'");
                fltr.Append(UpperChars); // all chars
                fltr.Append("','");
                fltr.Append(LowerChars);
                fltr.Append("'))]]]");
            }


            XmlElement ptRootNode = ptCurrentDoc.DocumentElement;
            ptCurrentRecordList = ptRootNode.SelectNodes(fltr.ToString());

		}
		/// <summary>
		/// Turns any string into an XPath 1.0 expression that evaluates to it, because an XPath
		/// literal cannot contain its own delimiting quote and has no escape. A value without
		/// quotes is just wrapped in single quotes.
		/// </summary>
		public static string XPathQuoteString(string inputstr) 
		{
			System.Text.StringBuilder resultstr = new System.Text.StringBuilder();

			int nSingle = inputstr.IndexOf("'");
			int nDouble = inputstr.IndexOf("\"");
			if( nSingle<0 && nDouble <0)
			{
				resultstr.Append("'");
				resultstr.Append(inputstr);
				resultstr.Append("'");
			}  
			else
			{
				if( nSingle>=0 && nDouble<0)
				{
					System.Text.RegularExpressions.Regex squotes = new System.Text.RegularExpressions.Regex("'");
					// The input holds at least one apostrophe, so Split yields at least two parts
					// and concat() gets the two or more arguments XPath requires. For example,
					// it's becomes concat('it',"'",'s').
					String[] parts = squotes.Split(inputstr);
					resultstr.Append("concat(");
					resultstr.Append("'");
					resultstr.Append(parts[0]);
					resultstr.Append("'");
					for( int i=1; i<parts.Length;i++ )
					{
						resultstr.Append(",");
						resultstr.Append("\"'\"");
						resultstr.Append(",");
						resultstr.Append("'");
						resultstr.Append(parts[i]);
						resultstr.Append("'");
					}
					resultstr.Append(")");
				}
				else if( nSingle<0 && nDouble>=0)
				{
					// With only double quotes, each split point gets a single-quoted double-quote
					// literal, so a"b becomes concat('a','"','b').
					System.Text.RegularExpressions.Regex dquotes = new System.Text.RegularExpressions.Regex("\"");
					String[] parts = dquotes.Split(inputstr);
					resultstr.Append("concat(");
					resultstr.Append("'");
					resultstr.Append(parts[0]);
					resultstr.Append("'");
					for( int i=1; i<parts.Length; i++)
					{
						resultstr.Append(",");
						resultstr.Append("'\"'");
						resultstr.Append(",");
						resultstr.Append("'");
						resultstr.Append(parts[i]);
						resultstr.Append("'");
					}
					resultstr.Append(")");
				}
				else if( nSingle>=0 && nDouble>=0 )
				{
					// Splitting at single quotes leaves pieces that hold only double quotes, which
					// SolveDoubleQoute turns into literals. For example, a'b"c splits into a and
					// b"c and becomes concat('a',"'",'b','"','c').
					System.Text.RegularExpressions.Regex squotes = new System.Text.RegularExpressions.Regex("'");
					String[] parts = squotes.Split(inputstr);
					resultstr.Append("concat(");
					resultstr.Append(SolveDoubleQoute(parts[0]));
					for(int i=1; i< parts.Length; i++)
					{
						resultstr.Append(",");
						resultstr.Append("\"'\"");
						resultstr.Append(",");
						resultstr.Append(SolveDoubleQoute(parts[i]));
					}
					resultstr.Append(")");
				}
			}
			
			return resultstr.ToString();

		}

		/// <summary>
		/// Returns a comma-separated list of single-quoted literals rather than one expression, so
		/// it works only as arguments inside concat(). Its input must contain no single quote.
		/// </summary>
		public static string SolveDoubleQoute(string dbquotesstr)
		{
			System.Text.StringBuilder resultstr = new System.Text.StringBuilder();
			
			System.Text.RegularExpressions.Regex dquotes = new System.Text.RegularExpressions.Regex("\"");
			String[] parts = dquotes.Split(dbquotesstr);

			// One part means no double quote was found, so abc comes back as 'abc'.
			if( parts.Length == 1 )
			{
				resultstr.Append("'");
				resultstr.Append(dbquotesstr);
				resultstr.Append("'");
			}
			else
			{

				resultstr.Append("'");
				resultstr.Append(parts[0]);
				resultstr.Append("'");

				// Each split point gets a double-quote literal, and empty pieces from leading or
				// adjacent quotes become empty literals. For example, "x gives '','"','x'.
				for( int i=1; i<parts.Length; i++)
				{
					resultstr.Append(",");
					resultstr.Append("'\"'");
					resultstr.Append(",");
					resultstr.Append("'");
					resultstr.Append(parts[i]);
					resultstr.Append("'");
				}
			}
			return resultstr.ToString();
		}



    }
}
