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
        private async void Insert_Click(object sender, EventArgs e)
        {
            // Each top-level tree node's Tag holds a file path; only checked top-level nodes are
            // searched.
            var checkedFiles = _fileTree.Nodes.Cast<TreeNode>().Where(n => n.Checked).Select(n => n.Tag.ToString()).ToList();
            if (checkedFiles.Count == 0)
            {
                MessageBox.Show("처리할 대상 파일이 없습니다.\n트리에서 체크박스를 선택하세요.", "알림", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Find and replace text is trimmed, and rows with an empty find text are dropped, so a
            // replace-only row is ignored.
            var rules = _rulesGrid.Rows.Cast<DataGridViewRow>()
                .Where(r => !r.IsNewRow)
                .Select(r => (find: r.Cells["ColFind"].Value?.ToString()?.Trim() ?? "",
                              repl: r.Cells["ColReplace"].Value?.ToString()?.Trim() ?? ""))
                .Where(t => !string.IsNullOrEmpty(t.find)).ToList();
            if (rules.Count == 0)
            {
                MessageBox.Show("치환 규칙이 없습니다.", "알림", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            SetBusy(true, "찾는 중...");
            Log($"══ 찾기 시작 (대상 {checkedFiles.Count}개) ══");
            var allMatches = new List<MatchInfo>();
            // The loop reads the open-document map from a worker thread through this local
            // reference.
            Dictionary<string, dynamic> openDocs = _openDocs;

            try
            {
                (bool anyDdEdit, bool anyAdEdit, bool anyMtext, bool selNeedsAcad, bool anyHatch) = TreeHasColumnChecked();
                bool needsAcad = anyMtext || anyHatch || selNeedsAcad;
                // Direct-edit columns always need the CAD application, and other edit columns need
                // it only when MTEXT, hatch or selection work also needs it.
                bool needsZwcad = anyDdEdit || (needsAcad && anyAdEdit);
                bool alsoZwcad = anyAdEdit || anyDdEdit || _colHatch.Checked;
                ComInvokeHelper.EnableIMessageFilter();
                dynamic sharedZwcad = null;
                bool needPump = false;

                if (needsZwcad)
                    needPump = EnsureZwcadAvailable();
                else if (alsoZwcad)
                {
                    sharedZwcad = ComInvokeHelper.GetOrLaunchZwcad(out bool _);
                    if (sharedZwcad != null)
                    {
                        ShowMessageFilterSuppressor.Install();
                        sharedZwcad.SetVariable("FILEDIA", (short)0);
                        sharedZwcad.SetVariable("CMDDIA", (short)0);
                        sharedZwcad.SetVariable("EXPERT", (short)5);
                        sharedZwcad.SetVariable("ISAVEBAK", (short)0);
                        needPump = true;
                    }
                }

                var swFind = Stopwatch.StartNew();
                int findCounter = 0, totalFind = checkedFiles.Count;
                await Task.Run(() =>
                {
                    foreach (var f in checkedFiles)
                    {
                        int pc = ++findCounter;
                        string fname = Path.GetFileName(f);
                        Invoke(new Action(() =>
                        {
                            // Progress shows the files finished before this one, so with 4 files
                            // the third file shows 50%; Math.Max keeps the divisor at least 1.
                            _progressBar.Value = Math.Min(100, 100 * (pc - 1) / Math.Max(1, totalFind));
                            _progressLabel.Text = FormatTimeStatus(pc - 1, totalFind, swFind) + " — " + (fname.Length > 24 ? fname.Substring(0, 24) + "…" : fname);
                        }));
                        try
                        {
                            // A file already open in the CAD application is read from that live
                            // document, so unsaved edits are searched and the user's document is
                            // not reopened or closed.
                            if (openDocs.TryGetValue(f, out var activeDoc))
                                CollectMatchesFromZwcad(activeDoc, f, rules, allMatches, isOpenDoc: true);
                            else
                            {
                                // 먼저 ACadSharp 시도 (COM 다이얼로그/버전 팝업 없음)
                                bool ok = false;
                                try
                                {
                                    CadDocument doc;
                                    // The reader is disposed before matches are collected, so
                                    // collection works only on the in-memory document.
                                    using (var reader = new DwgReader(f))
                                        doc = reader.Read();
                                    CollectMatchesFromAcad(doc, f, rules, allMatches);
                                    ok = true;
                                }
                                catch { }
                                // ACadSharp 실패 시 ZWCAD COM 폴백
                                if (!ok && sharedZwcad != null)
                                {
                                    dynamic tgt = null;
                                    try
                                    {
                                        // The dialog and backup variables are set again before
                                        // each open, so a prompt cannot block the background loop
                                        // even if the CAD application has reset them since
                                        // startup.
                                        try { sharedZwcad.SetVariable("FILEDIA", (short)0); } catch { }
                                        try { sharedZwcad.SetVariable("CMDDIA", (short)0); } catch { }
                                        try { sharedZwcad.SetVariable("EXPERT", (short)5); } catch { }
                                        try { sharedZwcad.SetVariable("ISAVEBAK", (short)0); } catch { }
                                        var docs = sharedZwcad.Documents;
                                        tgt = docs.Open(f);
                                        CollectMatchesFromZwcad(tgt, f, rules, allMatches, isOpenDoc: false);
                                        // The file counts as handled once the CAD application has
                                        // read it; continue skips the unsupported-file log below,
                                        // and the finally block still closes the document without
                                        // saving.
                                        continue;
                                    }
                                    finally { try { if (tgt != null) tgt.Close(false); } catch { } }
                                }
                                if (!ok)
                                    Invoke(new Action(() => Log($"  ✗ {fname} : ACadSharp 미지원 — ZWCAD 실행 후 재시도 필요")));
                            }
                        }
                        catch (Exception ex)
                        {
                            Invoke(new Action(() => Log($"  ✗ {fname} : {ex.Message}")));
                        }
                    }
                });
                // The cleanup matches the start: an instance started or attached for this search
                // is quit, otherwise only the message filter is closed.
                if (needPump)
                    await Task.Run(() => { try { sharedZwcad.Quit(); } catch { } });
                else
                    ComInvokeHelper.CloseIMessageFilter();
            }
            catch (Exception ex)
            {
                Invoke(new Action(() => Log($"[오류] {ex.Message}")));
            }
            finally
            {
                // This runs on every exit path, so the form always leaves the busy state even
                // after an error.
                Invoke(new Action(() => { _progressBar.Value = 100; _progressLabel.Text = "FIND 완료"; SetBusy(false); }));
            }

            // Results are stored even when the search failed partway, and the replaced flag is
            // cleared because these matches have not yet been applied.
            _lastMatches = allMatches; _hasReplaced = false;
            _exportMatchesJson.Enabled = allMatches.Count > 0;
            _exportMatchesDwg.Enabled = allMatches.Count > 0;
            PopulateResultsGrid(allMatches);
            Log($"══ 찾기 완료: {allMatches.Count}건 ══");
        }
    }
}
