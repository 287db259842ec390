/*
 * Walks every block record of a COM drawing document through dynamic calls and sends each entity,
 * chosen by its ObjectName, to a text, dimension, attribute or table replacement helper. Each
 * success counts toward msRep when the owning block name starts with "*", otherwise toward
 * blockRep, and also toward a per-type key in the returned dictionary. Table failures add up in
 * failed. An exception escaping the walk is logged and ends it, returning the counts gathered so
 * far.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace DateChanger
{
    public partial class MainForm : Form
    {
        /// <summary>문서의 모든 블록 정의(ModelSpace/PaperSpace 포함)의 엔터티를 순회하며
        /// 텍스트/Mtext/치수/속성/표 셀/지시선 치환. 치환 건수를 타입별 Dictionary 로 반환.</summary>
        private Dictionary<string, int> ReplaceInDocumentBlocks(dynamic doc, List<(string, string)> rules,
            out int msRep, out int blockRep, out int failed, Dictionary<string, int> perRule = null)
        {
            // The out parameters are set first so they hold zero even when the walk fails at once.
            msRep = 0; blockRep = 0; failed = 0;
            var repByType = new Dictionary<string, int>(StringComparer.Ordinal);
            try
            {
                // Each table call overwrites failPass, so its value is added to failed straight
                // away.
                int failPass = 0;
                foreach (dynamic blkRec in doc.Blocks)
                {
                    string blkName = null;
                    // An unreadable name leaves blkName null, and the block is counted as a
                    // non-layout block.
                    try { blkName = (string)blkRec.Name; } catch { }
                    bool isLayout = blkName != null && blkName.StartsWith("*"); // ModelSpace/PaperSpace
                    foreach (dynamic ent in blkRec)
                    {
                        string ct = null;
                        // An entity whose ObjectName cannot be read is skipped.
                        try { ct = (string)ent.ObjectName; } catch { continue; }
                        if (string.IsNullOrEmpty(ct)) continue;
                        string tk = null;
                        switch (ct)
                        {
                            case "AcDbText": tk = "Text"; break;
                            case "AcDbMText": tk = "MText"; break;
                            case "AcDbAttributeDefinition": tk = "AttrDef"; break;
                            case "AcDbMLeader": tk = "MLead"; break;
                        }
                        if (tk != null)
                        {
                            if (ReplaceComTextString(ent, rules, perRule)) { if (isLayout) msRep++; else blockRep++; BumpType(repByType, tk); }
                        }
                        else if (ct.IndexOf("Dimension", StringComparison.Ordinal) >= 0)
                        {
                            // Any class name containing "Dimension" comes here, since none of the
                            // exact names above matched.
                            if (ReplaceComDim(ent, rules, perRule)) { if (isLayout) msRep++; else blockRep++; BumpType(repByType, "Dim"); }
                        }
                        else if (ct == "AcDbBlockReference")
                        {
                            bool has = false;
                            // If HasAttributes throws, has stays false and the reference's
                            // attributes are not visited.
                            try { has = (bool)ent.HasAttributes; } catch { }
                            if (has)
                            {
                                dynamic atts = null;
                                // A throwing GetAttributes skips to the next entity.
                                try { atts = ent.GetAttributes(); } catch { continue; }
                                if (atts != null)
                                    foreach (dynamic a in atts)
                                        if (ReplaceComTextString(a, rules, perRule)) { if (isLayout) msRep++; else blockRep++; BumpType(repByType, "Attr"); }
                            }
                        }
                        else if (ct == "AcDbTable")
                        {
                            // n is the number of cells changed; three changed cells add 3 to the
                            // layout or block count and 3 to "TableCell".
                            int n = ReplaceComTable(ent, rules, out failPass, perRule);
                            failed += failPass;
                            if (n > 0)
                            {
                                if (isLayout) msRep += n; else blockRep += n;
                                // Added inline instead of through BumpType because it adds n
                                // rather than one.
                                int cc; repByType["TableCell"] = (repByType.TryGetValue("TableCell", out cc) ? cc : 0) + n;
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { Log("    ! 순회 오류: " + ex.Message); }
            return repByType;
        }
    }
}
