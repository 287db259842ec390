/*
 * Runs a find-and-replace pass over the files selected in the list, driven by the active rules. It
 * first checks that there are rules and selected files, then attaches to a ZWCAD instance and maps
 * its already open drawings by full path. A background scan fills the shared FindContext with
 * candidate matches while the form shows progress. The user picks matches in a dialog and confirms
 * the count, and the chosen ones are passed, with the same ZWCAD instance and open-document map,
 * to ApplySelectedMatches.
 */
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
        private async void FindAndApply()
        {
            var context = new FindContext();
            // Gives the context a reference to this form while it runs the scan on a worker
            // thread.
            context.Owner = this;
            try
            {
                context.rules = GetActiveRules();
                if (context.rules == null || context.rules.Count == 0)
                {
                    MessageBox.Show("빨간칸에 기존 텍스트를 입력하거나 [다중 텍스트 변경] 으로 규칙을 추가하세요.");
                    return;
                }

                context.checkedFiles = new List<string>();
                // Builds each full path from the folder box plus the list item text, keeping only
                // highlighted rows.
                for (int i = 0; i < _fileList.Items.Count; i++)
                {
                    if (_fileList.GetSelected(i))
                        context.checkedFiles.Add(Path.Combine(_pathBox.Text, _fileList.Items[i].ToString()));
                }
                if (context.checkedFiles.Count == 0)
                {
                    MessageBox.Show("선택된 파일 없음.");
                    return;
                }

                context.sharedZwcad = GetOrLaunchZwcad();
                // Keys ignore case, so paths that differ only in letter case map to one entry; a
                // later document with the same name replaces an earlier one.
                context.openDocs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                if (context.sharedZwcad != null)
                {
                    try
                    {
                        foreach (object doc in context.sharedZwcad.Documents)
                        {
                            // Each document is read through dynamic COM access; one that throws or
                            // has an empty name is skipped so that the rest can still be mapped.
                            try
                            {
                                string fullName = (string)((dynamic)doc).FullName;
                                if (!string.IsNullOrEmpty(fullName))
                                    context.openDocs[fullName] = doc;
                            }
                            catch {}
                        }
                    }
                    catch {}
                }

                _logBox.Clear();
                Log("=== 찾기 시작 ===");
                Log("규칙 수: " + context.rules.Count);
                foreach (var rule in context.rules)
                {
                    Log("  · \"" + rule.Item1 + "\" → \"" + rule.Item2 + "\"");
                }
                Log("대상: " + context.checkedFiles.Count + "개\n");

                context.totalFind = context.checkedFiles.Count;
                // The bar runs from 0 to 100, a percentage, while the label text counts files
                // against totalFind.
                _progressBar.Minimum = 0;
                _progressBar.Maximum = 100;
                _progressBar.Value = 0;
                _progressBar.Visible = true;
                _progressLabel.Text = "0 / " + context.totalFind + " — 찾기 시작...";
                _progressLabel.Visible = true;

                context.allMatches = new List<MatchInfo>();
                context.findCounter = 0;
                context.swFind = Stopwatch.StartNew();

                // Forces case-insensitive, non-whole-word matching for the scan, then puts the
                // user's values back once the awaited task completes.
                bool savedIgnoreCase = _optIgnoreCase;
                bool savedWholeWord = _optWholeWord;
                _optIgnoreCase = true;
                _optWholeWord = false;
                await Task.Run(new Action(context.ScanFiles));
                _optIgnoreCase = savedIgnoreCase;
                _optWholeWord = savedWholeWord;

                context.swFind.Stop();
                _progressBar.Visible = false;
                _progressLabel.Visible = false;
                Log("\n찾기 완료: " + context.allMatches.Count + "개 후보 (현재 옵션 적용 전) — "
                    + FormatSec(context.swFind.Elapsed.TotalSeconds) + " 소요");

                if (context.allMatches.Count == 0)
                {
                    MessageBox.Show("매치된 텍스트가 없습니다.", "찾기 결과", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                using (var dialog = new MatchSelectorDialog(context.allMatches))
                {
                    DialogResult result = dialog.ShowDialog(this);
                    // Copies the option fields back into the checkboxes once the dialog closes,
                    // keeping them in step with the fields.
                    if (_chkIgnoreCase != null) _chkIgnoreCase.Checked = _optIgnoreCase;
                    if (_chkWholeWord != null) _chkWholeWord.Checked = _optWholeWord;
                    if (result != DialogResult.OK)
                    {
                        Log("\n취소됨.");
                        return;
                    }
                }

                // Only matches with Selected set are applied.
                var selected = context.allMatches.Where(m => m.Selected).ToList();
                if (selected.Count == 0)
                {
                    MessageBox.Show("선택된 매치가 없습니다.");
                    return;
                }

                if (MessageBox.Show(selected.Count + "개 매치를 변경합니다.\n원본은 .bak 로 자동 백업됩니다.\n진행할까요?",
                        "확인", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                    return;

                await ApplySelectedMatches(selected, context.sharedZwcad, context.openDocs);
            }
            finally
            {
                // Runs on every exit, including the early returns that happen before ZWCAD was
                // ever looked up.
                ShutdownZwcadAfterWork();
            }
        }
    }
}
