/*
 * Holds the data and helpers the tests share. Collection is a three-record MARCXML collection, and
 * Load and Record turn XML into the library's objects. Ids and Children flatten results to
 * space-separated strings for single Assert.Equal checks. TempFile gives each caller a file path
 * in a directory of its own.
 */
using System.Xml;
using MarcXmlParserEx;

namespace MarcXmlParserEx.Tests;

// Shared test data and small helpers.
static class Marc
{
	/// <summary>
	/// The tests rely on particular details here: 650 appears only in r1 and r3, the r3 leader has
	/// c at position 5, 245$c contains an apostrophe, and 100$a contains double quotes.
	/// </summary>
	public const string Collection = """
		<?xml version="1.0" encoding="UTF-8"?>
		<collection xmlns="http://www.loc.gov/MARC21/slim">
		  <record>
		    <leader>00000nam a2200000 a 4500</leader>
		    <controlfield tag="001">r1</controlfield>
		    <datafield tag="245" ind1="1" ind2="0"><subfield code="a">Hello world</subfield><subfield code="c">O'Brien</subfield></datafield>
		    <datafield tag="650" ind1=" " ind2="0"><subfield code="a">Birds</subfield></datafield>
		  </record>
		  <record>
		    <leader>00000nam a2200000 a 4500</leader>
		    <controlfield tag="001">r2</controlfield>
		    <datafield tag="100" ind1="1" ind2=" "><subfield code="a">Smith, "Jo"</subfield></datafield>
		    <datafield tag="245" ind1="1" ind2="0"><subfield code="a">Chiến tranh</subfield></datafield>
		  </record>
		  <record>
		    <leader>00000cam a2200000 a 4500</leader>
		    <controlfield tag="001">r3</controlfield>
		    <datafield tag="245" ind1="0" ind2="0"><subfield code="a">Other things</subfield></datafield>
		    <datafield tag="650" ind1=" " ind2="0"><subfield code="a">Fish</subfield></datafield>
		  </record>
		</collection>
		""";

	public static CRecords Load()
	{
		CRecords rs = new CRecords();
		rs.load_Xml(Collection);
		return rs;
	}

	public static CRecord Record(string sXml)
	{
		CRecord r = new CRecord();
		// Asserting the load here makes a malformed snippet fail the test at the point of loading.
		Assert.True(r.load_Xml(sXml));
		return r;
	}

	// The 001 values of the records in the working list, space separated.
	public static string Ids(CRecords rs)
	{
		List<string> ids = new List<string>();
		for (int i = 0; i < rs.Count; i++)
			ids.Add(rs.Record(i).Controlfields.Controlfield("001").Value);
		return string.Join(" ", ids);
	}

	// Each child element of a node: its tag or code attribute, else its name.
	public static string Children(XmlNode node)
	{
		return string.Join(" ", node.ChildNodes.Cast<XmlNode>().Select(n =>
			n.Attributes?["tag"]?.Value ?? n.Attributes?["code"]?.Value ?? n.LocalName));
	}

	public static string TempFile(string sName)
	{
		// A fresh GUID-named directory per call keeps tests that reuse a file name such as all.xml
		// from overwriting each other.
		string sDir = Path.Combine(Path.GetTempPath(), "marcxml-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(sDir);
		return Path.Combine(sDir, sName);
	}
}
