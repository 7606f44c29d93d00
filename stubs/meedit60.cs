// Stand-in for the linked-data editor library meedit60, which no registry serves. The online
// services it would ask are replaced by the lookup file linked_data.txt beside this assembly.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using mengine60;

namespace meedit60
{
    public delegate void ProcessedRecord(object sender, EventArgs e);

    public class meedit60
    {
        // Raised once for each record that BuildLinks reads.
        public event ProcessedRecord UpdateStatus;

        static readonly string[] NameTags = { "100", "110", "111", "130", "700", "710", "711", "730" };
        static readonly string[] SubjectTags = { "600", "610", "611", "630", "650", "651" };

        static string Label(string s)
        {
            return s.Trim().TrimEnd('.', ',', ':', ';', '/', ' ').ToLowerInvariant();
        }

        static string Heading(MarcField f, string codes, string separator)
        {
            return string.Join(separator, f.Subfields().Where(s => codes.IndexOf(s.Key) >= 0).Select(s => s.Value.Trim()));
        }

        /// <summary>Adds $0 links to the headings of the mnemonic records in sSource, and a 758 for
        /// a known work, as the settings ask; writes the records to sDest and returns sDest, or ""
        /// when sSource can't be read.</summary>
        public string BuildLinks(string sSource, string sDest, Hashtable settings)
        {
            if (!File.Exists(sSource))
            {
                return "";
            }
            List<string[]> known = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(typeof(meedit60).Assembly.Location), "linked_data.txt"))
                .Where(l => !l.StartsWith("#")).Select(l => l.Split('\t')).Where(p => p.Length == 3).ToList();
            Func<Func<string, bool>, string, string> lookup = (service, label) =>
                known.Where(p => service(p[0].ToLowerInvariant()) && Label(p[1]) == Label(label)).Select(p => p[2]).FirstOrDefault();
            string viaf = "viaf:" + ((settings["VIAFINDEX"] as string) ?? "").ToLowerInvariant();

            List<MarcRecord> records = MarcRecord.ReadMnemonic(File.ReadAllBytes(sSource));
            foreach (MarcRecord rec in records)
            {
                UpdateStatus?.Invoke(this, EventArgs.Empty);
                foreach (MarcField f in rec.Fields.ToList())
                {
                    List<string> uris = new List<string>();
                    if (NameTags.Contains(f.Tag))
                    {
                        string name = Heading(f, "abcdq", " ");
                        if (settings["LCID"] is true)
                        {
                            uris.Add(lookup(s => s == "names", name));
                        }
                        if (settings["VIAF"] is true)
                        {
                            uris.Add(lookup(s => viaf == "viaf:" ? s.StartsWith("viaf:") : s == viaf, name));
                        }
                    }
                    if (settings["AUTOSUBJECT"] is true && SubjectTags.Contains(f.Tag))
                    {
                        uris.Add(lookup(s => s == "subjects", Heading(f, "abxyzv", "--")));
                    }
                    if (settings["F3xx"] is true && (f.Tag == "336" || f.Tag == "337" || f.Tag == "338"))
                    {
                        uris.Add(lookup(s => s == "rda", Heading(f, "a", " ")));
                    }
                    foreach (string uri in uris.Where(u => u != null && !f.Subfields().Contains(new KeyValuePair<char, string>('0', u))))
                    {
                        f.Data = f.Data.Concat(Encoding.UTF8.GetBytes((char)MarcRecord.SubfieldDelimiter + "0" + uri)).ToArray();
                    }
                }
                if (settings["OCLCWORKID"] is true)
                {
                    AddWork(rec, lookup(s => s == "works", OclcNumber(rec, settings["OCLCFIELD"] as string)));
                }
            }
            using (FileStream o = File.Create(sDest))
            {
                records.ForEach(r => r.WriteMnemonic(o));
            }
            return sDest;
        }

        /// <summary>The OCLC number: 001's digits, or the 035 $a that starts with (OCoLC).</summary>
        static string OclcNumber(MarcRecord rec, string field)
        {
            if (field == "001")
            {
                MarcField f = rec.Fields.FirstOrDefault(x => x.Tag == "001");
                return f == null ? "" : new string(Encoding.UTF8.GetString(f.Data).Where(char.IsDigit).ToArray());
            }
            return rec.Fields.Where(x => x.Tag == field).SelectMany(x => x.Subfields())
                .Where(s => s.Key == 'a' && s.Value.StartsWith("(OCoLC)")).Select(s => s.Value.Substring(7).Trim()).FirstOrDefault() ?? "";
        }

        static void AddWork(MarcRecord rec, string uri)
        {
            if (uri == null || rec.Fields.Any(x => x.Tag == "758" && x.Subfields().Contains(new KeyValuePair<char, string>('1', uri))))
            {
                return;
            }
            int at = rec.Fields.FindLastIndex(x => string.CompareOrdinal(x.Tag, "758") <= 0) + 1;
            rec.Fields.Insert(at, new MarcField { Tag = "758", Data = Encoding.UTF8.GetBytes("  " + (char)MarcRecord.SubfieldDelimiter + "1" + uri) });
        }
    }
}
