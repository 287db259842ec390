/*
 * Walks every block of a CAD document through late-bound dynamic calls and records one MatchInfo
 * for each pair of matching text value and replacement rule. It reads plain text, multiline text,
 * attribute definitions, multileaders, dimension overrides, block-reference attributes and table
 * cells. All of these except table cells go through AddMatchesForText; table cells are checked
 * here so their row and column can be stored. Each property read has its own guard, so a failed
 * read skips or blanks only that value. Any other exception stops the scan of this document, and
 * matches already added stay in the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;

namespace DateChanger
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Each rule is an (old, new) pair, and isOpenDoc is copied onto every match so later steps
        /// can tell live documents from files.
        /// </summary>
        void CollectMatchesFromZwcad(dynamic doc, string path, List<(string, string)> rules,
                                     List<MatchInfo> matches, bool isOpenDoc)
        {
            string fname = Path.GetFileName(path);
            try
            {
                foreach (dynamic block in doc.Blocks)
                {
                    string blockName = null;
                    try { blockName = (string)block.Name; } catch { }
                    // A block whose name cannot be read is still scanned, labelled "?".
                    if (blockName == null) blockName = "?";
                    // Only the two layout blocks get friendly names; every other block shows its
                    // raw name.
                    string blockDisp = blockName == "*Model_Space" ? "ModelSpace"
                                     : blockName == "*Paper_Space" ? "PaperSpace" : blockName;

                    foreach (dynamic ent in block)
                    {
                        string objName;
                        // Entities whose ObjectName cannot be read, or is empty, are skipped
                        // entirely.
                        try { objName = (string)ent.ObjectName; } catch { continue; }
                        if (string.IsNullOrEmpty(objName)) continue;
                        string handle = null;
                        try { handle = (string)ent.Handle; } catch { }
                        string layer = null;
                        try { layer = (string)ent.Layer; } catch { }

                        string typeTag = null, text = null;
                        if (objName == "AcDbText")
                        {
                            typeTag = "Text";
                            try { text = (string)ent.TextString; } catch { }
                        }
                        else if (objName == "AcDbMText")
                        {
                            typeTag = "MText";
                            try { text = (string)ent.TextString; } catch { }
                        }
                        else if (objName == "AcDbAttributeDefinition")
                        {
                            typeTag = "AttrDef";
                            try { text = (string)ent.TextString; } catch { }
                        }
                        else if (objName == "AcDbMLeader")
                        {
                            typeTag = "MLead";
                            try { text = (string)ent.TextString; } catch { }
                        }

                        // A non-null typeTag means one of the four text-bearing types above, even
                        // if TextString failed and text is null; unrecognised types fall through
                        // to the checks below.
                        if (typeTag != null)
                        {
                            AddMatchesForText(text, handle, typeTag, path, fname, blockDisp, layer,
                                              isOpenDoc, rules, matches);
                            continue;
                        }

                        // The ordinal, case-sensitive test catches every object name containing
                        // "Dimension", and only the override text is searched, not the measured
                        // value.
                        if (objName.IndexOf("Dimension", StringComparison.Ordinal) >= 0)
                        {
                            try { text = (string)ent.TextOverride; } catch { }
                            AddMatchesForText(text, handle, "Dim", path, fname, blockDisp, layer,
                                              isOpenDoc, rules, matches);
                            continue;
                        }

                        if (objName == "AcDbBlockReference")
                        {
                            bool hasA = false;
                            try { hasA = (bool)ent.HasAttributes; } catch { }
                            // References without attributes, or whose HasAttributes read fails,
                            // contribute nothing.
                            if (!hasA) continue;
                            dynamic attrs;
                            try { attrs = ent.GetAttributes(); } catch { continue; }
                            if (attrs == null) continue;
                            // For example, attributes of an insert in model space are labelled
                            // "ModelSpace ▸ Insert".
                            string insDisp = blockDisp + " ▸ Insert";
                            foreach (dynamic attr in attrs)
                            {
                                string ah = null, aLayer = null, aText = null;
                                try { ah = (string)attr.Handle; } catch { }
                                try { aLayer = (string)attr.Layer; } catch { }
                                try { aText = (string)attr.TextString; } catch { }
                                AddMatchesForText(aText, ah, "Attr", path, fname, insDisp, aLayer,
                                                  isOpenDoc, rules, matches);
                            }
                            continue;
                        }

                        if (objName == "AcDbTable")
                        {
                            int rows = 0, cols = 0;
                            // If either dimension cannot be read, the whole table is skipped.
                            try { rows = (int)ent.Rows; } catch { continue; }
                            try { cols = (int)ent.Columns; } catch { continue; }
                            for (int r = 0; r < rows; r++)
                                for (int c = 0; c < cols; c++)
                                {
                                    string txt = null;
                                    // Unreadable or empty cells are skipped without affecting the
                                    // other cells.
                                    try { txt = (string)ent.GetText(r, c); } catch { continue; }
                                    if (string.IsNullOrEmpty(txt)) continue;
                                    // A cell matching two rules yields two matches, each proposing
                                    // only its own rule applied to the original cell text; all
                                    // share the table's handle, so TableRow and TableCol identify
                                    // the cell.
                                    foreach (var rule in rules)
                                    {
                                        if (!ContainsMatch(txt, rule.Item1)) continue;
                                        matches.Add(new MatchInfo
                                        {
                                            FilePath = path, FileName = fname, Handle = handle,
                                            EntityType = "TableCell",
                                            BlockName = blockDisp + " ▸ Table",
                                            Layer = layer, CurrentText = txt,
                                            ProposedText = ApplyReplace(txt, rule.Item1, rule.Item2),
                                            MatchedRuleOld = rule.Item1, MatchedRuleNew = rule.Item2,
                                            IsOpenDoc = isOpenDoc, TableRow = r, TableCol = c
                                        });
                                    }
                                }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logging is marshalled through Invoke because this scan can run off the UI
                // thread; the message carries the file name and exception text.
                Invoke(new Action(() => Log("  ! 수집 오류 " + fname + ": " + ex.Message)));
            }
        }
    }
}
