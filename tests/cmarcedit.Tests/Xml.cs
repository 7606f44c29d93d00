/*
 * Exercises the console tool's XML modes end to end: MARC to MARCXML, MARCXML back to MARC
 * (optionally through a stylesheet), MARC to other XML and other XML to MARC via XSLT, XML to XML
 * via XSLT, and the batch form of each. Each test calls Run with command-line switches, checks the
 * record count it reports, then reads the written files and asserts on their text or bytes.
 * Several tests chain runs, with one run's output file becoming the next run's source.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace cmarcedit.Tests
{
    public class XmlJobs : ConsoleTest
    {
        /// <summary>
        /// Emits one title element per 245 datafield in the MARC21 slim namespace, holding its
        /// subfield a, so every record yields one title.
        /// </summary>
        const string Titles = "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform' xmlns:m='http://www.loc.gov/MARC21/slim'>"
            + "<xsl:template match='/'><titles><xsl:for-each select='//m:datafield[@tag=\"245\"]'><title><xsl:value-of select='m:subfield[@code=\"a\"]'/></title></xsl:for-each></titles></xsl:template></xsl:stylesheet>";

        /// <summary>
        /// Maps each book element to one MARCXML record: the id attribute becomes the 001 field and
        /// the element text becomes 245 $a. The default namespace makes the literal result elements
        /// MARC21 slim elements.
        /// </summary>
        const string BooksToMarcXml = "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform' xmlns='http://www.loc.gov/MARC21/slim'>"
            + "<xsl:template match='/'><collection><xsl:for-each select='//book'><record><leader>00000nam a2200000 a 4500</leader>"
            + "<controlfield tag='001'><xsl:value-of select='@id'/></controlfield><datafield tag='245' ind1='0' ind2='0'><subfield code='a'><xsl:value-of select='.'/></subfield></datafield>"
            + "</record></xsl:for-each></collection></xsl:template></xsl:stylesheet>";

        /// <summary>
        /// Two books, so each run over this document reports 2 records; the non-ASCII Ö checks that
        /// characters survive into 245 $a.
        /// </summary>
        const string Books = "<books><book id='b1'>Öne</book><book id='b2'>Two</book></books>";

        [Fact]
        public void MarcXmlWritesEveryRecordAsUtf8()
        {
            Assert.Contains("2 records have been processed", Run("-s", Write("in.mrc", Twain, Dupont), "-d", P("out.xml"), "-marcxml"));
            string xml = File.ReadAllText(P("out.xml"));
            Assert.Contains("<collection xmlns=\"http://www.loc.gov/MARC21/slim\">", xml);
            Assert.Contains("<datafield tag=\"100\" ind1=\"1\" ind2=\" \">", xml);
            // The expected text is "e" followed by the combining acute U+0301, so this checks that
            // exact decomposed sequence, not a precomposed é.
            Assert.Contains("<subfield code=\"a\">Cafe\u0301 society.</subfield>", xml);

            // With -encoding windows-1252 the expected output holds a precomposed é.
            Run("-s", Write("latin.mrc", Rec("24510‡aCaf\u00E9.")), "-d", P("latin.xml"), "-marcxml", "-encoding", "windows-1252");
            Assert.Contains(">Café.</subfield>", File.ReadAllText(P("latin.xml")));
        }

        [Fact]
        public void XmlMarcMakesRecordsBackThroughAnOptionalStylesheet()
        {
            string src = Write("in.mrc", Twain, Dupont);
            Run("-s", src, "-d", P("in.xml"), "-marcxml");
            Assert.Contains("2 records have been processed", Run("-s", P("in.xml"), "-d", P("marc8.mrc"), "-xmlmarc", "-marc8"));
            // The -marc8 output must equal the source file byte for byte.
            Assert.Equal(File.ReadAllBytes(src), File.ReadAllBytes(P("marc8.mrc")));

            // Identity copy, except that the text of controlfield 001 gets an "X" prefix.
            Text("x.xsl", "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform' xmlns:m='http://www.loc.gov/MARC21/slim'>"
                + "<xsl:template match='@*|node()'><xsl:copy><xsl:apply-templates select='@*|node()'/></xsl:copy></xsl:template>"
                + "<xsl:template match='m:controlfield[@tag=\"001\"]/text()'>X<xsl:value-of select='.'/></xsl:template></xsl:stylesheet>");
            Run("-s", P("in.xml"), "-d", P("x.mrc"), "-xmlmarc", "-mxslt", P("x.xsl"));
            string marc = Encoding.UTF8.GetString(File.ReadAllBytes(P("x.mrc")));
            // \x1E ends a MARC field, so this shows the 001 value 222 became X222.
            Assert.Contains("\x1EX222\x1E", marc);
            Assert.Contains("Cafe\u0301 society.", marc);
        }

        [Fact]
        public void MarcToXmlPassesTheMarcXmlThroughTheStylesheet()
        {
            Assert.Contains("2 records have been processed", Run("-s", Write("in.mrc", Twain, Third), "-d", P("out.xml"), "-marctoxml", "-xslt", Text("t.xsl", Titles)));
            // Checked with EndsWith so any prefix before the root is ignored; the xmlns:m
            // declaration is copied onto the literal result element because it is in scope in the
            // stylesheet.
            Assert.EndsWith("<titles xmlns:m=\"http://www.loc.gov/MARC21/slim\"><title>Life on the Mississippi /</title><title>Third record.</title></titles>", File.ReadAllText(P("out.xml")));
        }

        [Fact]
        public void XmlToMarcTurnsOtherXmlIntoRecords()
        {
            Assert.Contains("2 records have been processed", Run("-s", Text("books.xml", Books), "-d", P("out.mrc"), "-xmltomarc", "-xslt", Text("b.xsl", BooksToMarcXml)));
            // Converted to mnemonic text so fields can be checked as readable lines.
            Run("-s", P("out.mrc"), "-d", P("out.mrk"), "-break");
            Assert.Contains("=001  b1" + System.Environment.NewLine + "=245  00$aÖne", File.ReadAllText(P("out.mrk")));
        }

        [Fact]
        public void XmlWritesTheTransformedXml()
        {
            Run("-s", Write("in.mrc", Twain, Dupont, Third), "-d", P("in.xml"), "-marcxml");
            Assert.Contains("3 records have been processed", Run("-s", P("in.xml"), "-d", P("out.xml"), "-xml", "-xslt", Text("t.xsl", Titles)));
            Assert.Contains("<title>Third record.</title></titles>", File.ReadAllText(P("out.xml")));
            // Passing a MARC file where a stylesheet is expected must report error number 3.
            Assert.Contains("Error Number: 3", Run("-s", P("in.xml"), "-d", P("bad.xml"), "-xml", "-xslt", Write("in.mrc", Twain)));
        }

        [Fact]
        public void BatchFormsWriteOneOutputEachIntoProcessedFiles()
        {
            Directory.CreateDirectory(P("marc"));
            Write("marc/a.mrc", Twain);
            Write("marc/b.mrc", Dupont, Third);
            string marc = P("marc"), processed = P("marc/processed_files");
            // Each source file yields one output, written into a processed_files subdirectory of
            // the source directory.
            Assert.Contains("2 files have been generated", Run("-s", marc, "-marcxml", "-batch"));
            Assert.Contains("2 files have been generated", Run("-s", processed, "-xmlmarc", "-batch"));
            Assert.Equal(Dupont.Length + Third.Length + 2, File.ReadAllBytes(Path.Combine(processed, "processed_files", "b.mrc")).Length);

            // The -ext filter selects the two .mrc files, giving 1 + 2 = 3 records.
            Assert.Contains("3 records have been processed", Run("-s", marc, "-marctoxml", "-xslt", Text("t.xsl", Titles), "-ext", ".mrc", "-batch"));
            Assert.Contains("<title>Third record.</title>", File.ReadAllText(Path.Combine(processed, "b.xml")));

            Directory.CreateDirectory(P("books"));
            Text("books/one.xml", Books);
            Text("books/two.xml", Books);
            // Two files of two books each give 4 records.
            Assert.Contains("4 records have been processed", Run("-s", P("books"), "-xmltomarc", "-xslt", Text("b.xsl", BooksToMarcXml), "-batch"));
            // Sorted because Directory.GetFiles does not guarantee an order.
            Assert.Equal(new[] { "one.mrc", "two.mrc" }, Directory.GetFiles(P("books/processed_files")).Select(Path.GetFileName).OrderBy(f => f));
        }
    }
}
