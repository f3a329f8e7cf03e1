/*
 * Checks the rules the jobs rest on. These cover how filter tags, subfield codes and operators
 * select records, and how case folding and XPath quoting behave. They also cover how loading,
 * lookups of missing items, subfield text, positional values, sorting and the change flag behave
 * at their edges. Every filter check starts from a fresh load of the shared collection.
 */
using System.Xml;
using System.Xml.XPath;
using MarcXmlParserEx;

namespace MarcXmlParserEx.Tests;

// The rules and error paths that the jobs rest on.
public class FilterRuleTests
{
	/// <summary>
	/// An empty tag searches every field, 000 means the leader, and shorter tags match as prefixes,
	/// so 6 covers 650. A $code suffix limits the search to one subfield.
	/// </summary>
	[Theory]
	[InlineData("", "BIRDS", false, "r1")]
	[InlineData("000", "CAM", false, "r3")]
	[InlineData("000", "00000NAM A2200000 A 4500", true, "r1 r2")]
	[InlineData("001", "R2", true, "r2")]
	[InlineData("001", "r", false, "r1 r2 r3")]
	[InlineData("6", "fish", false, "r3")]
	[InlineData("10", "SMITH", false, "r2")]
	[InlineData("245", "CHIẾN", false, "r2")]
	[InlineData("245$a", "chiến TRANH", true, "r2")]
	[InlineData("245$c", "o'brien", false, "r1")]
	[InlineData("100$a", "\"JO\"", false, "r2")]
	public void OneCondition_EachTagForm(string sTag, string sValue, bool bEqual, string sIds)
	{
		CRecords rs = Marc.Load();
		rs.Filter(sTag, sValue, bEqual);
		Assert.Equal(sIds, Marc.Ids(rs));
	}

	/// <summary>
	/// Tags of one, two or three digits all act as prefixes when a separate subfield code is given.
	/// </summary>
	[Theory]
	[InlineData("2", "a", "HELLO", false, "r1")]
	[InlineData("65", "a", "fish", true, "r3")]
	[InlineData("100", "a", "smith, \"jo\"", true, "r2")]
	[InlineData("245", "c", "'BRI", false, "r1")]
	public void SubfieldCode_EachTagLength(string sTag, string sCode, string sValue, bool bEqual, string sIds)
	{
		CRecords rs = Marc.Load();
		rs.Filter(sTag, sCode, sValue, bEqual);
		Assert.Equal(sIds, Marc.Ids(rs));
	}

	/// <summary>
	/// Operators ignore case, and not means the first condition without the second. For 650 i not
	/// 650 FISH, both r1 Birds and r3 Fish contain i, but r3 is excluded.
	/// </summary>
	[Theory]
	[InlineData("001", "r1", "OR", "001", "r3", "r1 r3")]
	[InlineData("245$c", "O'BRIEN", "And", "65", "birds", "r1")]
	[InlineData("2", "chiến", "and", "000", "NAM", "r2")]
	[InlineData("1", "smith", "or", "", "fish", "r2 r3")]
	[InlineData("", "", "NOT", "", "birds", "r2 r3")]
	[InlineData("", "", "not", "000", "cam", "r1 r2")]
	[InlineData("001", "r", "Not", "001", "r1", "r2 r3")]
	[InlineData("000", "nam", "nOt", "245$a", "hello", "r2")]
	[InlineData("650", "i", "not", "650", "FISH", "r1")]
	public void TwoConditions_Operators(string sTag1, string sValue1, string sOperator, string sTag2, string sValue2, string sIds)
	{
		CRecords rs = Marc.Load();
		rs.Filter(sTag1, sValue1, sOperator, sTag2, sValue2);
		Assert.Equal(sIds, Marc.Ids(rs));
	}

