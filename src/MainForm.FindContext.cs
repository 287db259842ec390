/*
 * Scans each checked drawing for rule matches on a worker thread, adding results to allMatches and
 * sending progress and errors to the form through Owner.Invoke. A file already open in ZWCAD is
 * read from that live document. Other files are parsed with ACadSharp first, and if that throws
 * they are opened through the shared ZWCAD COM instance when one exists. A failing file is logged
 * and the loop moves on.
 */
using ACadSharp;
using ACadSharp.IO;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DateChanger
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// State of one [찾기] run, filled by FindAndApply; ScanFiles runs on a worker and reaches
        /// the form through Owner.
        /// </summary>
        private class FindContext
        {
            public MainForm Owner;
            public List<(string, string)> rules;
            public List<string> checkedFiles;
            public dynamic sharedZwcad;
            public Dictionary<string, object> openDocs;
            public int totalFind;
            public List<MatchInfo> allMatches;
            public int findCounter;
            public Stopwatch swFind;

            public void ScanFiles()
            {
                foreach (var f in checkedFiles)
                {
                    // The bar counts finished files, so pc 3 of totalFind 10 shows 20%; Math.Max
                    // keeps a totalFind of 0 from dividing by zero.
                    int pc = ++findCounter;
                    string fname = Path.GetFileName(f);
                    Owner.Invoke(new Action(() =>
                    {
                        Owner._progressBar.Value = Math.Min(100, 100 * (pc - 1) / Math.Max(1, totalFind));
                        Owner._progressLabel.Text = FormatTimeStatus(pc - 1, totalFind, swFind) + " — " + (fname.Length > 24 ? fname.Substring(0, 24) + "…" : fname);
                    }));
                    try
                    {
                        if (openDocs.TryGetValue(f, out var activeDoc))
                            Owner.CollectMatchesFromZwcad(activeDoc, f, rules, allMatches, isOpenDoc: true);
                        else
                        {
                            // 먼저 ACadSharp 시도 (COM 다이얼로그/버전 팝업 없음)
                            bool ok = false;
                            try
                            {
                                CadDocument doc;
                                using (var reader = new DwgReader(f))
                                    doc = reader.Read();
                                Owner.CollectMatchesFromAcad(doc, f, rules, allMatches);
                                // ok is set only after collection succeeds, so a throw in parsing
                                // or collecting leads to the COM fallback.
                                ok = true;
                            }
                            catch { }
                            // ACadSharp 실패 시 ZWCAD COM 폴백
                            if (!ok && sharedZwcad != null)
                            {
                                dynamic tgt = null;
                                try
                                {
                                    // Each setting has its own try, so one rejected value stops
                                    // neither the others nor the open; FILEDIA and CMDDIA at 0
                                    // turn off dialogs, and ISAVEBAK at 0 stops backup files.
                                    try { sharedZwcad.SetVariable("FILEDIA", (short)0); } catch { }
                                    try { sharedZwcad.SetVariable("CMDDIA", (short)0); } catch { }
                                    try { sharedZwcad.SetVariable("EXPERT", (short)5); } catch { }
                                    try { sharedZwcad.SetVariable("ISAVEBAK", (short)0); } catch { }
                                    tgt = sharedZwcad.Documents.Open(f);
                                    Owner.CollectMatchesFromZwcad(tgt, f, rules, allMatches, isOpenDoc: false);
                                    // continue skips the unsupported log, and the finally still
                                    // closes the document without saving; a throw here is logged
                                    // by the outer catch.
                                    continue;
                                }
                                finally { try { if (tgt != null) tgt.Close(false); } catch { } }
                            }
                            // This point is reached with ok false only when no ZWCAD instance is
                            // shared.
                            if (!ok)
                                Owner.Invoke(new Action(() => Owner.Log($"  ✗ {fname} : ACadSharp 미지원 — ZWCAD 실행 후 재시도 필요")));
                        }
                    }
                    catch (Exception ex)
                    {
                        Owner.Invoke(new Action(() => Owner.Log($"  ✗ {fname} : {ex.Message}")));
                    }
                }
            }
        }
    }
}
