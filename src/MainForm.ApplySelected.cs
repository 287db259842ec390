/*
 * Applies the user's selected text replacements to drawing files and reports the outcome in the
 * log, status bar, a log file and a message box. Matches are grouped per file so each file is
 * handled once, on a background task that updates the progress controls through Invoke. A file is
 * edited through its already-open document from openDocs if there is one; otherwise it goes
 * through ProcessOneViaZwcadApply, and it fails if no CAD instance was given. The CAD system
 * variables set before the loop are reset in a finally block, so the reset runs even if processing
 * throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DateChanger
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The counters and failure list are written inside Task.Run and read only after the await
        /// returns to the calling thread.
        /// </summary>
        private async Task ApplySelectedMatches(List<MatchInfo> selected, dynamic zwcad, Dictionary<string, dynamic> openDocs)
        {
            // 파일별로 그룹화 (파일당 한 번만 열고 처리)
            var byFile = selected
                .GroupBy(m => m.FilePath, StringComparer.OrdinalIgnoreCase)
                .ToList();

            int totalFiles = byFile.Count;
            _progressBar.Minimum = 0;
            _progressBar.Maximum = 100;
            _progressBar.Value = 0;
            _progressBar.Visible = true;
            _progressLabel.Visible = true;

            Log($"\n=== 선택된 매치 변경 시작 ===");
            Log($"대상 파일: {totalFiles} / 총 매치: {selected.Count}\n");

            int fi = 0;
            int totalApplied = 0, filesProcessed = 0, filesFailed = 0;
            var failedFileNames = new List<string>();
            var swApply = System.Diagnostics.Stopwatch.StartNew();
            await Task.Run(() =>
            {
                bool hidden = false;
                bool wasVisible = true;
                if (zwcad != null)
                {
                    // Only an instance this program launched is hidden, and its earlier visibility
                    // is saved so the finally block can put it back.
                    if (_autoLaunchedZwcad) { try { wasVisible = (bool)zwcad.Visible; } catch {} try { zwcad.Visible = false; hidden = true; } catch {} }
                    // FILEDIA/CMDDIA/EXPERT/ISAVEBAK — Type.InvokeMember COM late binding 은 ref
                    // 파라미터 때문에 VT_BYREF|VT_BSTR 포인터를 넘겨 "Type mismatch" (E_INVALIDARG)
                    // 가 난다. SetVariable 는 모두 [in] 입력값뿐이므로 Open/Save 와 동일하게 dynamic 으로 호출.
                    try { zwcad.SetVariable("FILEDIA",  (short)0); } catch {}
                    try { zwcad.SetVariable("CMDDIA",   (short)0); } catch {}
                    try { zwcad.SetVariable("EXPERT",   (short)5); } catch {}
                    try { zwcad.SetVariable("ISAVEBAK", (short)0); } catch {}
                }

                try
                {
                    foreach (var grp in byFile)
                    {
                        // pc copies the counter so the Invoke lambda below reads this file's
                        // number.
                        int pc = ++fi;
                        string path = grp.Key;
                        string fname = Path.GetFileName(path);
                        var matchesForFile = grp.ToList();

                        // Invoke runs the update on the UI thread, because this code runs on a
                        // worker thread.
                        Invoke(new Action(() =>
                        {
                            // With 4 files and pc = 3, the bar shows 100 * 2 / 4 = 50, which
                            // counts finished files rather than the current one.
                            _progressBar.Value = Math.Min(100, 100 * (pc - 1) / Math.Max(1, totalFiles));
                            _progressLabel.Text = FormatTimeStatus(pc - 1, totalFiles, swApply) + " — " + (fname.Length > 20 ? fname.Substring(0, 20) + "…" : fname);
                        }));

                        try
                        {
                            int localApplied = 0;
                            dynamic zwcadDoc;
                            if (openDocs != null && openDocs.TryGetValue(path, out zwcadDoc))
                            {
                                localApplied = ApplyToZwcadDocument(zwcadDoc, matchesForFile);
                                if (localApplied > 0)
                                {
                                    // For "C:\x\a.dwg" this copies to "C:\x\a.dwg.bak", and only
                                    // if that copy does not already exist, so an earlier backup is
                                    // kept.
                                    try { string bak = path + ".bak"; if (!File.Exists(bak)) File.Copy(path, bak); } catch { }
                                    // A save error is rethrown with a prefix, and the outer catch
                                    // counts the file as failed.
                                    try { zwcadDoc.Save(); } catch (Exception saveEx) { throw new Exception("저장 실패: " + saveEx.Message); }
                                    try { zwcadDoc.Regen(0); } catch { }
                                    // This deletes the file with the extension replaced,
                                    // "C:\x\a.bak", which is a different file from the copy made
                                    // above.
                                    try { string saveBak = Path.ChangeExtension(path, ".bak"); if (File.Exists(saveBak)) File.Delete(saveBak); } catch { }
                                    try { zwcadDoc.Close(false); } catch { }
                                }
                            }
                            else if (zwcad != null)
                            {
                                string err;
                                // zwcad is passed by ref, so the call can change the instance used
                                // for later files; a negative result means failure, with the
                                // reason in err.
                                int n = ProcessOneViaZwcadApply(ref zwcad, path, matchesForFile, out err);
                                if (n < 0)
                                {
                                    Log($"  ✗ {fname} : {err ?? "ZWCAD 실패"}");
                                    filesFailed++; failedFileNames.Add(fname);
                                    // continue skips the success logging below, so a failed file
                                    // is never also counted as processed.
                                    continue;
                                }
                                localApplied = n;
                            }
                            else
                            {
                                Log($"  ✗ {fname} : ZWCAD 필요");
                                filesFailed++;
                                failedFileNames.Add(fname);
                                continue;
                            }

                            if (localApplied > 0)
                            {
                                totalApplied += localApplied;
                                filesProcessed++;
                                // Identical before/after pairs are merged and the most frequent
                                // comes first, so three "A"→"B" matches and one "C"→"D" log as
                                // "A"→"B":3, "C"→"D":1.
                                var byBA = matchesForFile.GroupBy(m => new { Before = m.CurrentText ?? "", After = m.ProposedText ?? "" })
                                    .OrderByDescending(g => g.Count());
                                string details = string.Join(", ", byBA.Select(g => $"\"{TruncateForDisplay(g.Key.Before)}\"→\"{TruncateForDisplay(g.Key.After)}\":{g.Count()}"));
                                Log($"  ✓ {fname} : {localApplied}개 변경  [{details}]");
                            }
                            else
                            {
                                // A file where nothing was applied still counts as processed, not
                                // failed.
                                Log($"  · {fname} : 0개 (엔티티 못 찾음)");
                                filesProcessed++;
                            }
                        }
                        catch (Exception fex)
                        {
                            // This catch also receives the save error rethrown above, and the loop
                            // moves on to the next file.
                            Log($"  ✗ {fname} : {fex.Message}");
                            filesFailed++;
                            failedFileNames.Add(fname);
                        }
                    }
                }
                finally
                {
                    if (zwcad != null)
                    {
                        // The variables are reset to fixed values, not to the values they had
                        // before the loop.
                        if (hidden) { try { zwcad.Visible = wasVisible; } catch {} }
                        try { zwcad.SetVariable("FILEDIA",  (short)1); } catch {}
                        try { zwcad.SetVariable("CMDDIA",   (short)1); } catch {}
                        try { zwcad.SetVariable("EXPERT",   (short)0); } catch {}
                        try { zwcad.SetVariable("ISAVEBAK", (short)1); } catch {}
                    }
                }
            });

            _progressBar.Visible = false;
            _progressLabel.Visible = false;

            Log($"\n=== 완료 ===");
            Log($"성공: {filesProcessed}개 파일 / 실패: {filesFailed}개");
            Log($"총 변경: {totalApplied}개 텍스트");
            if (failedFileNames.Count > 0)
            {
                Log("\n⚠ 실패 파일 목록 (ZWCAD/ACadSharp 양쪽 모두 거부 — 파일 자체가 유효하지 않거나 AutoCAD 상위 버전일 수 있음):");
                // Distinct lists a name once, even if files with the same name in different
                // folders both failed.
                foreach (var f in failedFileNames.Distinct())
                    Log("  • " + f);
                Log("  → 해당 파일은 AutoCAD 로 다시 저장하거나 파일 손상 확인 후 재시도하세요.");
            }
            _statusLabel.Text = $"선택 변경 완료: {totalApplied}개 텍스트 ({filesProcessed}개 파일" + (filesFailed > 0 ? $", 실패 {filesFailed}" : "") + ")";
            // The whole log box is appended as UTF-8 without a byte order mark to a file in the
            // folder from _pathBox, and any error while writing it is ignored.
            try { string logPath = Path.Combine(_pathBox.Text, "_DwgTextReplacer_log.txt"); StringBuilder logText = new StringBuilder(); logText.AppendLine("════════════════════════════════════════════════════════════"); logText.AppendLine("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "] user: " + Environment.UserName + " (선택 변경)"); logText.AppendLine(_logBox.Text); logText.AppendLine(); File.AppendAllText(logPath, logText.ToString(), new UTF8Encoding(false)); } catch {}
            // The stopwatch stops only after the log file is written, so the time shown includes
            // that write.
            swApply.Stop();
            MessageBox.Show($"선택 변경 완료!\n\n{totalApplied}개 텍스트 변경, {filesProcessed}개 파일 처리.\n소요 시간: {FormatSec(swApply.Elapsed.TotalSeconds)}", "결과", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
