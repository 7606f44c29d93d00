/*
 * Tests of the validate, build-links and task jobs, run through ConsoleTest.Run against records
 * made with Rec or mnemonic text written in place. Validation is checked three ways: the structure
 * of binary records, the structure of mnemonic text, and a tab-separated rules file. For the rules
 * file, the binary and mnemonic forms of one record must give the same report. The link and task
 * tests check the destination files, breaking binary output back to mnemonic text where needed.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace cmarcedit.Tests
{
    public class ValidateJobs : ConsoleTest
    {
        [Fact]
        public void StructureReportNamesTheDamagedRecordsAndCleanSplitsThem()
        {
            // noIndicators has the data "10Title": two characters, but no subfield delimiter after
            // them.
            byte[] badLength = (byte[])Third.Clone(), noIndicators = Rec("24510Title");
            badLength[2] = (byte)'9';
            // No -d is given, so the clean and error files are named after the source.
            string output = Run("-s", Write("in.mrc", Twain, badLength, Dupont, noIndicators), "-validate", "-clean");
            // 00972 comes from setting the third leader digit of Third's real length 00072.
            Assert.Contains("Record 2: the leader gives the length 00972", output);
            Assert.Contains("Record 4: field 245 does not begin with two indicators", output);
            Assert.Contains("4 records checked, 2 with errors.", output);
            // Records with errors go whole to _errors.mrc and the others whole to _clean.mrc, byte
            // for byte.
            Assert.Contains("Cleaned File: " + P("in.mrc_clean.mrc"), output);
            Assert.Equal(Twain.Concat(Dupont), File.ReadAllBytes(P("in.mrc_clean.mrc")));
            Assert.Equal(badLength.Concat(noIndicators), File.ReadAllBytes(P("in.mrc_errors.mrc")));
        }

        [Fact]
        public void MnemonicReportAndCleanFiles()
        {
            // Record 2 has a 245 line with one space after the tag and a 650 whose data has no '$'
            // after its indicators. Record 3's leader is "short", only 5 characters.
            string src = Text("in.mrk", "=LDR  00072nam  2200049 a 4500\n=001  1\n=245  00$aGood.\n\n"
                + "=LDR  00072nam  2200049 a 4500\n=245 00$aOne space.\n=650  0No delimiter\n\n=LDR  short\n");
            string output = Run("-s", src, "-validate", "-clean");
            Assert.Contains("Record 2: the line \"=245 00$aOne space.\" is not =, a tag, two spaces and data", output);
            Assert.Contains("Record 2: field 650 does not begin with two indicators and $", output);
            Assert.Contains("Record 3: the leader has 5 characters, not 24", output);
            Assert.Contains("3 records checked, 2 with errors.", output);
            Assert.Contains("=245  00$aGood.", File.ReadAllText(src + "_clean_rev.mrk"));
            // A record with any error is left out of the clean file entirely, good lines included.
            Assert.DoesNotContain("One space", File.ReadAllText(src + "_clean_rev.mrk"));
            Assert.Contains("=650  0No delimiter", File.ReadAllText(src + "_errors_rev.mrk"));
        }

        [Fact]
        public void RulesReportListsEachBrokenRule()
        {
            // A tag line is tag, NR or R, and a name. The ind1/ind2 lines list the characters
            // allowed, where a backslash is the blank. The subfield lines follow their tag.
            string rules = Text("rules.txt", "001\tNR\tControl number\n100\tNR\tName\nind1\t013\nind2\t\\\na\tNR\tName\n"
                + "245\tNR\tTitle\nind1\t01\nind2\t0123456789\na\tNR\tTitle\nc\tNR\tResponsibility\n");
            // The record breaks five rules: 001 occurs twice; 100 has first indicator '2'; 100
            // repeats $a; 100 has an undefined $d; and 500 has no rule. Its blank second indicator
            // and the 245 pass.
            string src = Write("in.mrc", Rec("001x", "001y", "1002 ‡aA‡aB‡dC", "24510‡aT", "500  ‡aNote"));
            Assert.Contains("Report has been saved to: " + P("report.txt"), Run("-s", src, "-d", P("report.txt"), "-validate", "-rules", rules));
            string report = File.ReadAllText(P("report.txt"));
            Assert.Contains("Record 1: field 001 is not repeatable but occurs 2 times", report);
            Assert.Contains("Record 1: field 100: first indicator '2' is not allowed", report);
            Assert.Contains("Record 1: field 100: subfield $a is not repeatable but occurs 2 times", report);
            Assert.Contains("Record 1: field 100: subfield $d is not defined in the rules", report);
            Assert.Contains("Record 1: field 500 is not defined in the rules", report);
            Assert.Contains("1 records checked, 5 problems found.", report);

            Run("-s", src, "-d", P("in.mrk"), "-break");
            // The same record as mnemonic text must give a report identical to the binary one.
            Run("-s", P("in.mrk"), "-d", P("report2.txt"), "-validate", "-rules", rules);
            Assert.Equal(report, File.ReadAllText(P("report2.txt")));
        }
    }

    public class LinkAndTaskJobs : ConsoleTest
    {
        [Fact]
        public void BuildLinksAddsKnownUrisToMnemonicRecords()
        {
            Run("-s", Write("in.mrc", Twain, Dupont), "-d", P("in.mrk"), "-break", "-utf8");
            string output = Run("-s", P("in.mrk"), "-d", P("out.mrk"), "-buildlinks", "-options", "lcid,viaf:lc,autodetect,3xx,oclcworkid:035");
            Assert.Contains("Processing Record #: 2...Please Wait.", output);
            Assert.Contains("Linked Data Process has been completed.", output);
            string text = File.ReadAllText(P("out.mrk"));
            // LC and VIAF URIs are added as $0 after the existing subfields, in that order.
            Assert.Contains("$d1835-1910.$0http://id.loc.gov/authorities/names/n79021164$0http://viaf.org/viaf/50566653", text);
            Assert.Contains("$xDescription and travel.$0http://id.loc.gov/authorities/subjects/", text);
            Assert.Contains("$2rdacontent$0http://id.loc.gov/vocabulary/contentTypes/txt", text);
            // The work URI is added in a new 758 with blank indicators, using the number from the
            // 035 prefix (OCoLC).
            Assert.Contains("=758  \\\\$1http://worldcat.org/entity/work/id/1111111", text);
            Assert.Contains("=100  1\\$aDupont, Rene\u0301." + Environment.NewLine, text);

            // Running again with other options on the output must change nothing, so links already
            // present are not added twice.
            Run("-s", P("out.mrk"), "-d", P("again.mrk"), "-buildlinks", "-options", "viaf:all,oclcworkid");
            Assert.Equal(text, File.ReadAllText(P("again.mrk")));
        }

        [Fact]
        public void BuildLinksOnABinarySourceWritesBinaryOrMnemonic()
        {
            string src = Write("in.mrc", Twain);
            Assert.Contains("Linked Data Process has been completed.", Run("-s", src, "-d", P("out.mrc"), "-buildlinks", "-options", "lcid"));
            // The .mrc destination gets binary output, with 0x1F before the subfield code and 0x1E
            // ending the field.
            Assert.Contains("\x1F" + "0http://id.loc.gov/authorities/names/n79021164\x1E", File.ReadAllText(P("out.mrc")));
            Run("-s", src, "-d", P("out.mrk"), "-buildlinks", "-options", "lcid");
            Assert.Contains("$0http://id.loc.gov/authorities/names/n79021164", File.ReadAllText(P("out.mrk")));
        }

        [Fact]
        public void TaskRunsTheTaskFileThroughTheHostProgram()
        {
            string cwd = Environment.CurrentDirectory;
            // The working directory is process-wide, so it is restored in finally for the tests
            // that follow.
            Environment.CurrentDirectory = AppContext.BaseDirectory;
            try
            {
                string task = Text("task.txt", "Mississippi\tMissouri\nrecord\tentry\n");
                string output = Run("-s", Write("in.mrc", Twain, Third), "-d", P("out.mrc"), "-task", task);
                // 2 records are counted from =LDR lines. The replacements are Mississippi in 245
                // and in 650, and "record" in Third's 245, for 3 in all.
                Assert.Contains("2 records read, 3 replacements made.", output);
                Run("-s", P("out.mrc"), "-d", P("out.mrk"), "-break");
                string text = File.ReadAllText(P("out.mrk"));
                Assert.Contains("=245  10$aLife on the Missouri /", text);
                Assert.Contains("=245  00$aThird entry.", text);

                // The host program writes this refusal to the report when the task file is
                // missing, and the console output contains it.
                Assert.Contains("none.txt cannot be read. No task was run.", Run("-s", P("out.mrk"), "-d", P("x.mrk"), "-task", P("none.txt")));
            }
            finally
            {
                Environment.CurrentDirectory = cwd;
            }
        }
    }
}