	[Fact]
	public void AccentedCapitals_MatchTheirSmallLetters()
	{
		string sLower = "àáảãạăằắẳẵặâầấẩẫậđèéẻẽẹêềếểễệìíỉĩịòóỏõọôồốổỗộơờớởỡợùúủũụưừứửữự";
		// The capitals come from ToUpperInvariant, and equality must still hold in both the record
		// filter and the datafield filter.
		string sUpper = sLower.ToUpperInvariant();
		CRecords rs = new CRecords();
		rs.load_Xml("<collection><record><controlfield tag='001'>v</controlfield><datafield tag='245'><subfield code='a'>" + sLower + "</subfield></datafield></record></collection>");
		rs.Filter("245$a", sUpper, true);
		Assert.Equal(1, rs.Count);
		CDatafields df = rs.Record(0).Datafields;
		df.Filter("245", "a", sUpper, true);
		Assert.Equal(1, df.Count);
	}

	[Fact]
	public void NonNumericTag_Throws()
	{
		CRecords rs = Marc.Load();
		// A non-digit in a tag raises FormatException, in the second condition as well as the
		// first.
		Assert.Throws<FormatException>(() => rs.Filter("24x", "a", false));
		Assert.Throws<FormatException>(() => rs.Filter("245", "a", "or", "6x0", "b"));
	}

	[Fact]
	public void XPathQuoteString_SingleDoubleAndBoth()
	{
		XPathNavigator nav = new XmlDocument().CreateNavigator();
		CDatafields df = new CRecord().Datafields;
		foreach (string s in new[] { "it's", "say \"hi\"", "'a\"b'c\"" })
		{
			// Whatever the quoting, the literal must evaluate back to the original string through
			// both the static and the instance method.
			Assert.Equal(s, nav.Evaluate("string(" + CRecords.XPathQuoteString(s) + ")"));
			Assert.Equal(s, nav.Evaluate("string(" + df.XPathQuoteString(s) + ")"));
		}
		// A string holding both quote kinds is split into a concat whose parts each use the other
		// quote.
		Assert.Equal("concat('a',\"'\",'b','\"','c')", CRecords.XPathQuoteString("a'b\"c"));
	}
}

public class RecordRuleTests
{
	[Fact]
	public void Load_MalformedCollectionFileAndNamespace()
	{
		// Malformed XML throws XmlException instead of returning false.
		Assert.Throws<XmlException>(() => new CRecords().load_Xml("<collection><record></collection>"));
		Assert.Throws<XmlException>(() => new CRecord().load_Xml("<record>"));

		string sFile = Marc.TempFile("all.xml");
		File.WriteAllText(sFile, Marc.Collection);
		// A collection file is not a single record, so CRecord.load_File returns false.
		Assert.False(new CRecord().load_File(sFile));

		CRecord r = Marc.Record("<record xmlns=\"http://www.loc.gov/MARC21/slim\"><controlfield tag=\"001\">x</controlfield></record>");
		// Loading strips the MARC namespace, so OuterXml carries no xmlns.
		Assert.Equal("", r.RootNode.NamespaceURI);
		Assert.Equal("<record><controlfield tag=\"001\">x</controlfield></record>", r.OuterXml);
	}

	[Fact]
	public void MissingTags_AndDuplicateControlfield()
	{
		CRecords rs = Marc.Load();
		CRecord r = rs.Record(0);
		CControlfield dup = new CControlfield();
		dup.Tag = "001";
		// A second 001 is refused: Add returns false and the count stays at 1.
		Assert.False(r.Controlfields.Add(dup));
		Assert.Equal(1, r.Controlfields.Count);

		CControlfield c = new CControlfield();
		Assert.False(r.Controlfields.get_Controlfield("003", ref c));
		// Missing items come back as placeholders rather than null: tag 000 for a controlfield,
		// 999 for a datafield, and an empty value for a subfield.
		Assert.Equal("000", r.Controlfields.Controlfield("003").Tag);
		CDatafield d = new CDatafield();
		Assert.False(r.Datafields.get_Datafield("500", ref d));
		Assert.Equal("999", r.Datafields.Datafield("500").Tag);
		CSubfield s = new CSubfield();
		Assert.False(r.Datafields.Datafield("650").Subfields.get_Subfield("x", ref s));
		Assert.Equal("", r.Datafields.Datafield("650").Subfields.Subfield("x").Value);
	}

