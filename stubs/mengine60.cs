// Stand-in for the MARC engine library mengine60, which no registry serves: the members the
// console calls, breaking, making, converting, splitting and joining MARC files and turning them
// into and out of MARCXML, written from the console's calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Xsl;

namespace mengine60
{
    public class mengine60
    {
        public enum BATCH_FUNCTIONS { batchbreak, batchmake, batchxml }

        // When set, messages are gathered in COMOutput for the caller to print.
        public bool IsCOM;
        // When set, a malformed record is noted and the run goes on.
        public bool PanicDump;
        public string COMOutput = "";
        // When set, records that are not UTF-8 are read in this code page rather than MARC-8.
        public Encoding UserDefined_Encoding;

        void Message(string text)
        {
            if (IsCOM)
            {
                COMOutput += (COMOutput == "" ? "" : Environment.NewLine) + text;
            }
            else
            {
                Console.WriteLine(text);
            }
        }

        /// <summary>Reads the binary records of a file. A malformed record stops the reading with
        /// err 2, or with PanicDump becomes a note. Returns null with err 1 when the file can't be read.</summary>
        List<MarcRecord> Load(string sSource, out int err)
        {
            err = 0;
            if (!File.Exists(sSource))
            {
                err = 1;
                Message("Unable to read " + sSource);
                return null;
            }
            List<MarcRecord> records = new List<MarcRecord>();
            foreach (byte[] chunk in MarcRecord.Chunks(File.ReadAllBytes(sSource)))
            {
                List<string> problems = new List<string>();
                MarcRecord rec = MarcRecord.Parse(chunk, problems);
                if (problems.Count > 0)
                {
                    string note = "Record " + (records.Count + 1) + " is malformed: " + string.Join("; ", problems);
                    Message(note);
                    if (!PanicDump)
                    {
                        err = 2;
                        break;
                    }
                    rec = new MarcRecord { Note = note };
                }
                records.Add(rec);
            }
            return records;
        }

        List<MarcRecord> LoadMnemonic(string sSource, out int err)
        {
            err = File.Exists(sSource) ? 0 : 1;
            return err > 0 ? null : MarcRecord.ReadMnemonic(File.ReadAllBytes(sSource));
        }

        /// <summary>Breaks binary records into mnemonic text. enc 4 converts to UTF-8, 5 to MARC-8,
        /// 1 neither. Returns the number of records written.</summary>
        public int ReadMarc(ref string sSource, ref string sDest, out int err, int enc)
        {
            List<MarcRecord> records = Load(sSource, out err);
            if (records == null)
            {
                return 0;
            }
            using (FileStream o = File.Create(sDest))
            {
                foreach (MarcRecord rec in records)
                {
                    if (enc == 4 || enc == 5)
                    {
                        rec.Recode(enc == 4, UserDefined_Encoding);
                    }
                    rec.WriteMnemonic(o);
                }
            }
            return records.Count(r => r.Note == null);
        }

        /// <summary>Makes binary records from mnemonic text. enc 2 converts to UTF-8, 3 to MARC-8,
        /// 1 neither. Returns the number of records.</summary>
        public int ReadMnemonic(ref string sSource, ref string sDest, out int err, int enc = 1)
        {
            List<MarcRecord> records = LoadMnemonic(sSource, out err);
            if (records == null)
            {
                return 0;
            }
            Save(records, sDest, enc == 2, enc == 3);
            return records.Count;
        }

        void Save(List<MarcRecord> records, string sDest, bool toUtf8, bool toMarc8)
        {
            using (FileStream o = File.Create(sDest))
            {
                foreach (MarcRecord rec in records)
                {
                    if (toUtf8 || toMarc8)
                    {
                        rec.Recode(toUtf8, UserDefined_Encoding);
                    }
                    o.Write(rec.ToBinary());
                }
            }
        }

