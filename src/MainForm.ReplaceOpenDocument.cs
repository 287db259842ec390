/*
 * Applies find-and-replace rules to the text of an open CAD document through late-bound COM calls,
 * then saves, closes and logs the outcome. ProcessLoadedDocument handles one document:
 * ReplaceInDocumentBlocks fills the counters and a tally of changes, and the entity helpers all go
 * through ApplyRules, which updates that same tally. The document is saved only when something
 * changed, and a .bak copy is taken before the save. ReadDwgFormat and IsUnsafeFormat classify a
 * file by its header so a caller can decline the listed versions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace DateChanger
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Returns the number of changes, 0 when nothing matched, or -1 when the save threw. In the
        /// 0 case the document is neither saved nor closed.
        /// </summary>
        private int ProcessLoadedDocument(dynamic doc, string path, List<(string, string)> rules)
        {
            string name = Path.GetFileName(path);
            int msReplaced = 0, blockReplaced = 0, failed = 0;
            Dictionary<string, int> perRule = new Dictionary<string, int>();
            ReplaceInDocumentBlocks(doc, rules, out msReplaced, out blockReplaced, out failed, perRule);

            // This early return also skips the backup, save, regen and close steps below.
            if (msReplaced + blockReplaced == 0) { Log($"  · {name} : 변경 없음"); return 0; }

            // 원본 백업 (.bak) — 안전망
            try
            {
                var bakPath = path + ".bak";
                // The copy happens only when no .bak exists yet, so an existing backup is kept
                // rather than overwritten.
                if (!File.Exists(bakPath)) File.Copy(path, bakPath);
            }
            catch { }

            bool saved = false;
            try { doc.Save(); saved = true; }
            catch { }
            // Regen errors are ignored, and it runs whether or not the save succeeded.
            try { doc.Regen(0); } catch { }
            // ★ Save 후 .bak 백업 삭제 (작업 완료 — 잔여 .bak 파일 남기지 않음)
            try
            {
                var bakCleanup = Path.ChangeExtension(path, ".bak");
                if (File.Exists(bakCleanup)) File.Delete(bakCleanup);
            }
            catch { }
            // Closed only once saved: after a failed save the edits stay open in the CAD program
            // for a manual save.
            if (saved) { try { doc.Close(false); } catch { } }

            int total = msReplaced + blockReplaced;
            if (!saved)
            {
                Log($"  ✗ {name} : 저장 실패 — ZWCAD 에서 Ctrl+S 수동 저장 필요");
                return -1;
            }

            string skipped = failed > 0 ? " ("+failed+"개 실패)" : "";
            // Tally entries are listed most frequent first, so two cells changed the same way show
            // once with the count 2.
            string breakdown = string.Join(", ", perRule.OrderByDescending(kv => kv.Value).Select(kv => kv.Key + ":" + kv.Value));
            Log($"  ✓ {name} : {total}개 변경{skipped}{(breakdown.Length>0 ? "  [" + breakdown + "]" : "")}");
            return total;
        }
        /// <summary>
        /// Returns true only when TextString was read, was non-empty, was changed by the rules and
        /// was written back. Any COM error returns false, so a failed read and a failed write look
        /// the same to the caller.
        /// </summary>
        private static bool ReplaceComTextString(dynamic ent, List<(string f, string r)> rules, Dictionary<string,int> perRule=null)
        {
            string curr;
            try { curr = (string)ent.TextString; } catch { return false; }
            if (string.IsNullOrEmpty(curr)) return false;
            string next = ApplyRules(curr, rules, perRule);
            if (next == curr) return false;
            try { ent.TextString = next; return true; } catch { return false; }
        }
        /// <summary>
        /// Follows the same steps as ReplaceComTextString but on TextOverride, so an empty override
        /// is left untouched.
        /// </summary>
        private static bool ReplaceComDim(dynamic ent, List<(string f, string r)> rules, Dictionary<string,int> perRule=null)
        {
            string curr;
            try { curr = (string)ent.TextOverride; } catch { return false; }
            if (string.IsNullOrEmpty(curr)) return false;
            string next = ApplyRules(curr, rules, perRule);
            if (next == curr) return false;
            try { ent.TextOverride = next; return true; } catch { return false; }
        }
        /// <summary>
        /// Walks every cell row by row and returns the number of cells rewritten. failed counts
        /// only cells whose SetText threw. Unreadable cells are skipped silently, and a table whose
        /// size can't be read returns 0.
        /// </summary>
        private static int ReplaceComTable(dynamic table, List<(string f, string r)> rules, out int failed, Dictionary<string,int> perRule=null)
        {
            failed = 0; int ok = 0;
            int rows, cols;
            try { rows = (int)table.Rows; cols = (int)table.Columns; } catch { return 0; }
            for (int r = 0; r < rows; r++) for (int c = 0; c < cols; c++)
            {
                string curr = null;
                try { curr = (string)table.GetText(r, c); } catch { continue; }
                if (string.IsNullOrEmpty(curr)) continue;
                string next = ApplyRules(curr, rules, perRule);
                if (next == curr) continue;
                try { table.SetText(r, c, next); ok++; } catch { failed++; }
            }
            return ok;
        }
        /// <summary>
        /// Rules run in list order, each on the previous result, so a later rule can match text
        /// produced by an earlier one. The tally key is the before and after text, not the rule.
        /// Each side is cut to 40 characters plus "…", and line breaks become spaces so the key
        /// fits on one log line.
        /// </summary>
        private static string ApplyRules(string curr, List<(string f, string r)> rules, Dictionary<string,int> perRule=null)
        {
            string next = curr;
            foreach (var (find, replace) in rules) next = ApplyReplace(next, find, replace);
            // perRule 카운트 (변경된 경우만)
            if (perRule != null && next != curr)
            {
                string from = curr.Length > 40 ? curr.Substring(0, 40) + "…" : curr;
                string to = next.Length > 40 ? next.Substring(0, 40) + "…" : next;
                from = from.Replace("\r", " ").Replace("\n", " ");
                to = to.Replace("\r", " ").Replace("\n", " ");
                string key = $"\"{from}\"→\"{to}\"";
                if (!perRule.ContainsKey(key)) perRule[key] = 0;
                perRule[key]++;
            }
            return next;
        }
        /// <summary>
        /// Increments a counter, creating the key at zero first.
        /// </summary>
        private static void BumpType(Dictionary<string,int> dict, string key)
        {
            if (!dict.ContainsKey(key)) dict[key] = 0;
            dict[key]++;
        }

        private void Log(string msg)
        {
            // When called off the UI thread, it re-invokes itself synchronously through Invoke so
            // the append always runs on the UI thread.
            if (_logBox.InvokeRequired) { _logBox.Invoke(new Action(() => Log(msg))); return; }
            _logBox.AppendText(msg + "\n");
            _logBox.ScrollToCaret();
        }

        /// <summary>DWG 헤더 6바이트 읽어 버전 식별 (AC1015=2000, AC1018=2004, AC1024=2010, AC1027=2013...)</summary>
        private static string ReadDwgFormat(string path)
        {
            try
            {
                // Returns the six header bytes decoded as ASCII, or "UNKNOWN" when the file is
                // shorter than six bytes or can't be opened.
                byte[] hdr = new byte[6];
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (fs.Read(hdr, 0, 6) < 6) return "UNKNOWN";
                }
                return Encoding.ASCII.GetString(hdr);
            }
            catch { return "UNKNOWN"; }
        }
        private static bool IsUnsafeFormat(string fmt)
        {
            // Null, empty and any code not listed, including "UNKNOWN", return false.
            if (string.IsNullOrEmpty(fmt)) return false;
            // 형식별 수정 정책:
            // AC1015(2000), AC1012(R13), AC1014(R14), AC1018(2004), AC1021(2007),
            // AC1024(2010) 차단
            // AC1027(2013)+ 및 기타 형식은 허용
            return fmt=="AC1015" || fmt=="AC1012" || fmt=="AC1014" || fmt=="AC1018" ||
                   fmt=="AC1021" || fmt=="AC1024";
        }
    }
}