	[Fact]
	public void SubfieldsText_RulesAndCdata()
	{
		CDatafield d = new CDatafield();
		d.SubfieldsText = "$aOne$bTwo$cThree";
		// Text with no $ becomes one $a subfield, and an empty $b is dropped from the next value.
		d.SubfieldsText = "plain text";
		Assert.Equal("$aplain text", d.SubfieldsText);
		d.SubfieldsText = "$aX$b$cY";
		Assert.Equal("$aX$cY", d.SubfieldsText);

		CSubfield s = d.Subfields.Subfield(0);
		s.Value = "a<b>";
		// A value containing < is written as CDATA, and plain text as ordinary content.
		Assert.Equal("<subfield code=\"a\"><![CDATA[a<b>]]></subfield>", s.OuterXml);
		s.Value = "plain";
		Assert.Equal("<subfield code=\"a\">plain</subfield>", s.OuterXml);
	}

	[Fact]
	public void ValueByPos_OutOfRangeAndEmpty()
	{
		CControlfield c = new CControlfield();
		c.Value = "abcdef";
		// A start after the end and an empty value are both ignored.
		c.set_ValueByPos("X", 4, 3);
		c.set_ValueByPos("", 0, 1);
		Assert.Equal("abcdef", c.Value);
		// The value is cut or space-padded to the span: XYZ into 1..2 gives XY, and Q into 3..4
		// gives Q plus a space.
		c.set_ValueByPos("XYZ", 1, 2);
		c.set_ValueByPos("Q", 3, 4);
		Assert.Equal("aXYQ f", c.Value);
		// Reads clip at the end of the value, and a start past the end gives an empty string.
		Assert.Equal("f", c.get_ValueByPos(5, 9));
		Assert.Equal("", c.get_ValueByPos(8, 9));
		Assert.Equal("", c.get_ValueByPos(3, 2));

		CRecord r = new CRecord();
		r.Leader = "00000nam";
		r.set_LeaderValueByPos("c", 6, 5);
		Assert.Equal("00000nam", r.Leader);
		Assert.Equal("am", r.get_LeaderValueByPos(6, 30));
		Assert.Equal("", r.get_LeaderValueByPos(9, 30));
	}

	[Fact]
	public void ValueByPos_PadsOnlyToEndPos()
	{
		CControlfield c = new CControlfield();
		// Padding reaches only the end position: AB at 3..4 gives three spaces then AB.
		c.set_ValueByPos("AB", 3, 4);
		Assert.Equal("   AB", c.Value);
		c.set_ValueByPos("Z", 7, 7);
		Assert.Equal("   AB  Z", c.Value);

		CRecord r = new CRecord();
		r.set_LeaderValueByPos("00510", 0, 4);
		r.set_LeaderValueByPos("4500", 20, 23);
		Assert.Equal("00510               4500", r.Leader);
		CRecord noLeader = Marc.Record("<record/>");
		// Setting a position on a record with no leader creates one.
		noLeader.set_LeaderValueByPos("nam", 5, 7);
		Assert.Equal("     nam", noLeader.Leader);
	}

	[Fact]
	public void Sort_KeepsRepeatedControlfield()
	{
		CRecord r = Marc.Record("<record><controlfield tag='008'>c8</controlfield><controlfield tag='007'>vd</controlfield><controlfield tag='001'>c1</controlfield><controlfield tag='007'>cr</controlfield></record>");
		r.Sort();
		Assert.Equal("001 007 007 008", Marc.Children(r.RootNode));
		// Both 007 fields are kept, and the test expects cr ahead of vd, the reverse of their
		// document order.
		Assert.Equal("c1crvdc8", r.RootNode.InnerText);
	}

	[Fact]
	public void IsChanged_SetByEditAfterClear()
	{
		CRecords rs = Marc.Load();
		rs.is_Changed = false;
		// An edit through a record sets the collection's flag once it has been cleared.
		rs.Record(0).Leader = "x";
		Assert.True(rs.is_Changed);

		CRecord r = Marc.Record("<record><leader>x</leader></record>");
		r.is_Changed = false;
		r.Datafields.Add(new CDatafield());
		Assert.True(r.is_Changed);
	}
}
