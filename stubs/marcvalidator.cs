// Stand-in for the marcvalidator library, which no registry serves: checks the structure of
// binary and mnemonic MARC files and checks records against a tab-separated rules file, written
// from the console's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using mengine60;

namespace marcvalidator
{
    public class Validator
    {
        /// <summary>Checks the structure of each binary record. Returns the report's path, and
        /// with clean also the file of records with errors and the file of those without.</summary>
        public string[] CheckFile(string sSource, bool clean)
        {
            StringBuilder report = new StringBuilder();
            List<byte[]> chunks = MarcRecord.Chunks(File.ReadAllBytes(sSource));
            List<byte> good = new List<byte>(), bad = new List<byte>();
            int errors = 0;
            for (int i = 0; i < chunks.Count; i++)
            {
                List<string> problems = new List<string>();
                MarcRecord.Parse(chunks[i], problems);
                problems.ForEach(p => report.AppendLine("Record " + (i + 1) + ": " + p));
                (problems.Count > 0 ? bad : good).AddRange(chunks[i]);
                errors += problems.Count > 0 ? 1 : 0;
            }
            report.AppendLine(chunks.Count + " records checked, " + errors + " with errors.");
            string sReport = Path.GetTempFileName();
            File.WriteAllText(sReport, report.ToString());
            if (!clean)
            {
                return new[] { sReport };
            }
            string sErrors = sSource + "_errors.mrc", sClean = sSource + "_clean.mrc";
            File.WriteAllBytes(sErrors, bad.ToArray());
            File.WriteAllBytes(sClean, good.ToArray());
            return new[] { sReport, sErrors, sClean };
        }

        /// <summary>Checks each mnemonic record's lines. Returns the log's path; with print also
        /// writes the records without errors to sSource_clean_rev.mrk and those with errors to
        /// sSource_errors_rev.mrk.</summary>
        public string ValidateMnemonic(string sSource, bool print)
        {
            StringBuilder log = new StringBuilder(), clean = new StringBuilder(), errors = new StringBuilder();
            List<List<string>> records = new List<List<string>>();
            List<string> current = null;
            foreach (string line in File.ReadAllLines(sSource))
            {
                if (line.Trim().Length == 0 || line.StartsWith("=LDR") || current == null)
                {
                    current = new List<string>();
                    records.Add(current);
                }
                if (line.Trim().Length > 0)
                {
                    current.Add(line);
                }
            }
            records.RemoveAll(r => r.Count == 0);
            int bad = 0;
            for (int i = 0; i < records.Count; i++)
            {
                List<string> problems = new List<string>();
                if (!records[i][0].StartsWith("=LDR"))
                {
                    problems.Add("the record has no leader");
                }
                foreach (string line in records[i])
                {
                    string tag = line.Length >= 4 ? line.Substring(1, 3) : "";
                    string data = line.Length > 6 ? line.Substring(6) : "";
                    if (line.Length < 6 || line[0] != '=' || line.Substring(4, 2) != "  ")
                    {
                        problems.Add("the line \"" + line + "\" is not =, a tag, two spaces and data");
                    }
                    else if (tag == "LDR" && data.Length != 24)
                    {
                        problems.Add("the leader has " + data.Length + " characters, not 24");
                    }
                    else if (tag != "LDR" && !tag.StartsWith("00") && (data.Length < 3 || data[2] != '$'))
                    {
                        problems.Add("field " + tag + " does not begin with two indicators and $");
                    }
                }
                problems.ForEach(p => log.AppendLine("Record " + (i + 1) + ": " + p));
                bad += problems.Count > 0 ? 1 : 0;
                (problems.Count > 0 ? errors : clean).AppendLine(string.Join(Environment.NewLine, records[i])).AppendLine();
            }
            log.AppendLine(records.Count + " records checked, " + bad + " with errors.");
            string sLog = Path.GetTempFileName();
            File.WriteAllText(sLog, log.ToString());
            if (print)
            {
                File.WriteAllText(sSource + "_clean_rev.mrk", clean.ToString());
                File.WriteAllText(sSource + "_errors_rev.mrk", errors.ToString());
            }
            return sLog;
        }

