// Stand-in code, not a real library: reads and writes the plain text drawing format that the
// ACadSharp and ZwCAD stand-ins of this folder use in place of DWG (README). Compiled into both.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace StubDrawing
{
    internal static class PlainDrawing
    {
        static readonly string[] TextKinds = { "TEXT", "MTEXT", "ATTDEF", "DIMENSION", "MLEADER", "INSERT", "ATTRIB" };

        /// <summary>Line 1 is the version code; every other line is one record, its fields split
        /// on TAB and unescaped. Throws InvalidDataException on anything else.</summary>
        public static List<string[]> Read(string path, out string version)
        {
            string[] lines = File.ReadAllLines(path, Encoding.UTF8);
            version = lines.Length > 0 ? lines[0] : "";
            if (version.Length != 6 || !version.StartsWith("AC"))
                throw new InvalidDataException("Not a drawing file: " + path);

            var records = new List<string[]>();
            string last = null;
            for (int i = 1; i < lines.Length; i++)
            {
                if (lines[i].Length == 0) continue;
                string[] f = lines[i].Split('\t').Select(Unescape).ToArray();
                bool ok = f[0] == "BLOCK" ? f.Length == 2
                        : f[0] == "TABLE" ? f.Length >= 5 && int.TryParse(f[3], out int rows) && int.TryParse(f[4], out int cols)
                                            && rows >= 0 && cols >= 0 && f.Length == 5 + rows * cols && last != null
                        : TextKinds.Contains(f[0]) && f.Length == 4 && last != null;
                if (ok && f[0] != "BLOCK")
                    ok = f[1].Length > 0 && f[1].All(Uri.IsHexDigit);
                if (ok && f[0] == "ATTRIB")
                    ok = last == "INSERT" || last == "ATTRIB";
                if (!ok)
                    throw new InvalidDataException("Bad drawing record at line " + (i + 1) + ": " + path);
                last = f[0];
                records.Add(f);
            }
            return records;
        }

        public static void Write(string path, string version, IEnumerable<string[]> records)
        {
            var sb = new StringBuilder(version).Append('\n');
            foreach (string[] f in records)
                sb.Append(string.Join("\t", f.Select(Escape))).Append('\n');
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        static string Escape(string s)
        {
            return (s ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\t", "\\t");
        }

        static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[i + 1];
                    if (n == 'n' || n == 't' || n == '\\')
                    {
                        sb.Append(n == 'n' ? '\n' : n == 't' ? '\t' : '\\');
                        i++;
                        continue;
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
