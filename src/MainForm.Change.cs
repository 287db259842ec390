using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ACadSharp;
using ACadSharp.IO;
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace DateChanger
{
    public partial class MainForm : Form
    {
        #region ChangeButton handling

        /// <summary>
        /// Runs the whole batch on the UI thread except the per-file work, which runs in Task.Run;
        /// the outer finally always calls ShutdownZwcadAfterWork, even after an early return or an
        /// exception.
        /// </summary>
        private async void OnChangeClick(object sender, EventArgs e)
        {
            try                                                             // ★ 종료 보장
            {
            // 적용할 규칙 목록 — 메인 한 줄 + 패널 임시 슬롯 + 패널 확정 규칙
            List<(string OldText, string NewText)> rules = GetActiveRules();

            if (rules == null || rules.Count == 0)
            {
                MessageBox.Show("빨간칸에 기존 텍스트를 입력하거나 [다중 텍스트 변경] 으로 규칙을 추가하세요.");
                return;
            }

            // 자기 자신(동일 텍스트) 규칙 제외
            rules = rules.Where(r => r.OldText != r.NewText).ToList();
            if (rules.Count == 0)
            {
                MessageBox.Show("기존/새 텍스트가 동일한 규칙뿐입니다.");
                return;
            }

            // 체크된 파일만 수집
            var selectedFiles = new List<string>();
            for (int i = 0; i < _fileList.Items.Count; i++)
            {
                if (_fileList.GetSelected(i))
                {
                    string fileName = _fileList.Items[i].ToString();
                    // The selected names are joined to the folder text as it is now, so editing
                    // the path box after listing makes these paths point into the new folder.
                    selectedFiles.Add(Path.Combine(_pathBox.Text, fileName));
                }
            }

            if (selectedFiles.Count == 0)
            {
                MessageBox.Show("처리할 DWG 파일을 선택하세요.");
                return;
            }

            // 확인 메시지 — 적용 규칙 요약
            string ruleSummary;
            if (rules.Count == 1)
                ruleSummary = $"\"{rules[0].OldText}\" → \"{rules[0].NewText}\"";
            else
            {
                var preview = string.Join(", ",
                    rules.Take(3).Select(r => $"\"{r.OldText}\"→\"{r.NewText}\""));
                // For 5 rules this gives the first three pairs plus " 외 2개"; with 3 or fewer rules
                // the extra suffix is empty.
                ruleSummary = $"{rules.Count}개 규칙 (상위 3개: {preview}{(rules.Count > 3 ? $" 외 {rules.Count-3}개" : "")})";
            }
            var confirm = MessageBox.Show(
                $"{selectedFiles.Count}개 DWG 파일에 {ruleSummary} 일괄 변경합니다.\n" +
                "ModelSpace + 블록 내부 텍스트 모두 포함.\n" +
                "실제 변경된 파일만 .bak 백업 (변경 없으면 .bak 안 만듦).\n" +
                "진행할까요?",
                "확인", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            if (confirm != DialogResult.OK) return;

            // ===== ZWCAD 이미 실행 중 + 파일 이미 열려 있으면 빠른 경로 =====
            var alreadyOpenFiles = new List<(string path, dynamic doc)>();
            var zwcadFiles       = new List<string>();   // 닫혀있음 → 일괄 OPEN 대상

            // ★ 속도 개선: 매 파일마다 Documents 컬렉션을 풀스캔(COM 왕복 다수)
            // -> 한 번만 가져와서 딕셔너리(fullpath -> doc COM 객체)로 캐시해두고
            //    파일별 조회는 O(1). ZWCAD.Application 전체 해제(외부 ZW 보호) 방침은 유지.
            var openDocMap = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            dynamic zwApp = GetOrLaunchZwcad();
            if (zwApp != null)
            {
                try
                {
                    foreach (dynamic d in zwApp.Documents)
                    {
                        try
                        {
                            string dp = ((string)d.FullName) ?? "";
                            // Keys ignore case, so a selected path matches an open document even
                            // when the letter case of the path differs.
                            if (!string.IsNullOrEmpty(dp)) openDocMap[dp] = d;   // 같은 경로는 마지막 것으로 덮어씀
                        }
                        catch { }
                    }
                }
                catch { }
            }

            foreach (var fp in selectedFiles)
            {
                object hitDoc;
                // A file is handled as already open only when its combined path text equals the
                // document's FullName; any other spelling of the same path goes to the
                // open-and-save route.
                if (openDocMap.TryGetValue(fp, out hitDoc))
                    alreadyOpenFiles.Add((fp, hitDoc));
                else
                    zwcadFiles.Add(fp);
            }
            // ★ zwApp 전체 Release 하지 않음 - 외부 ZW 인스턴스 보호 (작업 후 변경 없음)

            _changeBtn.Enabled = false;
            _logBox.Clear();
            Log($"=== 처리 시작 ===");
            Log($"규칙 수: {rules.Count}");
            foreach (var r in rules)
                Log($"  · \"{r.OldText}\" → \"{r.NewText}\"");
            Log($"대상: {selectedFiles.Count}개\n");

            // 진행 상태 UI 초기화
            int totalFiles = alreadyOpenFiles.Count + zwcadFiles.Count;
            _progressBar.Minimum = 0;
            // Maximum is kept at 1 or more, so the bar stays valid when no file is counted; the
            // per-file updates clamp Value to it.
            _progressBar.Maximum = Math.Max(1, totalFiles);
            _progressBar.Value = 0;
            _progressBar.Visible = true;
            _progressLabel.Text = $"0 / {totalFiles} — 시작 중...";
            _progressLabel.Visible = true;

            int totalReplaced = 0;
            int filesProcessed = 0;
            int filesFailed = 0;
            int filesSkipped = 0;

            int processedCounter = 0;
            var swChange = Stopwatch.StartNew();

            // ===== 이미 open 된 파일: Document API 로 인-메모리 규칙 적용 =====
            if (alreadyOpenFiles.Count > 0)
            {
                await Task.Run(() =>
                {
                    int localProc = 0, localFail = 0, localRep = 0;
                    foreach (var (fp, doc) in alreadyOpenFiles)
                    {
                        // processedCounter is shared by both phases, so the closed-file progress
                        // continues from where the open-file count ended instead of restarting at
                        // 1.
                        int pc = Interlocked.Increment(ref processedCounter);
                        var fname = Path.GetFileName(fp);
                        // Invoke blocks the worker until the UI thread applies the update, so
                        // progress controls are only touched on the thread that owns them.
                        Invoke((Action)(() =>
                        {
                            _progressBar.Value = Math.Min(pc, _progressBar.Maximum);
                            // pc - 1 is passed because the current file has only just started; for
                            // the 3rd of 10 files the status reports 2 done.
                            _progressLabel.Text = FormatTimeStatus(pc - 1, totalFiles, swChange) + " — " +
                                                  (fname.Length > 30 ? fname.Substring(0, 30) + "…" : fname);
                        }));

                        try
                        {
                            int r = ProcessLoadedDocument(doc, fp, rules);
                            if (r >= 0) { localProc++; localRep += r; }
                            else localFail++;
                        }
                        catch (Exception ex)
                        {
                            Log($"  ✗ {fname} : {ex.Message}");
                            localFail++;
                        }
                    }
                    // These totals are written from the worker thread, but the closed-file phase
                    // only starts after this await completes, so the two phases never update them
                    // at the same time.
                    filesProcessed += localProc; filesFailed += localFail; totalReplaced += localRep;
                });
            }

            // ===== 닫힌 파일: 기존 외부 ZWCAD 창 경로 (인스턴스 1개 공유 + SetVariable 안전망) =====
            // ★ 호환성: 외부 ZWCAD 가 다른 작업 끝내는 중이어도 별도 인스턴스 띄우지 않고 그 창에 추가.
            if (zwcadFiles.Count > 0)
            {
                // 지역 카운터 — worker 끝나면 합산.
                int localProc = 0, localFail = 0, localRep = 0;

                await Task.Run(() =>
                {
                    dynamic zw = GetOrLaunchZwcad();
                    if (zw == null)
                    {
                        Log("[오류] ZWCAD 자동 실행 실패. ZWCAD 설치 여부를 확인하세요.");
                        // When no instance is available, every closed file counts as failed and
                        // none counts as processed.
                        localFail = zwcadFiles.Count;
                        return;
                    }

                    // OPEN/SAVEAS/CLOSE 사이 dialog/경고/쿼리 자동 거부
                    // FILEDIA=0           — 파일 다이얼로그 비활성
                    // CMDDIA=0            — 명령어별 dialog 비활성
                    // EXPERT=5            — 확인 쿼리 모두 예스로 응답
                    // ISAVEBAK=0          — .bak 생성 비활성 (자체 백업이 이미 있음)
                    try { zw.SetVariable("FILEDIA", (short)0); } catch { /* ignore */ }
                    try { zw.SetVariable("CMDDIA", (short)0);  } catch { /* ignore */ }
                    try { zw.SetVariable("EXPERT", (short)5);  } catch { /* ignore */ }
                    try { zw.SetVariable("ISAVEBAK", (short)0); } catch { /* ignore */ }

                    // ★ ZWCAD 화면 숨김 — 일괄 OPEN/변경/SAVEAS/CLOSE 동안 ZWCAD 창을 보이지 않게 함.
                    //   자동 실행한 ZWCAD 만 숨김. 숨김 실패 시에도 계속 진행.
                    bool origVisible = true;
                    bool restoreVisibleOK = false;
                    // Only an instance this form started itself is hidden, so a window the user
                    // already had open stays as it was.
                    if (_autoLaunchedZwcad)
                    {
                        try { origVisible = zw.Visible; } catch { /* 기본 true 유지 */ }
                        // restoreVisibleOK is set only after the hide succeeds, so the finally
                        // block never changes visibility it did not change here.
                        try { zw.Visible = false; restoreVisibleOK = true; }
                        catch { Log($"    ! ZWCAD 숨김 실패 — 가시 상태로 진행"); }
                    }

                    try
                    {
                    for (int i = 0; i < zwcadFiles.Count; i++)
                    {
                        string filePath = zwcadFiles[i];

                        // ★ 치명적: 매 파일마다 zw가 살아있는지 확인 (ZWCAD 자동종료/죽음 대비)
                        // 죽으면 남은 파일들은 stale zw 쓰면 COM 예외 폭주 → 일괄 실패 처리
                        bool alive = false;
                        // Reading Name is a cheap call that throws once the COM server is gone; if
                        // it throws, the code tries to reattach to a running instance before
                        // giving up on the rest.
                        try { string t = zw.Name; alive = true; } catch { }
                        if (!alive)
                        {
                            try { zw = System.Runtime.InteropServices.Marshal.GetActiveObject("ZwCAD.Application"); alive = true; } catch { }
                        }
                        if (!alive)
                        {
                            // With 10 files and a lost connection at i = 4, the 6 files from index
                            // 4 onward are counted as failed and the loop ends.
                            int remaining = zwcadFiles.Count - i;
                            Log($"  ✗ ZWCAD 연결 끊김 — 남은 {remaining}개 파일 스킵");
                            localFail += remaining;
                            break;
                        }

                        int pc = Interlocked.Increment(ref processedCounter);
                        var fname = Path.GetFileName(filePath);
                        Invoke((Action)(() =>
                        {
                            _progressBar.Value = Math.Min(pc, _progressBar.Maximum);
                            _progressLabel.Text = FormatTimeStatus(pc - 1, totalFiles, swChange) + " — " +
                                                  (fname.Length > 30 ? fname.Substring(0, 30) + "…" : fname);
                        }));

                        // A negative return means the file failed; zero or more is the number of
                        // replacements and counts as processed.
                        int n = ProcessOneViaZwcad(zw, filePath, rules);
                        if (n < 0) localFail++;
                        else { localProc++; localRep += n; }
                    }
                    }
                    finally
                    {
                        // ★ 화면 숨김 성공했을 때만 복원
                        if (restoreVisibleOK)
                        {
                            try { zw.Visible = origVisible; } catch { }
                        }

                        // ★ 원래 값으로 복원 — 안 해주면 외부 사용자의 SAVEAS dialog 가
                        // FILEDIA=0 / ISAVEBAK=0 영향으로 응답 없게 됨.
                        try { zw.SetVariable("FILEDIA", (short)1); } catch { }
                        // These values are set to 1, 1, 0 and 1 in every case, not read back from
                        // what the instance had before the run.
                        try { zw.SetVariable("CMDDIA",  (short)1); } catch { }
                        try { zw.SetVariable("EXPERT",  (short)0); } catch { }
                        try { zw.SetVariable("ISAVEBAK", (short)1); } catch { }
                    }
                });

                // worker 끝나면 로컬 → 합산
                filesProcessed += localProc;
                filesFailed    += localFail;
                totalReplaced  += localRep;
            }

            swChange.Stop();
            Log($"\n=== 완료 ===");
            Log($"성공: {filesProcessed}개 / 실패: {filesFailed}개 / 스킵: {filesSkipped}개");
            Log($"총 변경: {totalReplaced}개 텍스트  (소요 {FormatSec(swChange.Elapsed.TotalSeconds)})");

            // 실행 로그 자동 저장 — 사용자가 결과를 캡처할 필요 없이 파일로 남김.
            // 폴더에 누적 저장됨 (파일명 _DwgTextReplacer_log.txt, 매번 append + 경계)
            try
            {
                // The log goes into the drawings folder and is appended, so one file collects
                // every run; UTF-8 is written without a BOM so appended runs do not insert BOM
                // bytes mid-file.
                string logPath = System.IO.Path.Combine(_pathBox.Text, "_DwgTextReplacer_log.txt");
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("════════════════════════════════════════════════════════════");
                sb.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] user: {Environment.UserName}");
                // The log box text is written as it is after the summary lines, so the saved file
                // matches what the user saw.
                sb.AppendLine(_logBox.Text);
                sb.AppendLine();
                System.IO.File.AppendAllText(logPath, sb.ToString(), new System.Text.UTF8Encoding(false));
            }
            catch { /* 로그 저장 실패해도 메인 완료는 정상 */ }

            _statusLabel.Text = $"완료. 처리 {filesProcessed}, 변경 {totalReplaced}, 스킵 {filesSkipped}.";
            _changeBtn.Enabled = true;
            // The bar is filled before hiding so the final value is consistent even if some files
            // were skipped or failed.
            _progressBar.Value = _progressBar.Maximum;
            _progressLabel.Text = "완료";
            _progressBar.Visible = false;
            _progressLabel.Visible = false;

            string skipNote = (filesSkipped > 0) ? $"\n\n⏭ 스킵 {filesSkipped}개" : "";
            MessageBox.Show(
                $"완료!\n\n파일 {filesProcessed}개 처리, {totalReplaced}개 변경.\n" +
                $"변경된 파일만 .bak 백업됨.{skipNote}",
                "결과", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            finally
            {
                ShutdownZwcadAfterWork();
            }
        }
        #endregion
    }
}