        /// <summary>Writes n records a file into the folder, making it when missing. Returns the
        /// number of files less one.</summary>
        public int Split_MARCFile(ref string sSource, ref string sFolder, int n)
        {
            if (!File.Exists(sSource))
            {
                return -1;
            }
            // The console's -d switch leaves an empty file where the folder is to be.
            if (File.Exists(sFolder) && new FileInfo(sFolder).Length == 0)
            {
                File.Delete(sFolder);
            }
            Directory.CreateDirectory(sFolder);
            List<byte[]> chunks = MarcRecord.Chunks(File.ReadAllBytes(sSource));
            n = Math.Max(1, n);
            int files = 0;
            for (; files * n < chunks.Count; files++)
            {
                string name = Path.Combine(sFolder, Path.GetFileNameWithoutExtension(sSource) + "_" + (files + 1).ToString("D4") + ".mrc");
                File.WriteAllBytes(name, chunks.Skip(files * n).Take(n).SelectMany(c => c).ToArray());
            }
            return files - 1;
        }

        /// <summary>Writes the records of each '|'-separated file in turn into sDest.</summary>
        public void Join_MARCFile(ref string sSources, ref string sDest)
        {
            using (FileStream o = File.Create(sDest))
            {
                foreach (string f in sSources.Split('|').Where(File.Exists))
                {
                    MarcRecord.Chunks(File.ReadAllBytes(f)).ForEach(c => o.Write(c));
                }
            }
        }

        public int BatchProcess(ref string sFolder, ref string sFilter, BATCH_FUNCTIONS function, out int err, bool b)
        {
            string none = null;
            return BatchProcess(ref sFolder, ref sFilter, ref none, function, out err, b);
        }

        /// <summary>Processes each file at the top of the folder whose name ends with one of the
        /// filter's ';'-separated endings into folder/processed_files: batchbreak to .mrk,
        /// batchmake to .mrc, batchxml to .xml, or, when called with a stylesheet argument, from
        /// MARCXML to .mrc. Returns the number of files written.</summary>
        public int BatchProcess(ref string sFolder, ref string sFilter, ref string sXSLT, BATCH_FUNCTIONS function, out int err, bool b)
        {
            err = 0;
            if (!Directory.Exists(sFolder))
            {
                err = 1;
                return 0;
            }
            string outFolder = Path.Combine(sFolder, "processed_files");
            Directory.CreateDirectory(outFolder);
            string[] endings = sFilter.Split(';');
            string ext = function == BATCH_FUNCTIONS.batchbreak ? ".mrk" : function == BATCH_FUNCTIONS.batchxml && sXSLT == null ? ".xml" : ".mrc";
            int files = 0;
            foreach (string f in Directory.GetFiles(sFolder).Where(f => endings.Any(e => f.ToLower().EndsWith(e.ToLower()))))
            {
                string src = f, dest = Path.Combine(outFolder, Path.GetFileNameWithoutExtension(f) + ext);
                int fileErr;
                if (function == BATCH_FUNCTIONS.batchbreak)
                {
                    ReadMarc(ref src, ref dest, out fileErr, 1);
                }
                else if (function == BATCH_FUNCTIONS.batchmake)
                {
                    ReadMnemonic(ref src, ref dest, out fileErr);
                }
                else if (sXSLT == null)
                {
                    ReadMARCXML(ref src, ref dest, b, out fileErr);
                }
                else
                {
                    ReadMARCXMLtoMARC(ref src, ref dest, ref sXSLT, b, out fileErr, 1);
                }
                if (fileErr > 0)
                {
                    err = fileErr;
                }
                else
                {
                    files++;
                }
            }
            return files;
        }

