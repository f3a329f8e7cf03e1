/*
 * Runs each public job of the record classes once, the way a calling program would: load, save,
 * edit, filter, transform, leader access, and field and subfield handling. Most tests start from
 * the shared three-record collection in Marc and check results through Marc.Ids or Marc.Children.
 * After every edit to a list, the tests call Refresh before reading Count or Record again.
 */
using MarcXmlParserEx;

namespace MarcXmlParserEx.Tests;

// One test for each public job, through the classes as a calling program uses them.
public class JobTests
{
	[Fact]
	public void Load_FromTextFileAndUri()
	{
		CRecords rs = new CRecords();
		Assert.True(rs.load_Xml(Marc.Collection));
		Assert.Equal(3, rs.Count);
		// Record takes a zero-based index into the working list, so index 1 is the second record,
		// r2.
		Assert.Equal("r2", rs.Record(1).Controlfields.Controlfield("001").Value);

		string sFile = Marc.TempFile("in.xml");
		File.WriteAllText(sFile, Marc.Collection);
		CRecords fromFile = new CRecords();
		Assert.True(fromFile.load_File(sFile));
		Assert.Equal("r1 r2 r3", Marc.Ids(fromFile));
		CRecords fromUri = new CRecords();
		// The same temp file is loaded a second time through its absolute file URI, and the test
		// expects the same three records.
		Assert.True(fromUri.load_Uri(new Uri(sFile).AbsoluteUri));
		Assert.Equal("r1 r2 r3", Marc.Ids(fromUri));
	}

	[Fact]
	public void Save_CollectionAndRecord_LoadBack()
	{
		CRecords rs = Marc.Load();
		string sFile = Marc.TempFile("all.xml");
		rs.Save(sFile);
		CRecords back = new CRecords();
		back.load_File(sFile);
		Assert.Equal("r1 r2 r3", Marc.Ids(back));
		// With an empty separator, get_SubfieldsText returns the bare values without any $code
		// prefixes, so the one-subfield 650 of r3 reads just Fish.
		Assert.Equal("Fish", back.Record(2).Datafields.Datafield("650").get_SubfieldsText(""));

		string sRecFile = Marc.TempFile("one.xml");
		// A single record saved on its own can be read back by CRecord.load_File. The 245 text
		// must keep its non-ASCII letters through the round trip.
		rs.Record(1).Save(sRecFile);
		CRecord r = new CRecord();
		Assert.True(r.load_File(sRecFile));
		Assert.Equal("r2", r.Controlfields.Controlfield("001").Value);
		Assert.Equal("$aChiến tranh", r.Datafields.Datafield("245").SubfieldsText);
	}

	[Fact]
	public void Edit_AddRemoveReplaceMove()
	{
		CRecords rs = Marc.Load();
		rs.Add(Marc.Record("<record><controlfield tag='001'>r4</controlfield></record>"));
		// Refresh rebuilds the working list from the document; Search_ThreeFilters shows it
		// bringing Count back to 3 after a filter.
		rs.Refresh();
		Assert.Equal("r1 r2 r3 r4", Marc.Ids(rs));

		rs.Remove(0);
		rs.Refresh();
		CRecord r3 = rs.Record(1);
		// After removing r1 and refreshing, index 1 holds r3, which is then removed through the
		// by-reference overload.
		rs.Remove(ref r3);
		rs.Refresh();
		Assert.Equal("r2 r4", Marc.Ids(rs));

		CRecord r5 = Marc.Record("<record><controlfield tag='001'>r5</controlfield></record>");
		rs.Replace(0, ref r5);
		rs.Refresh();
		CRecord old = rs.Record(1);
		CRecord r6 = Marc.Record("<record><controlfield tag='001'>r6</controlfield></record>");
		rs.Replace(ref old, ref r6);
		rs.Refresh();
		Assert.Equal("r5 r6", Marc.Ids(rs));

		// MoveUp and MoveDown swap a record with its neighbour. MoveUp on the first record and
		// MoveDown on the last leave the order unchanged, which the last two checks confirm.
		rs.Record(1).MoveUp();
		rs.Refresh();
		Assert.Equal("r6 r5", Marc.Ids(rs));
		rs.Record(0).MoveDown();
		rs.Refresh();
		Assert.Equal("r5 r6", Marc.Ids(rs));
		rs.Record(0).MoveUp();
		rs.Refresh();
		Assert.Equal("r5 r6", Marc.Ids(rs));
		rs.Record(1).MoveDown();
		rs.Refresh();
		Assert.Equal("r5 r6", Marc.Ids(rs));
	}

