// Stand-in code shared by the replacement libraries in stubs/: one MARC record held as bytes,
// read and written as ISO 2709 binary, mnemonic text and MARCXML, and its character set
// converted between MARC-8 and UTF-8 through Debian's libyaz5.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace mengine60
{
    internal class MarcField
    {
        public string Tag;
        // A control field's value, or a data field's two indicators and its subfields, without
        // the field terminator.
        public byte[] Data;

        public bool IsControl { get { return Tag.StartsWith("00"); } }

        /// <summary>Each subfield as its code and its value.</summary>
        public IEnumerable<KeyValuePair<char, string>> Subfields()
        {
            foreach (string s in Encoding.UTF8.GetString(Data).Split((char)MarcRecord.SubfieldDelimiter).Skip(1).Where(s => s.Length > 0))
            {
                yield return new KeyValuePair<char, string>(s[0], s.Substring(1));
            }
        }
    }

    internal class MarcRecord
    {
        public const byte SubfieldDelimiter = 0x1F, FieldTerminator = 0x1E, RecordTerminator = 0x1D;
        public const string MarcXmlNamespace = "http://www.loc.gov/MARC21/slim";

        public byte[] Leader = Encoding.ASCII.GetBytes("00000nam a2200000 a 4500");
        public List<MarcField> Fields = new List<MarcField>();
        // Set on a malformed record that is kept only as a note in the output.
        public string Note;

        public bool IsUtf8 { get { return Leader[9] == (byte)'a'; } }

        static string Ascii(byte[] b, int start, int length)
        {
            return Encoding.ASCII.GetString(b, start, Math.Min(length, Math.Max(0, b.Length - start)));
        }

        /// <summary>Splits a file into records at each record terminator, dropping the line breaks
        /// some files put between records.</summary>
        public static List<byte[]> Chunks(byte[] file)
        {
            List<byte[]> chunks = new List<byte[]>();
            int start = 0;
            for (int i = 0; i <= file.Length; i++)
            {
                if (i < file.Length && file[i] != RecordTerminator)
                {
                    continue;
                }
                while (start < i && (file[start] == '\r' || file[start] == '\n'))
                {
                    start++;
                }
                int end = Math.Min(i + 1, file.Length);
                if (end > start)
                {
                    chunks.Add(file[start..end]);
                }
                start = i + 1;
            }
            return chunks;
        }

        /// <summary>Reads one binary record, adding a line to problems for each way its structure
        /// is broken. Returns null when no directory can be found.</summary>
        public static MarcRecord Parse(byte[] r, List<string> problems)
        {
            if (r.Length < 26)
            {
                problems.Add("it is too short to hold a leader and a directory");
                return null;
            }
            MarcRecord rec = new MarcRecord { Leader = r[0..24] };
            if (!int.TryParse(Ascii(r, 0, 5), out int length) || length != r.Length)
            {
                problems.Add("the leader gives the length " + Ascii(r, 0, 5) + ", the record has " + r.Length + " bytes");
            }
            bool terminated = r[^1] == RecordTerminator;
            if (!terminated)
            {
                problems.Add("it does not end with the record terminator 0x1D");
            }
            int dirEnd = Array.IndexOf(r, FieldTerminator, 24);
            if (dirEnd < 0)
            {
                problems.Add("its directory does not end with 0x1E");
                return null;
            }
            if ((dirEnd - 24) % 12 != 0)
            {
                problems.Add("its directory is not a whole number of 12-byte entries");
            }
            if (!int.TryParse(Ascii(r, 12, 5), out int baseAddress) || baseAddress != dirEnd + 1)
            {
                problems.Add("the base address " + Ascii(r, 12, 5) + " is not 24 plus the directory's length (" + (dirEnd + 1) + ")");
            }
            int dataEnd = terminated ? r.Length - 1 : r.Length;
            for (int p = 24; p + 12 <= dirEnd; p += 12)
            {
                string tag = Ascii(r, p, 3);
                if (!int.TryParse(Ascii(r, p + 3, 4), out int fieldLength) || !int.TryParse(Ascii(r, p + 7, 5), out int fieldStart)
                    || fieldLength < 1 || fieldStart < 0 || dirEnd + 1 + fieldStart + fieldLength > dataEnd)
                {
                    problems.Add("the directory entry of field " + tag + " points outside the data");
                    continue;
                }
                int s = dirEnd + 1 + fieldStart;
                if (r[s + fieldLength - 1] != FieldTerminator)
                {
                    problems.Add("field " + tag + " does not end with 0x1E");
                }
                MarcField field = new MarcField { Tag = tag, Data = r[s..(s + fieldLength - 1)] };
                if (!field.IsControl && (field.Data.Length < 3 || field.Data[2] != SubfieldDelimiter))
                {
                    problems.Add("field " + tag + " does not begin with two indicators and a subfield delimiter");
                }
                rec.Fields.Add(field);
            }
            return rec;
        }

        /// <summary>The record as ISO 2709, with the leader's record length and base address set.</summary>
        public byte[] ToBinary()
        {
            MemoryStream directory = new MemoryStream(), data = new MemoryStream();
            foreach (MarcField f in Fields)
            {
                directory.Write(Encoding.ASCII.GetBytes(f.Tag.PadRight(3).Substring(0, 3) + (f.Data.Length + 1).ToString("D4") + data.Length.ToString("D5")));
                data.Write(f.Data);
                data.WriteByte(FieldTerminator);
            }
            int baseAddress = 24 + (int)directory.Length + 1;
            Encoding.ASCII.GetBytes((baseAddress + data.Length + 1).ToString("D5")).CopyTo(Leader, 0);
            Encoding.ASCII.GetBytes(baseAddress.ToString("D5")).CopyTo(Leader, 12);
            return Leader.Concat(directory.ToArray()).Append(FieldTerminator).Concat(data.ToArray()).Append(RecordTerminator).ToArray();
        }

        /// <summary>Writes the record as mnemonic text. '$', '{' and '}' in the data
        /// are written as {dollar}, {lcub} and {rcub}, and control bytes (and, in a record that is
        /// not UTF-8, every byte outside ASCII) as {xHH}.</summary>
        public void WriteMnemonic(Stream o)
        {
            if (Note != null)
            {
                o.Write(Encoding.UTF8.GetBytes(Note + Environment.NewLine + Environment.NewLine));
                return;
            }
            ToBinary();
            WriteLine(o, "LDR", Leader, 0);
            foreach (MarcField f in Fields)
            {
                int skip = 0;
                string tag = f.Tag;
                if (!f.IsControl)
                {
                    skip = Math.Min(2, f.Data.Length);
                    tag += Encoding.ASCII.GetString(f.Data, 0, skip).PadRight(2).Replace(' ', '\\');
                }
                WriteLine(o, tag, f.Data, skip);
            }
            o.Write(Encoding.ASCII.GetBytes(Environment.NewLine));
        }

        void WriteLine(Stream o, string tag, byte[] data, int from)
        {
            o.Write(Encoding.ASCII.GetBytes("=" + tag.Insert(3, "  ")));
            for (int i = from; i < data.Length; i++)
            {
                byte c = data[i];
                string escape = c == SubfieldDelimiter ? "$"
                    : c == '$' ? "{dollar}" : c == '{' ? "{lcub}" : c == '}' ? "{rcub}"
                    : c < 0x20 || c == 0x7F || (c >= 0x80 && !IsUtf8) ? "{x" + c.ToString("X2") + "}" : null;
                if (escape == null)
                {
                    o.WriteByte(c);
                }
                else
                {
                    o.Write(Encoding.ASCII.GetBytes(escape));
                }
            }
            o.Write(Encoding.ASCII.GetBytes(Environment.NewLine));
        }

        /// <summary>Reads mnemonic text: =LDR starts a record, each =TAG line adds a field, and
        /// lines that don't start with '=' are passed over.</summary>
        public static List<MarcRecord> ReadMnemonic(byte[] text)
        {
            List<MarcRecord> records = new List<MarcRecord>();
            MarcRecord rec = null;
            int start = 0;
            while (start < text.Length)
            {
                int end = Array.IndexOf(text, (byte)'\n', start);
                end = end < 0 ? text.Length : end;
                byte[] line = text[start..end];
                start = end + 1;
                if (line.Length > 0 && line[^1] == '\r')
                {
                    line = line[..^1];
                }
                if (line.Length < 4 || line[0] != '=')
                {
                    continue;
                }
                string tag = Encoding.ASCII.GetString(line, 1, 3);
                byte[] data = line.Length > 6 ? line[6..] : new byte[0];
                if (tag == "LDR")
                {
                    rec = new MarcRecord();
                    records.Add(rec);
                    byte[] leader = Unescape(data, 0);
                    Array.Copy(leader, rec.Leader, Math.Min(24, leader.Length));
                }
                else if (rec != null)
                {
                    MarcField f = new MarcField { Tag = tag };
                    if (f.IsControl)
                    {
                        f.Data = Unescape(data, 0);
                    }
                    else
                    {
                        byte[] indicators = Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(data.Take(2).ToArray()).PadRight(2).Replace('\\', ' '));
                        f.Data = indicators.Concat(Unescape(data, 2)).ToArray();
                    }
                    rec.Fields.Add(f);
                }
            }
            return records;
        }

        static byte[] Unescape(byte[] data, int from)
        {
            MemoryStream o = new MemoryStream();
            for (int i = from; i < data.Length; i++)
            {
                int close = data[i] == '{' ? Array.IndexOf(data, (byte)'}', i) : -1;
                string name = close > i ? Encoding.ASCII.GetString(data, i + 1, close - i - 1) : "";
                if (data[i] == '$')
                {
                    o.WriteByte(SubfieldDelimiter);
                    continue;
                }
                if (name == "dollar" || name == "lcub" || name == "rcub")
                {
                    o.WriteByte((byte)(name == "dollar" ? '$' : name == "lcub" ? '{' : '}'));
                }
                else if (name.Length == 3 && name[0] == 'x' && byte.TryParse(name.Substring(1), System.Globalization.NumberStyles.HexNumber, null, out byte b))
                {
                    o.WriteByte(b);
                }
                else
                {
                    o.WriteByte(data[i]);
                    continue;
                }
                i = close;
            }
            return o.ToArray();
        }

        /// <summary>Converts the record's data fields to UTF-8 (from MARC-8, or from the given code
        /// page) or to MARC-8, and sets leader/09 to match. A record already in the wanted
        /// character set is left as it is.</summary>
        public void Recode(bool toUtf8, Encoding codePage)
        {
            if (Note != null || IsUtf8 == toUtf8)
            {
                return;
            }
            foreach (MarcField f in Fields.Where(f => !f.IsControl && f.Data.Length > 2))
            {
                IEnumerable<byte[]> parts = Split(f.Data[2..]).Select(p =>
                    toUtf8 && codePage != null ? Encoding.UTF8.GetBytes(codePage.GetString(p))
                    : toUtf8 ? Marc8.Convert(p, "UTF-8", "MARC8") : Marc8.Convert(p, "MARC8", "UTF-8"));
                f.Data = f.Data[..2].Concat(parts.Aggregate((a, b) => a.Append(SubfieldDelimiter).Concat(b).ToArray())).ToArray();
            }
            Leader[9] = (byte)(toUtf8 ? 'a' : ' ');
        }

        static IEnumerable<byte[]> Split(byte[] data)
        {
            int start = 0;
            for (int i = 0; i <= data.Length; i++)
            {
                if (i == data.Length || data[i] == SubfieldDelimiter)
                {
                    yield return data[start..i];
                    start = i + 1;
                }
            }
        }

        /// <summary>Writes the record as a MARCXML record element; the record must be UTF-8.</summary>
        public void WriteXml(XmlWriter w)
        {
            if (Note != null)
            {
                w.WriteComment(Note);
                return;
            }
            ToBinary();
            w.WriteStartElement("record", MarcXmlNamespace);
            w.WriteElementString("leader", MarcXmlNamespace, Encoding.UTF8.GetString(Leader));
            foreach (MarcField f in Fields)
            {
                if (f.IsControl)
                {
                    w.WriteStartElement("controlfield", MarcXmlNamespace);
                    w.WriteAttributeString("tag", f.Tag);
                    w.WriteString(Encoding.UTF8.GetString(f.Data));
                    w.WriteEndElement();
                    continue;
                }
                string indicators = Encoding.ASCII.GetString(f.Data, 0, Math.Min(2, f.Data.Length)).PadRight(2);
                w.WriteStartElement("datafield", MarcXmlNamespace);
                w.WriteAttributeString("tag", f.Tag);
                w.WriteAttributeString("ind1", indicators.Substring(0, 1));
                w.WriteAttributeString("ind2", indicators.Substring(1, 1));
                foreach (KeyValuePair<char, string> s in f.Subfields())
                {
                    w.WriteStartElement("subfield", MarcXmlNamespace);
                    w.WriteAttributeString("code", s.Key.ToString());
                    w.WriteString(s.Value);
                    w.WriteEndElement();
                }
                w.WriteEndElement();
            }
            w.WriteEndElement();
        }

        /// <summary>Reads every MARCXML record element of a document as a UTF-8 record.</summary>
        public static List<MarcRecord> ReadXml(XDocument doc)
        {
            List<MarcRecord> records = new List<MarcRecord>();
            foreach (XElement r in doc.Descendants().Where(e => e.Name.LocalName == "record"))
            {
                MarcRecord rec = new MarcRecord();
                XElement leader = r.Elements().FirstOrDefault(e => e.Name.LocalName == "leader");
                if (leader != null)
                {
                    Array.Copy(Encoding.ASCII.GetBytes(leader.Value.PadRight(24)), rec.Leader, 24);
                }
                rec.Leader[9] = (byte)'a';
                foreach (XElement e in r.Elements())
                {
                    string tag = (string)e.Attribute("tag");
                    if (e.Name.LocalName == "controlfield")
                    {
                        rec.Fields.Add(new MarcField { Tag = tag, Data = Encoding.UTF8.GetBytes(e.Value) });
                    }
                    else if (e.Name.LocalName == "datafield")
                    {
                        string value = ((string)e.Attribute("ind1") ?? " ").PadRight(1).Substring(0, 1) + ((string)e.Attribute("ind2") ?? " ").PadRight(1).Substring(0, 1)
                            + string.Concat(e.Elements().Where(s => s.Name.LocalName == "subfield").Select(s => (char)SubfieldDelimiter + (string)s.Attribute("code") + s.Value));
                        rec.Fields.Add(new MarcField { Tag = tag, Data = Encoding.UTF8.GetBytes(value) });
                    }
                }
                records.Add(rec);
            }
            return records;
        }
    }

    /// <summary>MARC-8 and UTF-8 conversion, handed to Debian's libyaz5.</summary>
    internal static class Marc8
    {
        [DllImport("libyaz.so.5")]
        static extern IntPtr yaz_iconv_open(string tocode, string fromcode);

        [DllImport("libyaz.so.5")]
        static extern nuint yaz_iconv(IntPtr cd, ref IntPtr inbuf, ref nuint inbytesleft, ref IntPtr outbuf, ref nuint outbytesleft);

        [DllImport("libyaz.so.5", EntryPoint = "yaz_iconv")]
        static extern nuint yaz_iconv_flush(IntPtr cd, IntPtr inbuf, IntPtr inbytesleft, ref IntPtr outbuf, ref nuint outbytesleft);

        [DllImport("libyaz.so.5")]
        static extern int yaz_iconv_close(IntPtr cd);

        public static byte[] Convert(byte[] data, string to, string from)
        {
            IntPtr cd = yaz_iconv_open(to, from);
            int size = data.Length * 8 + 64;
            IntPtr inStart = Marshal.AllocHGlobal(data.Length + 1), outStart = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(data, 0, inStart, data.Length);
                IntPtr inPtr = inStart, outPtr = outStart;
                nuint inLeft = (nuint)data.Length, outLeft = (nuint)size;
                // A byte that the conversion can't map is passed over.
                while (inLeft > 0 && yaz_iconv(cd, ref inPtr, ref inLeft, ref outPtr, ref outLeft) == nuint.MaxValue)
                {
                    inPtr += 1;
                    inLeft -= 1;
                }
                yaz_iconv_flush(cd, IntPtr.Zero, IntPtr.Zero, ref outPtr, ref outLeft);
                byte[] result = new byte[(long)outPtr - (long)outStart];
                Marshal.Copy(outStart, result, 0, result.Length);
                return result;
            }
            finally
            {
                Marshal.FreeHGlobal(inStart);
                Marshal.FreeHGlobal(outStart);
                yaz_iconv_close(cd);
            }
        }
    }
}