        class TagRule
        {
            public bool Repeatable;
            public string Ind1, Ind2;
            public Dictionary<char, bool> Subfields = new Dictionary<char, bool>();
        }

        /// <summary>Checks each record of sSource (binary when isMARC, else mnemonic) against the
        /// rules file. Returns the report's path; count becomes the number of problems.</summary>
        public string Validate_Tags(string sRules, string sSource, bool isMARC, ref int count)
        {
            Dictionary<string, TagRule> rules = new Dictionary<string, TagRule>();
            TagRule rule = null;
            foreach (string[] parts in File.ReadAllLines(sRules).Select(l => l.Split('\t')).Where(p => p.Length > 1))
            {
                string key = parts[0].Trim();
                if (key.Length == 3 && (parts[1] == "R" || parts[1] == "NR"))
                {
                    rules[key] = rule = new TagRule { Repeatable = parts[1] == "R" };
                }
                else if (rule != null && (key == "ind1" || key == "ind2"))
                {
                    string allowed = parts[1].Replace('\\', ' ');
                    rule.Ind1 = key == "ind1" ? allowed : rule.Ind1;
                    rule.Ind2 = key == "ind2" ? allowed : rule.Ind2;
                }
                else if (rule != null && key.Length == 1)
                {
                    rule.Subfields[key[0]] = parts[1] == "R";
                }
            }

            List<MarcRecord> records = isMARC
                ? MarcRecord.Chunks(File.ReadAllBytes(sSource)).Select(c => MarcRecord.Parse(c, new List<string>())).Where(r => r != null).ToList()
                : MarcRecord.ReadMnemonic(File.ReadAllBytes(sSource));
            StringBuilder report = new StringBuilder();
            int problems = 0;
            for (int i = 0; i < records.Count; i++)
            {
                Action<string> add = p => { report.AppendLine("Record " + (i + 1) + ": " + p); problems++; };
                foreach (IGrouping<string, MarcField> fields in records[i].Fields.GroupBy(f => f.Tag))
                {
                    if (!rules.TryGetValue(fields.Key, out TagRule r))
                    {
                        add("field " + fields.Key + " is not defined in the rules");
                        continue;
                    }
                    if (!r.Repeatable && fields.Count() > 1)
                    {
                        add("field " + fields.Key + " is not repeatable but occurs " + fields.Count() + " times");
                    }
                    foreach (MarcField f in fields.Where(f => !f.IsControl && f.Data.Length >= 2))
                    {
                        char ind1 = (char)f.Data[0], ind2 = (char)f.Data[1];
                        if (r.Ind1 != null && r.Ind1.IndexOf(ind1) < 0)
                        {
                            add("field " + f.Tag + ": first indicator '" + (ind1 == ' ' ? '\\' : ind1) + "' is not allowed");
                        }
                        if (r.Ind2 != null && r.Ind2.IndexOf(ind2) < 0)
                        {
                            add("field " + f.Tag + ": second indicator '" + (ind2 == ' ' ? '\\' : ind2) + "' is not allowed");
                        }
                        foreach (IGrouping<char, KeyValuePair<char, string>> codes in f.Subfields().GroupBy(s => s.Key))
                        {
                            if (!r.Subfields.TryGetValue(codes.Key, out bool repeatable))
                            {
                                add("field " + f.Tag + ": subfield $" + codes.Key + " is not defined in the rules");
                            }
                            else if (!repeatable && codes.Count() > 1)
                            {
                                add("field " + f.Tag + ": subfield $" + codes.Key + " is not repeatable but occurs " + codes.Count() + " times");
                            }
                        }
                    }
                }
            }
            report.AppendLine(records.Count + " records checked, " + problems + " problems found.");
            count = problems;
            string sReport = Path.GetTempFileName();
            File.WriteAllText(sReport, report.ToString());
            return sReport;
        }
    }
}
