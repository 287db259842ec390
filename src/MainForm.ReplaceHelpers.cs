/*
 * Replaces text in CAD drawing entities by applying an ordered list of old/new string rules, and
 * counts entities whose text matches. The ACadSharp helpers read or write the text of attributes,
 * attribute definitions, MText, text, dimensions and multileaders. ReplaceStr runs every rule in
 * turn and writes back only when the string actually changed. TryCountMatch combines ExtractText,
 * MatchesAnyRule and EntityTypeTag to tally matches per type and keep a few samples, without
 * modifying anything. ProcessOneViaZwcad opens a file through a ZwCad COM object and hands
 * replacement to ReplaceInDocumentBlocks; when anything changed, it makes a .bak copy before
 * saving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DateChanger
{
    public partial class MainForm
    {
        // ────────────────────────────────────────────────────────────
        // ACadSharp 공유 헬퍼
        // ────────────────────────────────────────────────────────────

        private static bool TryReplaceAcad(ACadSharp.Entities.Entity ent,
                                           List<(string oldStr, string newStr)> rules,
                                           out string typeTag)
        {
            typeTag = null;
            // The type tests run in a fixed order and the first match wins. ExtractText and
            // EntityTypeTag use the same order, so replacing and counting give an entity the same
            // tag.
            if (ent is ACadSharp.Entities.AttributeEntity attr)
            { typeTag = "Attr"; return ReplaceStr(() => attr.Value, v => attr.Value = v, rules); }
            if (ent is ACadSharp.Entities.AttributeDefinition attrDef)
            { typeTag = "AttrDef"; return ReplaceStr(() => attrDef.Value, v => attrDef.Value = v, rules); }
            if (ent is ACadSharp.Entities.MText mtext)
            { typeTag = "MText"; return ReplaceStr(() => mtext.Value, v => mtext.Value = v, rules); }
            if (ent is ACadSharp.Entities.TextEntity te)
            { typeTag = "Text"; return ReplaceStr(() => te.Value, v => te.Value = v, rules); }
            if (ent is ACadSharp.Entities.Dimension dim)
            { typeTag = "Dim"; return ReplaceStr(() => dim.Text, v => dim.Text = v, rules); }
            // A multileader without ContextData falls through to return false, with typeTag left
            // null. Capturing ctx once means the getter and setter work on the same context
            // object.
            if (ent is ACadSharp.Entities.MultiLeader ml && ml.ContextData != null)
            { var ctx = ml.ContextData; typeTag = "MLead"; return ReplaceStr(() => ctx.TextLabel, v => ctx.TextLabel = v, rules); }
            return false;
        }

        /// <summary>
        /// Each rule is applied to the output of the previous one, so rule order matters. An
        /// exception from either the getter or the setter becomes false instead of propagating.
        /// </summary>
        private static bool ReplaceStr(Func<string> get, Action<string> set,
                                       List<(string oldStr, string newStr)> rules)
        {
            string current;
            try { current = get(); } catch { return false; }
            // Null or empty text never reaches the rules and counts as no change.
            if (string.IsNullOrEmpty(current)) return false;
            string updated = current;
            foreach (var r in rules) updated = ApplyReplace(updated, r.oldStr, r.newStr);
            // Unchanged text is not written back, so the entity is left untouched and the caller
            // sees false.
            if (updated == current) return false;
            try { set(updated); return true; } catch { return false; }
        }

        /// <summary>
        /// This is an ordinal, case-sensitive substring test. An empty oldStr matches any non-empty
        /// text, because IndexOf with an empty string returns 0.
        /// </summary>
        private static bool MatchesAnyRule(string text, List<(string oldStr, string newStr)> rules)
        {
            if (string.IsNullOrEmpty(text)) return false;
            foreach (var r in rules)
                if (text.IndexOf(r.oldStr, StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        private static string ExtractText(ACadSharp.Entities.Entity ent)
        {
            switch (ent)
            {
                // A property that throws yields null, and MatchesAnyRule treats null as no match.
                case ACadSharp.Entities.AttributeEntity a:        try { return a.Value; }     catch { return null; }
                case ACadSharp.Entities.AttributeDefinition ad:   try { return ad.Value; }    catch { return null; }
                case ACadSharp.Entities.MText mt:                 try { return mt.Value; }    catch { return null; }
                case ACadSharp.Entities.TextEntity t:             try { return t.Value; }     catch { return null; }
                case ACadSharp.Entities.Dimension d:              try { return d.Text; }      catch { return null; }
                case ACadSharp.Entities.MultiLeader g when g.ContextData != null:
                    try { return g.ContextData.TextLabel; } catch { return null; }
                default: return null;
            }
        }

        private static string EntityTypeTag(ACadSharp.Entities.Entity ent)
        {
            if (ent is ACadSharp.Entities.AttributeEntity) return "Attr";
            if (ent is ACadSharp.Entities.AttributeDefinition) return "AttrDef";
            if (ent is ACadSharp.Entities.MText) return "MText";
            if (ent is ACadSharp.Entities.TextEntity) return "Text";
            if (ent is ACadSharp.Entities.Dimension) return "Dim";
            // This returns "MLead" even when ContextData is null, but ExtractText gives null for
            // such a leader, so TryCountMatch stops before reaching this.
            if (ent is ACadSharp.Entities.MultiLeader) return "MLead";
            return null;
        }

        private static void TryCountMatch(ACadSharp.Entities.Entity ent,
                                          List<(string oldStr, string newStr)> rules,
                                          bool isLayout,
                                          ref int msCnt, ref int blockCnt,
                                          List<string> samples,
                                          Dictionary<string, int> typeCnt)
        {
            string text = ExtractText(ent);
            if (!MatchesAnyRule(text, rules)) return;
            string tag = EntityTypeTag(ent);
            if (tag == null) return;
            // isLayout decides which counter grows: true adds to msCnt, false to blockCnt.
            if (isLayout) msCnt++; else blockCnt++;
            // Samples are capped at five, while the counters keep counting every match.
            if (samples.Count < 5) samples.Add($"[{tag}] {text}");
            if (!typeCnt.ContainsKey(tag)) typeCnt[tag] = 0;
            typeCnt[tag]++;
        }

        // ────────────────────────────────────────────────────────────
        // ZwCad COM 자동화 경로
        // ────────────────────────────────────────────────────────────

        private int ProcessOneViaZwcad(dynamic zwcad,
                                       string path,
                                       List<(string oldStr, string newStr)> rules)
        {
            string fileName = Path.GetFileName(path);
            dynamic doc;
            try
            {
                // The three possible results are -1 on an open, backup or save failure, 0 when
                // nothing changed, and otherwise the number of changes.
                doc = zwcad.Documents.Open(path);
            }
            catch (Exception ex)
            {
                // For COM errors, the HRESULT is appended as eight uppercase hex digits.
                string hr = ex is System.Runtime.InteropServices.COMException c
                    ? $" (HR=0x{c.HResult:X8})" : "";
                Log($"  ✗ {fileName} : 열기 실패 [{ex.GetType().Name}] ({ex.Message}{hr})");
                return -1;
            }

            // These starting values are overwritten through the out parameters.
            int msChanged = 0, blockChanged = 0, failed = 0;
            var perRule = new Dictionary<string, int>();
            ReplaceInDocumentBlocks(doc, rules, out msChanged, out blockChanged, out failed, perRule);

            if (msChanged + blockChanged == 0)
            {
                // With no changes, the document is closed with false so nothing is saved and no
                // backup is made.
                try { doc.Close(false); } catch { /* ignore */ }
                Log($"  · {fileName} : 변경 없음");
                return 0;
            }

            // 백업 후 저장
            try
            {
                string bak = path + ".bak";
                // An existing .bak is never overwritten, so it keeps the file as it was before the
                // first run that changed it. The copy is taken from disk before Save, so it holds
                // the pre-save content.
                if (!File.Exists(bak)) File.Copy(path, bak);
            }
            catch (Exception ex)
            {
                Log($"  ✗ {fileName} : 백업 실패 ({ex.Message})");
                // If the backup fails, the document is closed unsaved, so the file is never
                // rewritten without a backup.
                try { doc.Close(false); } catch { }
                return -1;
            }
            try { doc.Save(); }
            catch (Exception ex)
            {
                Log($"    ✗ 저장 실패: {ex.Message}");
                try { doc.Close(false); } catch { }
                return -1;
            }
            // Errors on close are ignored because the changes are already saved.
            try { doc.Close(); } catch { /* ignore */ }
            int total = msChanged + blockChanged;
            // The failure count is shown only when at least one change failed.
            string failNote = failed > 0 ? $" ({failed}개 실패)" : "";
            // The breakdown counts each distinct text change, largest first.
            string breakdown = string.Join(", ",
                perRule.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key}:{kv.Value}"));
            // The bracketed breakdown is appended only when perRule produced entries.
            Log($"  ✓ {fileName} : {total}개 변경{failNote}" +
                (breakdown.Length > 0  ? $"  [{breakdown}]" : ""));
            return total;
        }
    }
}