	[Fact]
	public void Search_ThreeFilters()
	{
		CRecords rs = Marc.Load();
		// With the equal flag false, the match is a case-insensitive substring test, so WORLD
		// finds Hello world in r1.
		rs.Filter("245", "WORLD", false);
		Assert.Equal("r1", Marc.Ids(rs));
		// The result is r3, not a subset of the previous r1, so each Filter call searches the full
		// record set rather than the last result.
		rs.Filter("245", "a", "other things", true);
		Assert.Equal("r3", Marc.Ids(rs));
		// The two conditions are joined by or: 245 containing hello matches r1, and 650 containing
		// fish matches r3.
		rs.Filter("245", "hello", "or", "650", "fish");
		Assert.Equal("r1 r3", Marc.Ids(rs));
		rs.Refresh();
		Assert.Equal(3, rs.Count);
	}

	[Fact]
	public void Transform_CollectionAndRecord()
	{
		string sXsl = Marc.TempFile("ids.xsl");
		File.WriteAllText(sXsl, """
			<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
			  <xsl:template match="/"><ids><xsl:for-each select="//*[local-name()='controlfield'][@tag='001']"><xsl:value-of select="."/>;</xsl:for-each></ids></xsl:template>
			</xsl:stylesheet>
			""");
		CRecords rs = Marc.Load();
		Assert.Equal("<ids>r1;r2;r3;</ids>", rs.XsltFile_Transform(sXsl));
		// The URI form returns the transform result after a prefix ending in ?>, while the file
		// form returns the result bare.
		Assert.EndsWith("?><ids>r1;r2;r3;</ids>", rs.XsltUri_Transform(new Uri(sXsl).AbsoluteUri));
		// Transforming one record sees only that record, so only r2's 001 appears.
		Assert.Equal("<ids>r2;</ids>", rs.Record(1).XsltFile_Transform(sXsl));
		Assert.EndsWith("?><ids>r2;</ids>", rs.Record(1).XsltUri_Transform(new Uri(sXsl).AbsoluteUri));
	}

	[Fact]
	public void Record_LoadXmlAndLeader()
	{
		CRecord r = Marc.Record("<record xmlns=\"http://www.loc.gov/MARC21/slim\"><leader>00000nam a2200000 a 4500</leader></record>");
		Assert.Equal("00000nam a2200000 a 4500", r.Leader);
		r.Leader = "01234cam a2200289 a 4500";
		// Positions are zero-based and inclusive at both ends. In 01234cam, index 5 is c.
		Assert.Equal("c", r.get_LeaderValueByPos(5, 5));
		r.set_LeaderValueByPos("n", 5, 5);
		r.set_LeaderValueByPos("00999", 0, 4);
		Assert.Equal("00999nam a2200289 a 4500", r.Leader);
		// Positions 10 to 16 inclusive span the seven characters 2200289.
		Assert.Equal("2200289", r.get_LeaderValueByPos(10, 16));
	}

	[Fact]
	public void Controlfields_ReadAddRemoveFilterAndValueByPos()
	{
		CRecord r = Marc.Record("<record><controlfield tag='001'>id</controlfield><controlfield tag='005'>20200101</controlfield><controlfield tag='008'>850101s1985    xxu           000 0 eng d</controlfield></record>");
		CControlfields cf = r.Controlfields;
		Assert.Equal(3, cf.Count);
		Assert.Equal("005", cf.Controlfield(1).Tag);
		CControlfield c = new CControlfield();
		// get_Controlfield fills the ref argument and returns true when the tag exists.
		Assert.True(cf.get_Controlfield("005", ref c));
		Assert.Equal("20200101", c.Value);

		CControlfield added = new CControlfield();
		added.Tag = "007";
		added.Value = "ta";
		Assert.True(cf.Add(added));
		Assert.Equal(4, cf.Count);
		cf.Remove(0);
		CControlfield c7 = cf.Controlfield("007");
		cf.Remove(ref c7);
		cf.Refresh();
		// Both removals act on the record's XML, so after Refresh only the 005 and 008 elements
		// remain as children.
		Assert.Equal("005 008", Marc.Children(r.RootNode));
		cf.Filter("008");
		Assert.Equal(1, cf.Count);

		CControlfield c8 = cf.Controlfield(0);
		// In 850101s1985, indices 0 to 5 are 850101, 6 is s, and 7 to 10 are 1985.
		Assert.Equal("1985", c8.get_ValueByPos(7, 10));
		c8.set_ValueByPos("2020", 7, 10);
		// The change is made through the filtered list's object, yet a fresh read through
		// r.Controlfields sees it, so the object edits the shared document.
		Assert.Equal("850101s2020    xxu           000 0 eng d", r.Controlfields.Controlfield("008").Value);
		c8.Value = "new";
		Assert.Equal("new", r.Controlfields.Controlfield("008").Value);
	}

