using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace DateChanger
{
    // ──────────────────────────────────────────────────────────
    //  메인 폼
    // ──────────────────────────────────────────────────────────
    public partial class MainForm : Form
    {
        private object GetOrLaunchZwcad()
        {
            // 1) 실행 중이면 그대로 붙기
            try
            {
                // Attaching to a running instance leaves _autoLaunchedZwcad unset, so the user's
                // own ZwCAD is never quit by the cleanup.
                return Marshal.GetActiveObject("ZwCAD.Application");
            }
            catch { /* not running */ }

            // 2) 새로 띄우기 — 실행 시점의 ZWCAD PID 스냅샷을 떠서 새로 뜬 PID 식별
            try
            {
                // The snapshot has to be taken before CreateObject; any ZwCAD process missing
                // from it afterwards is taken to be the instance started here, and its PID is the
                // target of the forced kill later on.
                var before = new HashSet<int>();
                try
                {
                    foreach (var p in Process.GetProcessesByName("ZwCAD"))
                        before.Add(p.Id);
                }
                catch { }

                dynamic app = Microsoft.VisualBasic.Interaction.CreateObject("ZwCAD.Application");
                // The flag is set as soon as the object exists, so later cleanup quits this
                // instance even when no PID was found or initialization never finished.
                _autoLaunchedZwcad = true;

                // 새로 뜬 PID 찾기
                try
                {
                    // Only the first new PID is kept. If another ZwCAD starts at the same moment,
                    // the wrong process can be recorded.
                    foreach (var p in Process.GetProcessesByName("ZwCAD"))
                    {
                        if (!before.Contains(p.Id))
                        {
                            _autoLaunchedZwcadPid = p.Id;
                            break;
                        }
                    }
                }
                catch { }

                // 초기화 완료 대기 — Documents 속성 접근에 성공할 때까지 최대 15초 폴링
                bool ready = false;
                // Polls at most 30 times with a 500 ms sleep, about 15 seconds. If Documents never
                // answers, the app is still returned and the log reports the delay.
                for (int i = 0; i < 30; i++)
                {
                    try
                    {
                        var cnt = (int)app.Documents.Count;     // 명시적으로 접근해 자동화 인터페이스 안정화
                        ready = true;
                        break;
                    }
                    catch
                    {
                        System.Threading.Thread.Sleep(500);
                    }
                }

                // 백그라운드 진행: Visible=false 시도 (지원되는 경우만 효과)
                try { app.Visible = false; }
                catch { /* 일부 ZWCAD 버전은 미지원 → 무시 */ }

                // This can run on a worker thread, so the log call is marshalled to the UI thread.
                // A failed Invoke, for example while the form is closing, is ignored.
                try { Invoke(new Action(() => Log($"[알림] ZWCAD 를 백그라운드로 자동 실행했습니다. (PID {_autoLaunchedZwcadPid}, 초기화 {(ready ? "완료" : "지연")})"))); } catch { }
                return app;
            }
            catch
            {
                return null;
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cleanup runs whenever the form closes, so a ZwCAD started in the background does not
            // outlive the tool.
            base.OnFormClosing(e);
            // 강제 종료 경로 — 자동 기동된 ZWCAD 가 살아 있다면 정리
            ShutdownAutoLaunchedZwcad();
        }

        // 작업 종료(찾기/검색 끝) 후 자동 기동 ZWCAD 정리.
        // 우리가 띄운 ZWCAD 가 없으면 아무 것도 하지 않음 (사용자 ZWCAD 보호).
        private void ShutdownZwcadAfterWork()
        {
            if (_autoLaunchedZwcad)
            {
                ShutdownAutoLaunchedZwcad();
                return;
            }
            // 사용자가 처음에 띄워둔 ZWCAD 이면 유지 안내 로그만 남김
            try { Log("[정리] 사용자 ZWCAD 유지 (작업 도면은 닫힘)"); } catch { }
        }

        private void ShutdownAutoLaunchedZwcad()
        {
            if (!_autoLaunchedZwcad)
            {
                // 진단용 로그 (호출은 되었지만 자동 기동 아님)
                try { Log("[정리] 자동 기동 ZWCAD 없음 — 건너뜀"); } catch { }
                return;
            }

            try { Log($"[정리] 백그라운드 ZWCAD 종료 중... (PID {_autoLaunchedZwcadPid})"); } catch { }

            // 1) 활성화된 우리 인스턴스가 있으면 활성 Documents 닫고 Quit
            try
            {
                // This attaches to whichever ZwCAD is registered as active, not necessarily the
                // one started here. Documents are closed without saving before Quit.
                var act = Marshal.GetActiveObject("ZwCAD.Application");
                try
                {
                    foreach (var doc in (IEnumerable)((dynamic)act).Documents)
                    {
                        try { ((dynamic)doc).Close(false); } catch { }
                    }
                }
                catch { }
                try { ((dynamic)act).Quit(); } catch { }
            }
            catch { /* 이미 외부에서 종료됨 */ }

            // 2) PID 기반 강제 종료 (Quit 가 동작 안 했을 때 대비)
            if (_autoLaunchedZwcadPid > 0)
            {
                try
                {
                    var p = Process.GetProcessById(_autoLaunchedZwcadPid);
                    if (!p.HasExited)
                    {
                        // 2초 대기 후 그래도 살아있으면 Kill
                        if (!p.WaitForExit(2000))
                        {
                            try { p.Kill(); p.WaitForExit(2000); } catch { }
                        }
                    }
                }
                catch { }
            }

            try { Log("[정리] 종료 완료"); } catch { }
            // The state is reset at the end, so a second call, for example from OnFormClosing
            // after the work is done, only logs that there is nothing to skip.
            _autoLaunchedZwcad = false;
            _autoLaunchedZwcadPid = -1;
        }

        // 매칭/치환 — 옵션을 검색·치환에 적용
        internal static bool ContainsMatchPublic(string input, string pattern) => ContainsMatch(input, pattern);
        internal static string ApplyReplacePublic(string input, string oldVal, string newVal) => ApplyReplace(input, oldVal, newVal);

        private static bool ContainsMatch(string input, string pattern)
        {
            if (string.IsNullOrEmpty(input) || string.IsNullOrEmpty(pattern)) return false;
            // With neither option set, this is a plain ordinal substring test. Otherwise the
            // pattern is escaped so rule text is always matched literally.
            if (!_optIgnoreCase && !_optWholeWord)
                return input.IndexOf(pattern, StringComparison.Ordinal) >= 0;

            string p = Regex.Escape(pattern);
            // \b depends on word characters on both sides. A rule that starts or ends with
            // punctuation, such as "-A", can only match where the neighbouring character is a word
            // character.
            if (_optWholeWord) p = @"\b" + p + @"\b";
            RegexOptions r = _optIgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None;
            try { return Regex.IsMatch(input, p, r); }
            catch { return false; }
        }

        private static string ApplyReplace(string input, string oldVal, string newVal)
        {
            // Empty input or an empty old value returns the input unchanged. This also stops
            // string.Replace from throwing on an empty old value.
            if (string.IsNullOrEmpty(input) || string.IsNullOrEmpty(oldVal)) return input;
            if (!_optIgnoreCase && !_optWholeWord)
                return input.Replace(oldVal, newVal ?? "");

            string p = Regex.Escape(oldVal);
            if (_optWholeWord) p = @"\b" + p + @"\b";
            RegexOptions r = _optIgnoreCase ? RegexOptions.IgnoreCase : RegexOptions.None;
            // newVal 의 $ 리터럴 처리
            string rep = (newVal ?? "").Replace("$", "$$");
            try { return Regex.Replace(input, p, rep, r); }
            catch { return input; }
        }

        // 진행 시간 표시 — 경과 시간 + ETA (완료 후엔 "완료")
        private static string FormatTimeStatus(int done, int total, Stopwatch sw)
        {
            double elapsedSec = sw.Elapsed.TotalSeconds;
            string prefix = $"{done} / {total} — {FormatSec(elapsedSec)}";
            // No ETA is given until at least one item is done, which avoids dividing by zero.
            if (done <= 0) return prefix;
            if (done >= total) return prefix + " 완료";

            // ETA is the average time per item multiplied by the items left. For example, 10 s for
            // 4 of 10 gives 2.5 s each, so about 15 s remain.
            double rate = elapsedSec / done;      // 건당 초
            int remaining = total - done;
            double etaSec = rate * remaining;
            return $"{done} / {total} — {FormatSec(elapsedSec)} / ~{FormatSec(etaSec)} 남음";
        }

        private static string FormatSec(double s)
        {
            // Under 1 s the time is shown in ms, under 60 s in seconds with one decimal, and
            // beyond that as whole minutes and seconds. For example, 125.7 s shows as "2분 5초".
            if (s < 1.0) return (s * 1000.0).ToString("0") + "ms";
            if (s < 60) return s.ToString("0.0") + "초";
            int m = (int)(s / 60);
            int sec = (int)(s - m * 60);
            return $"{m}분 {sec}초";
        }

        // ── ACadSharp 도면의 모든 블록/속성 텍스트에서 규칙 매치 수집 ──
        private void CollectMatchesFromAcad(CadDocument doc, string path,
            List<(string oldVal, string newVal)> rules, List<MatchInfo> matches)
        {
            string fname = System.IO.Path.GetFileName(path);
            foreach (BlockRecord br in doc.BlockRecords)
            {
                var blockName = br.Name ?? "";
                // ModelSpace and PaperSpace are grouped under fixed names, not their record names.
                // Other blocks are grouped by name, with "" when the name is null.
                var groupKey = (br == doc.ModelSpace || br == doc.PaperSpace)
                    ? (br == doc.ModelSpace ? "ModelSpace" : "PaperSpace")
                    : blockName;

                foreach (Entity ent in br.Entities)
                {
                    TryCollectAcad(ent, path, fname, groupKey, rules, matches);
                    if (ent is Insert ins && ins.HasAttributes)
                    {
                        // Attribute hits are grouped under the owning group plus the inserted
                        // block's name, or "Insert" when there is no block.
                        var insertGroupKey = groupKey + " ▸ " + (ins.Block?.Name ?? "Insert");
                        foreach (AttributeEntity attr in ins.Attributes)
                            TryCollectAcad(attr, path, fname, insertGroupKey, rules, matches);
                    }
                }
            }
        }

        private static void TryCollectAcad(Entity ent, string path, string fname, string blockName,
            List<(string oldVal, string newVal)> rules, List<MatchInfo> matches)
        {
            string text = ExtractText(ent);
            if (string.IsNullOrEmpty(text)) return;
            string tag = EntityTypeTag(ent);
            // Entities with no type tag are skipped, even when they have text.
            if (tag == null) return;

            string layer = null;
            try { layer = ent.Layer?.Name; } catch { }

            string hex = ent.Handle.ToString("X");
            // Every matching rule adds its own MatchInfo, so one entity can appear several times.
            // Each ProposedText applies only that one rule to the original text.
            foreach (var (oldVal, newVal) in rules)
            {
                if (ContainsMatch(text, oldVal))
                {
                    matches.Add(new MatchInfo
                    {
                        FilePath = path,
                        FileName = fname,
                        Handle = hex,
                        EntityType = tag,
                        BlockName = blockName,
                        Layer = layer,
                        CurrentText = text,
                        ProposedText = ApplyReplace(text, oldVal, newVal),
                        MatchedRuleOld = oldVal,
                        MatchedRuleNew = newVal,
                        IsOpenDoc = false,
                    });
                }
            }
        }
    }
}
