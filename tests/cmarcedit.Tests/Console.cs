/*
 * Tests that run the console's Main in-process, with binary records built byte by byte, and cover
 * interactive start, break, make, character conversion, split, join, batch and the argument
 * checks. ConsoleTest gives each test a temporary folder of its own, builds records with Rec, and
 * Run swaps standard input and output around a reflective call to Main so the printed messages can
 * be asserted. A test sets Stdin before Run when the program is to read answers. Parallel runs are
 * turned off because Run replaces the process-wide console streams and one test changes the
 * working directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace cmarcedit.Tests
{
    /// <summary>Runs the program's Main as it is started, in a folder of its own.</summary>
    public abstract class ConsoleTest : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets a fresh folder under the
        /// system temp path.
        /// </summary>
        protected readonly string Dir = Directory.CreateTempSubdirectory("cmarcedit").FullName;

        /// <summary>
        /// The delete is recursive because jobs such as split and batch leave subfolders inside
        /// Dir.
        /// </summary>
        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }

        protected string P(string name)
        {
            return Path.Combine(Dir, name);
        }

        // What the program reads from standard input.
        protected string Stdin = "";

        /// <summary>
        /// Runs Main with the given arguments and returns what it printed. Stdin must be set first
        /// when the program is to read answers. An exception from Main reaches the caller wrapped
        /// by Invoke, and captured output is then lost.
        /// </summary>
        protected string Run(params string[] args)
        {
            // Main is non-public and static, so it is found by reflection on the loaded cmarcedit
            // assembly rather than called directly.
            MethodInfo main = Assembly.Load("cmarcedit").GetType("cmarcedit.MarcEditConsole").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            TextWriter output = Console.Out;
            TextReader stdin = Console.In;
            StringWriter captured = new StringWriter();
            // Console.Out and Console.In are process-wide, which is why parallel tests would mix
            // their output.
            Console.SetOut(captured);
            Console.SetIn(new StringReader(Stdin));
            try
            {
                main.Invoke(null, new object[] { args });
            }
            finally
            {
                // Restoring in finally keeps a failing run from leaving the console redirected for
                // the tests after it.
                Console.SetOut(output);
                Console.SetIn(stdin);
            }
            return captured.ToString();
        }

        /// <summary>A binary record: each field is its tag and data, '‡' standing for the subfield
        /// delimiter; characters are written as single bytes, so "\u00E2e" is MARC-8 e acute.</summary>
        protected static byte[] Rec(params string[] fields)
        {
            // Builds the directory and data together. Each directory entry is a 3-character tag, a
            // 4-digit field length and a 5-digit start offset within data, which is 12 characters.
            string directory = "", data = "";
            foreach (string f in fields)
            {
                // The field terminator 0x1E is counted in the field's length. Lengths are counted
                // in characters, which equal bytes because Latin1 writes each character up to
                // U+00FF as one byte.
                string value = f.Substring(3).Replace('‡', '\x1F') + "\x1E";
                directory += f.Substring(0, 3) + value.Length.ToString("D4") + data.Length.ToString("D5");
                data += value;
            }
            // The base address is the 24-character leader, then the directory, then 1 for the
            // directory's terminator. For Third: two entries give 24 characters, so the base is
            // 49.
            int baseAddress = 24 + directory.Length + 1;
            // The record length adds 1 for the record terminator 0x1D. For Third the data is 4 +
            // 18 = 22 characters, so the length is 49 + 22 + 1 = 72 ("00072"). Leader position 9
            // is left blank, which MARC 21 reads as MARC-8.
            string leader = (baseAddress + data.Length + 1).ToString("D5") + "nam  22" + baseAddress.ToString("D5") + " a 4500";
            return Encoding.Latin1.GetBytes(leader + directory + "\x1E" + data + "\x1D");
        }

        /// <summary>
        /// Twain has a '$' in 245 to test the {dollar} escape, an OCLC number in 001 and 035 for
        /// the work link, and 100, 336 and 650 fields for build-links.
        /// </summary>
        protected static readonly byte[] Twain = Rec("001ocm1111111", "035  ‡a(OCoLC)1111111", "1001 ‡aTwain, Mark,‡d1835-1910.",
            "24510‡aLife on the Mississippi /‡cPrice $5", "336  ‡atext‡2rdacontent", "650 0‡aMississippi River‡xDescription and travel.");
        /// <summary>
        /// Dupont carries the MARC-8 combining acute 0xE2 before the 'e' it marks, to test
        /// character conversion.
        /// </summary>
        protected static readonly byte[] Dupont = Rec("001222", "1001 ‡aDupont, Ren\u00E2e.", "24510‡aCaf\u00E2e society.");
        protected static readonly byte[] Third = Rec("001333", "24500‡aThird record.");

        /// <summary>
        /// Writes the records back to back, exactly as a MARC file, and returns the full path.
        /// </summary>
        protected string Write(string name, params byte[][] records)
        {
            File.WriteAllBytes(P(name), records.SelectMany(r => r).ToArray());
            return P(name);
        }

        protected string Text(string name, string text)
        {
            File.WriteAllText(P(name), text);
            return P(name);
        }
    }

    public class ConsoleJobs : ConsoleTest
    {
        [Fact]
        public void HelpListsTheSwitchesAndRunsNothing()
        {
            // -help comes before -break, and the run must print help without starting the break.
            string output = Run("-help", "-break");
            Assert.Contains("-buildlinks:", output);
            Assert.DoesNotContain("Beginning Process", output);
        }

        [Fact]
        public void InteractiveStartAsksAgainForAnUnknownOperationThenBreaks()
        {
            string src = Write("in.mrc", Twain, Third);
            // Answers in order: source, destination, an unknown operation that must be asked
            // again, then "break".
            Stdin = src + "\n" + P("out.mrk") + "\nconvert\nbreak\n";
            string output = Run();
            Assert.Contains("You must enter \"make\" or \"break\"", output);
            Assert.Contains("2 records have been processed", output);
            Assert.Contains("=245  00$aThird record.", File.ReadAllText(P("out.mrk")));
        }

        [Fact]
        public void BreakWritesMnemonicTextWithEscapes()
        {
            string output = Run("-s", Write("in.mrc", Twain, Dupont), "-d", P("out.mrk"), "-break");
            string text = File.ReadAllText(P("out.mrk"));
            Assert.Contains("2 records have been processed", output);
            Assert.Contains("=LDR  00", text);
            Assert.Contains("=001  ocm1111111", text);
            // A blank indicator is written as a single backslash, and subfield delimiters become
            // '$'.
            Assert.Contains("=100  1\\$aTwain, Mark,$d1835-1910.", text);
            // A literal '$' in the data is escaped as {dollar} so it can't be read as a delimiter.
            Assert.Contains("$cPrice {dollar}5", text);
            // Without -utf8 the MARC-8 byte 0xE2 is kept and shown as {xE2}.
            Assert.Contains("$aCaf{xE2}e society.", text);
        }

        [Fact]
        public void BreakConvertsToUtf8FromMarc8OrACodePage()
        {
            Run("-s", Write("in.mrc", Dupont), "-d", P("out.mrk"), "-break", "-utf8");
            Assert.Contains("$aCafe\u0301 society.", File.ReadAllText(P("out.mrk")));
            // After conversion, leader position 9 reads 'a', which MARC 21 uses to mark
            // UCS/Unicode.
            Assert.Contains("nam a22", File.ReadAllText(P("out.mrk")));

            // With -encoding, bytes 0xE9 and 0xE8 are read in windows-1252 as é and è, not as
            // MARC-8.
            Run("-s", Write("latin.mrc", Rec("24510‡aCaf\u00E9 cr\u00E8me.")), "-d", P("latin.mrk"), "-break", "-encoding", "windows-1252", "-utf8");
            Assert.Contains("$aCafé crème.", File.ReadAllText(P("latin.mrk")));
        }

        [Fact]
        public void BreakStopsAtAMalformedRecordUnlessPanicDumpIsSet()
        {
            byte[] damaged = (byte[])Third.Clone();
            // Changing the third leader digit turns Third's length 00072 into 00972, which no
            // longer matches its bytes.
            damaged[2] = (byte)'9';
            string src = Write("in.mrc", Twain, damaged, Dupont);

            // Without -pd, reading stops at record 2 with error 2.
            Assert.Contains("Error Number: 2", Run("-s", src, "-d", P("out.mrk"), "-break"));

            // With -pd the damaged record is written as a note and Dupont is still read. Only the
            // two good records are counted.
            string output = Run("-s", src, "-d", P("out.mrk"), "-break", "-pd");
            Assert.Contains("Record 2 is malformed", output);
            Assert.Contains("2 records have been processed", output);
            Assert.Contains("Record 2 is malformed", File.ReadAllText(P("out.mrk")));
            Assert.Contains("=001  222", File.ReadAllText(P("out.mrk")));
        }

        [Fact]
        public void MakeGivesBackTheBrokenBytesAndConvertsCharacterSets()
        {
            // Break then make must give back the original bytes exactly, terminators and directory
            // included.
            byte[] original = File.ReadAllBytes(Write("in.mrc", Twain, Dupont, Third));
            Run("-s", P("in.mrc"), "-d", P("out.mrk"), "-break");
            Assert.Contains("3 records have been processed", Run("-s", P("out.mrk"), "-d", P("back.mrc"), "-make"));
            Assert.Equal(original, File.ReadAllBytes(P("back.mrc")));

            Run("-s", P("out.mrk"), "-d", P("utf8.mrc"), "-make", "-utf8");
            string utf8 = Encoding.UTF8.GetString(File.ReadAllBytes(P("utf8.mrc")));
            Assert.Contains("Cafe\u0301 society.", utf8);
            Run("-s", P("utf8.mrc"), "-d", P("utf8.mrk"), "-break");
            // MARC-8 to UTF-8 and back must also give back the original bytes for these records.
            Run("-s", P("utf8.mrk"), "-d", P("marc8.mrc"), "-make", "-marc8");
            Assert.Equal(original, File.ReadAllBytes(P("marc8.mrc")));
        }

        [Fact]
        public void CharacterConvertsBinaryAndMnemonicSources()
        {
            byte[] marc8 = Dupont.Concat(Twain).ToArray();
            string src = Write("in.mrc", Dupont, Twain);
            // A source that can't be opened for writing, even by root.
            Process.Start("chattr", new[] { "+i", src }).WaitForExit();
            try
            {
                Assert.Contains("Records have been processed.", Run("-s", src, "-d", P("utf8.mrc"), "-character", "-utf8"));
                Assert.Contains("Cafe\u0301", Encoding.UTF8.GetString(File.ReadAllBytes(P("utf8.mrc"))));
                Run("-s", src, "-d", P("raw.mrc"), "-character", "-raw");
                Assert.Equal(marc8, File.ReadAllBytes(P("raw.mrc")));
            }
            finally
            {
                // The flag is removed in finally, because Dispose could not delete the folder
                // while the file stays immutable.
                Process.Start("chattr", new[] { "-i", src }).WaitForExit();
            }
            byte[] utf8 = File.ReadAllBytes(P("utf8.mrc"));
            Run("-s", P("utf8.mrc"), "-d", P("marc8.mrc"), "-character", "-marc8");
            Assert.Equal(marc8, File.ReadAllBytes(P("marc8.mrc")));

            // The same conversions from a mnemonic source must give the same bytes as from the
            // binary one.
            Run("-s", src, "-d", P("in.mrk"), "-break");
            Run("-s", P("in.mrk"), "-d", P("utf8.mrc"), "-character", "-utf8");
            Assert.Equal(utf8, File.ReadAllBytes(P("utf8.mrc")));
            Run("-s", P("in.mrk"), "-d", P("raw.mrc"), "-character", "-raw");
            Assert.Equal(marc8, File.ReadAllBytes(P("raw.mrc")));
            Run("-s", P("utf8.mrc"), "-d", P("utf8.mrk"), "-break");
            Run("-s", P("utf8.mrk"), "-d", P("marc8.mrc"), "-character", "-marc8");
            Assert.Equal(marc8, File.ReadAllBytes(P("marc8.mrc")));
        }

        [Fact]
        public void SplitWritesFilesOfNRecords()
        {
            // Five records at 2 a file give 3 files holding 2, 2 and 1 records.
            string output = Run("-s", Write("in.mrc", Twain, Dupont, Third, Twain, Dupont), "-d", P("parts"), "-split", "-records", "2");
            Assert.Contains("3 files have been generated", output);
            // The files are numbered with 4 zero-padded digits, so name order is record order and
            // files[2] holds only the fifth record.
            string[] files = Directory.GetFiles(P("parts")).OrderBy(f => f).ToArray();
            Assert.Equal(3, files.Length);
            Assert.Equal(Twain.Concat(Dupont), File.ReadAllBytes(files[0]));
            Assert.Equal(Dupont, File.ReadAllBytes(files[2]));
        }

        [Fact]
        public void JoinWritesTheRecordsOfEachFileInTurn()
        {
            // The sources are given as one ';'-separated argument, and the result is their records
            // in the order listed.
            Run("-s", Write("a.mrc", Twain, Dupont) + ";" + Write("b.mrc", Third), "-d", P("out.mrc"), "-join");
            Assert.Equal(Twain.Concat(Dupont).Concat(Third), File.ReadAllBytes(P("out.mrc")));
        }

        [Fact]
        public void BatchBreaksAndMakesTheMatchingFilesOfAFolder()
        {
            Directory.CreateDirectory(P("in"));
            Write("in/a.mrc", Twain);
            Write("in/b.dat", Dupont, Third);
            Text("in/notes.txt", "not a record");
            // Only files whose names end with an extension in the ';' list are processed, so
            // notes.txt is skipped. Output goes to in/processed_files with the .mrk extension.
            Assert.Contains("2 files have been generated", Run("-s", P("in"), "-ext", ".mrc;.dat", "-break", "-batch"));
            string processed = P("in/processed_files");
            Assert.Equal(new[] { "a.mrk", "b.mrk" }, Directory.GetFiles(processed).Select(Path.GetFileName).OrderBy(f => f));

            // No -ext is given here. The make output lands in a processed_files folder nested
            // inside the one being read.
            Assert.Contains("2 files have been generated", Run("-s", processed, "-make", "-batch"));
            Assert.Equal(Dupont.Concat(Third), File.ReadAllBytes(Path.Combine(processed, "processed_files", "b.mrc")));
        }

        [Fact]
        public void ConsoleRefusesWhatItChecks()
        {
            string src = Write("in.mrc", Twain);
            Assert.Contains("Source File does not exist...Stopping.", Run("-s", P("none.mrc"), "-validate"));
            Assert.Contains("Rules file cannot be left blank....Stopping.", Run("-s", src, "-d", P("r.txt"), "-validate", "-rules", P("none.txt")));
            Assert.Contains("Source file doesn't appear to exist.", Run("-s", P("none.mrc"), "-d", P("out.mrk"), "-buildlinks", "-options", "lcid"));
            Assert.Contains("You must define linking options.", Run("-s", src, "-d", P("out.mrk"), "-buildlinks"));
            // x.mrc is never written, so this message doesn't depend on the file existing.
            Assert.Contains("The Source file and Destination file cannot be identical.", Run("-s", P("x.mrc"), "-d", P("x.mrc"), "-character"));
            Assert.Contains("Provided encoding: nosuch is not valid.", Run("-s", src, "-d", P("out.mrk"), "-break", "-encoding", "nosuch", "-utf8"));
            Assert.Contains("was unable to be located.  Stopping.", Run("-s", src, "-d", P("out.xml"), "-marctoxml", "-xslt", P("none.xsl")));
            Assert.Contains("was unable to be located.  Stopping.", Run("-s", src, "-d", P("out.mrc"), "-xmlmarc", "-mxslt", P("none.xsl")));
        }
    }
}