        /// <summary>Binary MARC to MARCXML, converting records that are not UTF-8.</summary>
        public int ReadMARCXML(ref string sSource, ref string sDest, bool b, out int err)
        {
            List<MarcRecord> records = Load(sSource, out err);
            if (records == null)
            {
                return 0;
            }
            using (XmlWriter w = XmlWriter.Create(sDest, new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) }))
            {
                w.WriteStartElement("collection", MarcRecord.MarcXmlNamespace);
                foreach (MarcRecord rec in records)
                {
                    rec.Recode(true, UserDefined_Encoding);
                    rec.WriteXml(w);
                }
                w.WriteEndElement();
            }
            return records.Count(r => r.Note == null);
        }

        /// <summary>Runs a stylesheet over a file. Returns 0, or 3 when the stylesheet or the
        /// source can't be read or isn't well-formed.</summary>
        int Transform(string sXSLT, string sSource, string sDest)
        {
            try
            {
                XslCompiledTransform t = new XslCompiledTransform();
                t.Load(sXSLT);
                t.Transform(sSource, sDest);
                return 0;
            }
            catch (Exception ex)
            {
                Message(ex.Message);
                return 3;
            }
        }

        /// <summary>The file to read next: the source itself without a stylesheet, else a
        /// temporary file holding the stylesheet's result.</summary>
        string Staged(string sXSLT, string sSource, out int err)
        {
            err = 0;
            if (string.IsNullOrEmpty(sXSLT))
            {
                return sSource;
            }
            string temp = Path.GetTempFileName();
            err = Transform(sXSLT, sSource, temp);
            return temp;
        }

        /// <summary>MARCXML (through the mxslt stylesheet first, when one is named) to binary
        /// records: UTF-8, or MARC-8 with enc 3. Returns the number of records.</summary>
        public int ReadMARCXMLtoMARC(ref string sSource, ref string sDest, ref string sMXSLT, bool b, out int err, int enc)
        {
            string xml = Staged(sMXSLT, sSource, out err);
            int count = 0;
            try
            {
                if (err == 0)
                {
                    List<MarcRecord> records = MarcRecord.ReadXml(XDocument.Load(xml));
                    Save(records, sDest, false, enc == 3);
                    count = records.Count;
                }
            }
            catch (Exception ex)
            {
                Message(ex.Message);
                err = 2;
            }
            finally
            {
                if (xml != sSource)
                {
                    File.Delete(xml);
                }
            }
            return count;
        }

        /// <summary>Binary MARC to MARCXML, then through the stylesheet into sDest.</summary>
        public int ReadMARCtoXML(ref string sSource, ref string sDest, ref string sXSLT, bool b, out int err)
        {
            string xml = string.IsNullOrEmpty(sXSLT) ? sDest : Path.GetTempFileName();
            int count = ReadMARCXML(ref sSource, ref xml, b, out err);
            if (xml != sDest)
            {
                if (err == 0)
                {
                    err = Transform(sXSLT, xml, sDest);
                }
                File.Delete(xml);
            }
            return count;
        }

        /// <summary>The stylesheet turns any XML into MARCXML, which then becomes binary records
        /// as in ReadMARCXMLtoMARC.</summary>
        public int ReadXMLtoMARC(ref string sSource, ref string sDest, ref string sXSLT, ref string sMXSLT, bool b, out int err, int enc)
        {
            string xml = Staged(sXSLT, sSource, out err);
            int count = err > 0 ? 0 : ReadMARCXMLtoMARC(ref xml, ref sDest, ref sMXSLT, b, out err, enc);
            if (xml != sSource)
            {
                File.Delete(xml);
            }
            return count;
        }

        /// <summary>Applies the stylesheet to sSource into sDest. Returns the number of elements
        /// directly under the result's document element.</summary>
        public int ReadXMLtoXML(ref string sSource, ref string sDest, ref string sXSLT, out int err)
        {
            err = Transform(sXSLT, sSource, sDest);
            try
            {
                return err > 0 ? 0 : XDocument.Load(sDest).Root.Elements().Count();
            }
            catch (XmlException)
            {
                return 0;
            }
        }
    }
}
