using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace DateChanger
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// 도면을 직접 순회해 Block 정의 내부의 텍스트/속성/표/리더 일치 건수를 센다.
        /// </summary>
        private void CountMatchesInDocumentBlocks(object doc, List<(string, string)> rules,
            ref int msCnt, ref int blockCnt, List<string> samples, Dictionary<string, int> typeCnt)
        {
            // Every failure that the inner try/catch blocks do not absorb ends the whole traversal
            // here. Counts and samples already gathered stay in the ref counters and the caller's
            // collections, because they are updated in place.
            try
            {
                dynamic dDoc = doc;
                // Each block's entities are enumerated directly, so nested block references are
                // not followed. Only their own attributes are read, further down.
                foreach (var block in (System.Collections.IEnumerable)dDoc.Blocks)
                {
                    string blkName = null;
                    try { blkName = (string)((dynamic)block).Name; } catch { }
                    // Names starting with "*" send matches to msCnt and all other names, including
                    // a null name, send them to blockCnt.
                    bool isAnon = blkName != null && blkName.StartsWith("*");

                    foreach (var ent in (System.Collections.IEnumerable)block)
                    {
                        dynamic dEnt = ent;
                        string etName = null;
                        // An entity whose ObjectName cannot be read is skipped. Its text is never
                        // examined.
                        try { etName = (string)dEnt.ObjectName; } catch { continue; }
                        if (string.IsNullOrEmpty(etName)) continue;

                        string typeTag = null;
                        string txt = null;
                        // These four types and dimensions each yield at most one string, which is
                        // checked once below.
                        switch (etName)
                        {
                            case "AcDbText":
                                typeTag = "Text";
                                try { txt = (string)dEnt.TextString; } catch { }
                                break;
                            case "AcDbMText":
                                typeTag = "MText";
                                try { txt = (string)dEnt.TextString; } catch { }
                                break;
                            case "AcDbAttributeDefinition":
                                typeTag = "AttrDef";
                                try { txt = (string)dEnt.TextString; } catch { }
                                break;
                            case "AcDbMLeader":
                                typeTag = "MLead";
                                try { txt = (string)dEnt.TextString; } catch { }
                                break;
                            default:
                                // This is an ordinal, case-sensitive substring test, so any object
                                // name containing "Dimension" lands here. Only TextOverride is
                                // read, so a dimension without an override has empty text and is
                                // never counted.
                                if (etName.IndexOf("Dimension", StringComparison.Ordinal) >= 0)
                                {
                                    typeTag = "Dim";
                                    try { txt = (string)dEnt.TextOverride; } catch { }
                                }
                                break;
                        }

                        // A non-null tag means the entity was fully handled above. The continue
                        // skips the block-reference and table checks.
                        if (typeTag != null)
                        {
                            if (!string.IsNullOrEmpty(txt) && MatchesAnyRule(txt, rules))
                            {
                                // Each matching entity adds exactly one to a counter, however many
                                // rules match or however often the text repeats.
                                if (isAnon) msCnt++; else blockCnt++;
                                BumpType(typeCnt, typeTag);
                                // The cap of five is shared by all types and counts entries
                                // already in the caller's list. If the list arrives with five
                                // samples, none are added.
                                if (samples.Count < 5)
                                    samples.Add($"[{typeTag}] {txt}");
                            }
                            continue;
                        }

                        if (etName == "AcDbBlockReference")
                        {
                            bool hasAttrs = false;
                            try { hasAttrs = (bool)dEnt.HasAttributes; } catch { }
                            // If HasAttributes cannot be read, it is treated as false and the
                            // reference is skipped.
                            if (!hasAttrs) continue;

                            dynamic attrs = null;
                            try { attrs = dEnt.GetAttributes(); } catch { continue; }
                            if (attrs == null) continue;

                            foreach (var att in (System.Collections.IEnumerable)attrs)
                            {
                                string at = null;
                                // An attribute with unreadable text is skipped without stopping
                                // the other attributes of the same reference.
                                try { at = (string)((dynamic)att).TextString; } catch { continue; }
                                if (!string.IsNullOrEmpty(at) && MatchesAnyRule(at, rules))
                                {
                                    if (isAnon) msCnt++; else blockCnt++;
                                    BumpType(typeCnt, "Attr");
                                    if (samples.Count < 5)
                                        samples.Add($"[Attr] {at}");
                                }
                            }
                            continue;
                        }

                        // Each non-empty matching cell counts separately. For example, two
                        // matching cells in one table add two.
                        if (etName == "AcDbTable")
                        {
                            int rows = 0, cols = 0;
                            // If either dimension cannot be read, the whole table is skipped.
                            try { rows = (int)dEnt.Rows; } catch { continue; }
                            try { cols = (int)dEnt.Columns; } catch { continue; }

                            // All cells are visited row by row. With 3 rows and 2 columns, GetText
                            // is called six times, from (0,0) to (2,1).
                            for (int r = 0; r < rows; r++)
                                for (int c = 0; c < cols; c++)
                                {
                                    string cell = null;
                                    // This continue skips only the unreadable cell, not the rest
                                    // of the table.
                                    try { cell = (string)dEnt.GetText(r, c); } catch { continue; }
                                    if (!string.IsNullOrEmpty(cell) && MatchesAnyRule(cell, rules))
                                    {
                                        if (isAnon) msCnt++; else blockCnt++;
                                        BumpType(typeCnt, "TableCell");
                                        if (samples.Count < 5)
                                            samples.Add($"[TableCell] {cell}");
                                    }
                                }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. Blocks not yet visited are left uncounted.
                Log("    ! 순회 오류: " + ex.Message);
            }
        }
    }
}
