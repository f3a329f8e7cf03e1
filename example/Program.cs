/*
 * Loads a MARCXML file and filters its records on one tag and value, with the equal flag false. It
 * prints each remaining record's 001 value and 245 subfield text, then how many matched.
 */
using System;
using MarcXmlParserEx;

// Lists the records of a MARCXML file whose field <tag> holds <value>.
if (args.Length < 3)
{
	Console.WriteLine("usage: dotnet run --project example -- <file> <tag> <value>");
	return 1;
}
CRecords ptRecords = new CRecords();
ptRecords.load_File(args[0]);
// Read before Filter, because Filter narrows the list that Count and Record read.
int nTotal = ptRecords.Count;
ptRecords.Filter(args[1], args[2], false);
for (int i = 0; i < ptRecords.Count; i++)
{
	CRecord ptRecord = ptRecords.Record(i);
	Console.WriteLine(ptRecord.Controlfields.Controlfield("001").Value + "\t" + ptRecord.Datafields.Datafield("245").SubfieldsText);
}
Console.WriteLine(ptRecords.Count + " of " + nTotal + " records match");
return 0;
