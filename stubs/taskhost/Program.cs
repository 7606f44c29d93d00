// Stand-in for the host program that the console's -task switch starts, which is not rebuilt:
// called as /task TASKFILE SOURCE DEST REPORT, it applies the task file's find<TAB>replace lines
// as plain text to every field line of each record, in the file's order, and writes a report.
using System;
using System.IO;
using System.Linq;

namespace taskhost
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 5 || args[0] != "/task")
            {
                Console.WriteLine("Usage: /task TASKFILE SOURCE DEST REPORT");
                return 2;
            }
            string sTask = args[1], sSource = args[2], sDest = args[3], sReport = args[4];
            foreach (string f in new[] { sTask, sSource }.Where(f => !File.Exists(f)))
            {
                File.WriteAllText(sReport, "The file " + f + " cannot be read. No task was run.");
                return 1;
            }
            string[][] edits = File.ReadAllLines(sTask).Select(l => (l + "\t").Split('\t')).Where(e => e[0].Length > 0).ToArray();
            mengine60.mengine60 engine = new mengine60.mengine60();
            bool binary = File.ReadAllBytes(sSource).Take(5).Count(b => b >= '0' && b <= '9') == 5;
            string text = sSource;
            if (binary)
            {
                text = Path.GetTempFileName();
                engine.ReadMarc(ref sSource, ref text, out _, 1);
            }
            string[] lines = File.ReadAllLines(text);
            int replaced = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                if (!lines[i].StartsWith("=") || lines[i].StartsWith("=LDR"))
                {
                    continue;
                }
                foreach (string[] edit in edits)
                {
                    replaced += (lines[i].Length - lines[i].Replace(edit[0], "").Length) / edit[0].Length;
                    lines[i] = lines[i].Replace(edit[0], edit[1]);
                }
            }
            File.WriteAllLines(binary ? text : sDest, lines);
            if (binary)
            {
                engine.ReadMnemonic(ref text, ref sDest, out _);
                File.Delete(text);
            }
            File.WriteAllText(sReport, lines.Count(l => l.StartsWith("=LDR")) + " records read, " + replaced + " replacements made.");
            return 0;
        }
    }
}