	[Fact]
	public void Datafields_ReadAddRemoveFilterClean()
	{
		CRecords rs = Marc.Load();
		CDatafields df = rs.Record(0).Datafields;
		Assert.Equal("245", df.Datafield(0).Tag);
		Assert.Equal("$aBirds", df.Datafield("650").SubfieldsText);
		CDatafield d = new CDatafield();
		Assert.True(df.get_Datafield("245", ref d));
		Assert.Equal("O'Brien", d.Subfields.Subfield("c").Value);

		CDatafield added = new CDatafield();
		added.Tag = "650";
		added.SubfieldsText = "$aBirds$xHistory$zAsia";
		df.Add(added);
		df.Filter("650");
		Assert.Equal(2, df.Count);
		// Equal true compares whole values without case. Both 650 fields hold $aBirds, so both
		// match BIRDS.
		df.Filter("650", "a", "BIRDS", true);
		Assert.Equal(2, df.Count);
		// Each code and value pair must hold. Only the added 650 has an x subfield containing
		// hist.
		df.Filter("650", "a", "bir", "x", "hist", false);
		Assert.Equal(1, df.Count);
		df.Filter("650", "a", "birds", "x", "history", "z", "asia", true);
		Assert.Equal(1, df.Count);
		CDatafield first650 = df.Datafield("650");
		// Datafield(650) returns the first 650, the original $aBirds field. Remove(0) then drops
		// 245, leaving the added 650 alone.
		df.Remove(ref first650);
		df.Refresh();
		df.Remove(0);
		df.Refresh();
		Assert.Equal("$aBirds$xHistory$zAsia", df.Datafield(0).SubfieldsText);
		Assert.Equal(1, df.Count);

		CDatafields df2 = rs.Record(1).Datafields;
		df2.Datafield("100").Subfields.Subfield(0).Value = "";
		// Clean with no argument drops the 100 field once its only subfield is empty, leaving
		// leader, 001 and 245.
		df2.Clean();
		Assert.Equal("leader 001 245", Marc.Children(rs.Record(1).RootNode));
		CDatafields df3 = rs.Record(2).Datafields;
		// Record r3 has 245 and 650. Only 245 survives, so here the argument names the tags that
		// are kept.
		df3.Clean("100 245");
		Assert.Equal(1, df3.Count);
		Assert.Equal("245", df3.Datafield(0).Tag);
	}

	[Fact]
	public void Subfields_TextIndicatorsAddRemoveClean()
	{
		CDatafield d = new CDatafield();
		d.SubfieldsText = "$aTitle$bsub$cby";
		Assert.Equal("$aTitle$bsub$cby", d.SubfieldsText);
		// A separator puts that text between values and drops the $code prefixes.
		Assert.Equal("Title / sub / by", d.get_SubfieldsText(" / "));
		d.Ind1 = "1";
		d.Ind2 = "4";
		Assert.Equal("14", d.Ind1 + d.Ind2);

		CSubfields sfs = d.Subfields;
		Assert.Equal(3, sfs.Count);
		Assert.Equal("b", sfs.Subfield(1).Code);
		Assert.Equal("by", sfs.Subfield("c").Value);
		CSubfield s = new CSubfield();
		Assert.True(sfs.get_Subfield("a", ref s));
		Assert.Equal("Title", s.Value);

		CSubfield e = new CSubfield();
		e.Code = "e";
		sfs.Add(e);
		sfs.Remove(0);
		CSubfield c = sfs.Subfield("c");
		sfs.Remove(ref c);
		sfs.Refresh();
		Assert.Equal(2, sfs.Count);
		// The list holds b and the empty e here. Clean removes the empty subfield, leaving only
		// $bsub.
		sfs.Clean();
		Assert.Equal(1, sfs.Count);
		Assert.Equal("$bsub", d.SubfieldsText);
	}

	[Fact]
	public void Sort_RecordFieldsAndSubfields()
	{
		CRecord r = Marc.Record("""
			<record><leader>L</leader>
			<controlfield tag="008">c8</controlfield>
			<datafield tag="650"><subfield code="x">X</subfield><subfield code="v">V</subfield><subfield code="a">A</subfield></datafield>
			<controlfield tag="003">c3</controlfield>
			<datafield tag="245"><subfield code="a">T</subfield></datafield>
			<controlfield tag="001">c1</controlfield>
			<datafield tag="100"><subfield code="a">N</subfield></datafield>
			</record>
			""");
		r.Sort();
		// Sort places the leader first, then controlfields and datafields in ascending tag order,
		// and orders subfields by code.
		Assert.Equal("leader 001 003 008 100 245 650", Marc.Children(r.RootNode));
		Assert.Equal("$aA$vV$xX", r.Datafields.Datafield("650").SubfieldsText);
		Assert.Equal("c1 c3 c8", string.Join(" ", r.Controlfields.Controlfield(0).Value, r.Controlfields.Controlfield(1).Value, r.Controlfields.Controlfield(2).Value));
	}
}
