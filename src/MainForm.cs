/*
 * Lets the user pick a folder from a drive tree that loads its subfolders only when expanded, list
 * the .dwg files in that folder with an optional name filter, select files, and define either one
 * old-to-new text pair or a list of such pairs. The constructor builds the controls, fills the
 * tree with ready drives, then restores the last used folder from a settings file under the user's
 * application-data folder. Selecting a tree node reloads the file list and rewrites that settings
 * file. The shared _rules list decides the mode: the rule editor replaces it, refresh clears it,
 * and while it is non-empty the two single-text boxes are disabled. GetActiveRules turns whichever
 * source is active into the list of pairs that the find and change actions receive.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;

// ACadSharp 기반 DWG 텍스트 변경 도구 (.NET Framework 4.8 / ZWCAD 용)

namespace DateChanger
{
    public partial class MainForm : Form
    {
        TextBox _oldText, _newText;
        Button _changeBtn, _refreshBtn, _ruleBtn, _restoreBtn;
        Label _modeLabel;
        ProgressBar _progressBar;
        Label _progressLabel;
        TextBox _filterBox;
        TreeView _folderTree;
        /// <summary>
        /// Set by RefreshFiles to the folder it was asked to list, even when that folder turns out
        /// to be empty or missing.
        /// </summary>
        string _lastRefreshPath;
        ListBox _fileList;
        RichTextBox _logBox;
        TextBox _pathBox;
        CheckBox _chkIgnoreCase, _chkWholeWord;
        Label _statusLabel;
        bool _autoLaunchedZwcad;
        int _autoLaunchedZwcadPid = -1;

        /// <summary>
        /// Ordered (old, new) pairs; an empty list means single-pair mode, and callers only ever
        /// receive copies of it through GetActiveRules.
        /// </summary>
        readonly List<(string, string)> _rules = new List<(string, string)>();

        // 마지막 사용 폴더 저장 위치: %APPDATA%\DwgTextReplacer\settings.txt
        static string SettingsPath
        {
            // Only computes the path; the folder is created lazily by SaveLastFolder, so the path
            // may point to nothing yet.
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DwgTextReplacer");
                return Path.Combine(dir, "settings.txt");
            }
        }

        public MainForm()
        {
            Text = "DwgTextReplacer v1.18    │    사용기한 ~ " + ExpiryDate.ToString("yyyy.MM.dd");
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("맑은 고딕", 9f);
            ClientSize = new Size(970, 815);
            MinimumSize = new Size(990, 855);
            StartPosition = FormStartPosition.CenterScreen;
            // BuildUI must run first because LoadDrives and LoadSavedFolder write into controls it
            // creates.
            BuildUI();
            LoadDrives();
            // May call RefreshFiles, which reads _pathBox and _filterBox and fills _fileList, so
            // it has to come after BuildUI.
            LoadSavedFolder();
        }

        void LoadSavedFolder()
        {
            // Any I/O or read failure is swallowed, and the form simply starts with no folder
            // shown.
            try
            {
                if (!File.Exists(SettingsPath)) return;
                foreach (string rawLine in File.ReadAllLines(SettingsPath, Encoding.UTF8))
                {
                    // Strips a leading byte-order mark if one survived on the first line, so the
                    // "LastFolder=" prefix test still matches.
                    string line = rawLine.TrimStart('\uFEFF');
                    // Lines without the key are skipped; only the first line that has it is used,
                    // because the loop breaks right after handling it.
                    if (!line.StartsWith("LastFolder=")) continue;

                    string folder = line.Substring("LastFolder=".Length).Trim();
                    // A saved folder that no longer exists is ignored, and the path box stays
                    // empty.
                    if (Directory.Exists(folder))
                    {
                        _pathBox.Text = folder;
                        // The path box must hold the folder before this call, because RefreshFiles
                        // reads the folder from it; the tree is not expanded to match.
                        RefreshFiles();
                    }
                    break;
                }
            }
            catch { }
        }

        void SaveLastFolder(string path)
        {
            try
            {
                // Creates the application-data subfolder on first save, since SettingsPath does
                // not create it.
                string dir = Path.GetDirectoryName(SettingsPath);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                // Replaces the whole file with a single line and no byte-order mark, e.g.
                // "LastFolder=D:\Drawings\r\n", which LoadSavedFolder reads back as "D:\Drawings".
                File.WriteAllText(SettingsPath, "LastFolder=" + path + "\r\n", new UTF8Encoding(false));
            }
            catch { }
        }

        void BuildUI()
        {
            var oldLabel = new Label { Text = "기존 텍스트:", Left = 10, Top = 16, Width = 80, Height = 22 };
            _oldText = new TextBox { Left = 90, Top = 13, Width = 180, Height = 22, BackColor = Color.MistyRose, Font = new Font("Consolas", 10f), Text = "" };
            var arrowLabel = new Label { Text = "→", Left = 275, Top = 16, Width = 20, Font = new Font(Font, FontStyle.Bold) };
            var newLabel = new Label { Text = "새 텍스트:", Left = 300, Top = 16, Width = 70 };
            _newText = new TextBox { Left = 370, Top = 13, Width = 180, Height = 22, BackColor = Color.LightSkyBlue, Font = new Font("Consolas", 10f), Text = "" };

            _ruleBtn = new Button { Text = "다중 텍스트 변경", Left = 555, Top = 11, Width = 130, Height = 28, BackColor = Color.LavenderBlush };
            _ruleBtn.Click += OnRuleEditClick;

            _modeLabel = new Label
            {
                Left = 10, Top = 540, Width = 945, Height = 20,
                Text = "모드: 단일 변경 (빨간칸 → 파란칸)",
                ForeColor = Color.DarkSlateGray,
                Font = new Font(Font, FontStyle.Italic)
            };

            var findBtn = new Button { Text = "찾기", Left = 695, Top = 8, Width = 80, Height = 35, BackColor = Color.LightBlue };
            findBtn.Click += (s, ev) => FindAndApply();

            _changeBtn = new Button { Text = "텍스트 바꾸기", Left = 778, Top = 8, Width = 110, Height = 35, Font = new Font(Font, FontStyle.Bold), BackColor = Color.LightYellow };
            _changeBtn.Click += OnChangeClick;

            _refreshBtn = new Button { Text = "새로고침", Left = 890, Top = 8, Width = 65, Height = 35 };
            // Resets both text boxes and the rule list, returning to single mode, then re-reads
            // the folder from disk; the filter text is kept.
            _refreshBtn.Click += (s, ev) =>
            {
                _oldText.Text = "";
                _newText.Text = "";
                _rules.Clear();
                UpdateModeLabel();
                RefreshFiles();
            };

            var pathLabel = new Label { Text = "현재 폴더:", Left = 10, Top = 50, Width = 70 };
            _pathBox = new TextBox { Left = 80, Top = 47, Width = 580, Height = 22, ReadOnly = true, BackColor = SystemColors.Control };

            // Each check box starts from its option field and writes back to it on every change,
            // so find and change read the current state without querying the control.
            _chkIgnoreCase = new CheckBox { Text = "대소문자 무시", Left = 670, Top = 49, Width = 130, Height = 22, Checked = _optIgnoreCase };
            _chkIgnoreCase.CheckedChanged += (s, ev) => { _optIgnoreCase = _chkIgnoreCase.Checked; };
            _chkWholeWord = new CheckBox { Text = "전체 단어만", Left = 810, Top = 49, Width = 145, Height = 22, Checked = _optWholeWord };
            _chkWholeWord.CheckedChanged += (s, ev) => { _optWholeWord = _chkWholeWord.Checked; };
            new ToolTip().SetToolTip(_chkIgnoreCase, "켜면 'sm355' = 'SM355' 모두 매칭 (찾기/텍스트 바꾸기 모두 적용)");
            new ToolTip().SetToolTip(_chkWholeWord, "켜면 'REV' 찾아도 'REVOLVED' 는 매칭 안 됨 (단어 경계)");

            // HideSelection off keeps the chosen folder highlighted after focus moves to the file
            // list.
            _folderTree = new TreeView { Left = 10, Top = 80, Width = 280, Height = 430, HideSelection = false };
            _folderTree.BeforeExpand += OnTreeBeforeExpand;
            _folderTree.AfterSelect += OnTreeSelect;

            var fileListLabel = new Label { Text = "DWG 파일 (선택 = 처리 대상 · Shift/Ctrl 다중 선택)", Left = 300, Top = 80, Width = 400, Font = new Font(Font, FontStyle.Bold) };

            var selectAllBtn = new Button { Text = "전체 선택", Left = 695, Top = 76, Width = 85, Height = 24 };
            selectAllBtn.Click += (s, ev) =>
            {
                // Selects items one at a time; in MultiExtended mode this adds to the selection
                // instead of replacing it.
                for (int i = 0; i < _fileList.Items.Count; i++)
                    _fileList.SetSelected(i, true);
            };
            var clearSelBtn = new Button { Text = "전체 해제", Left = 785, Top = 76, Width = 85, Height = 24 };
            clearSelBtn.Click += (s, ev) => { _fileList.ClearSelected(); };

            _restoreBtn = new Button { Text = "되돌리기", Left = 875, Top = 76, Width = 80, Height = 24, BackColor = Color.LightCoral, Font = new Font(Font, FontStyle.Bold) };
            _restoreBtn.Click += OnRestoreClick;
            new ToolTip().SetToolTip(_restoreBtn, "선택된 파일을 변경 전 최초 상태로 원상복구합니다");

            var filterLabel = new Label { Text = "필터:", Left = 300, Top = 108, Width = 40 };
            _filterBox = new TextBox { Left = 340, Top = 105, Width = 615, Height = 22, Font = new Font("Consolas", 9f), BackColor = Color.LightGoldenrodYellow };
            new ToolTip().SetToolTip(_filterBox, "파일명 부분 일치 필터 (대소문자 무시). 비우면 전체 표시.");
            // Every keystroke re-enumerates the folder from disk and clears the current file
            // selection.
            _filterBox.TextChanged += (s, ev) => { RefreshFiles(); };

            // MultiExtended allows Shift range and Ctrl toggle selection; the selected names are
            // the files that get processed.
            _fileList = new ListBox { Left = 300, Top = 135, Width = 655, Height = 170, SelectionMode = SelectionMode.MultiExtended, Font = new Font("Consolas", 9f) };

            var logLabel = new Label { Text = "처리 결과:", Left = 300, Top = 315, Width = 100, Font = new Font(Font, FontStyle.Bold) };
            _logBox = new RichTextBox { Left = 300, Top = 335, Width = 655, Height = 195, ReadOnly = true, BackColor = Color.Black, ForeColor = Color.LightGreen, Font = new Font("Consolas", 9f) };

            _statusLabel = new Label
            {
                Left = 10, Top = 565, Width = 945, Height = 22,
                Text = "준비됨. 좌측 폴더 선택 → DWG 선택 → 기존/새 텍스트 입력 또는 [다중 텍스트 변경] → [찾기] 로 매치 선별 → [텍스트 바꾸기]",
                ForeColor = Color.DarkBlue
            };

            _progressBar = new ProgressBar { Left = 10, Top = 595, Width = 700, Height = 22, Style = ProgressBarStyle.Continuous, Visible = false };
            _progressLabel = new Label { Left = 720, Top = 597, Width = 235, Height = 20, Text = "", ForeColor = Color.DarkGreen, Font = new Font("Consolas", 9f), Visible = false };

            var helpBox = new RichTextBox
            {
                Left = 10, Top = 625, Width = 945, Height = 155,
                ReadOnly = true,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.Ivory,
                Font = new Font("Malgun Gothic", 9f),
                ScrollBars = RichTextBoxScrollBars.Vertical
            };

            var noticeLabel = new Label
            {
                Text = "※ 본 프로그램은 Contoso의 자산이므로 외부 반출 / 임의 변경을 금합니다.",
                Left = 10, Top = 788, Width = 600, Height = 22,
                ForeColor = Color.Red,
                Font = new Font("맑은 고딕", 9f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };

            // Whole-day difference between the two dates at midnight. For example, an expiry date
            // nine days after today gives 9, and the label turns red once this is 30 or less,
            // including negative values after expiry.
            int daysLeft = (ExpiryDate.Date - DateTime.Now.Date).Days;
            var expiryLabel = new Label
            {
                Text = "사용 기한: " + ExpiryDate.ToString("yyyy.MM.dd") + "  (잔여 " + daysLeft.ToString() + "일)",
                Left = 615, Top = 788, Width = 340, Height = 22,
                ForeColor = daysLeft <= 30 ? Color.Red : Color.DarkSlateBlue,
                Font = new Font("맑은 고딕", 9f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleRight
            };

            helpBox.Text =
                "┌─ 사용 설명 ──────────────────────────────────────────────────────────────────────────\n" +
                "│ ① 좌측 폴더 트리에서 DWG 폴더 선택  (마지막 사용 폴더는 자동 로드)\n" +
                "│ ② 우측 리스트에서 변경할 DWG 선택 (Shift=범위, Ctrl=개별 추가, [전체 선택] 버튼)\n" +
                "│ ③ 상단 [기존 텍스트] → [새 텍스트] 입력   (여러 규칙은 [다중 텍스트 변경] 에서 엑셀 복사-붙여넣기)\n" +
                "│ ④ [찾기] 로 매치 목록 확인·개별 선별  →  [텍스트 바꾸기] 로 일괄 변경\n" +
                "│ ⑤ 실수 시 [되돌리기] — 선택된 파일을 맨 처음 상태(.bak)로 복원\n" +
                "├─ 기능 안내 ──────────────────────────────────────────────────────────────────────────\n" +
                "│ • 지원 엔티티: Text / MText / Attribute / Dimension / MultiLeader / Table 셀 전체\n" +
                "│ • 블록 내부 텍스트도 자동 검색 및 변경 (일람표·네임플레이트 포함)\n" +
                "│ • ZWCAD 에 이미 열린 도면: 자동 감지 → 파일 I/O 없이 실시간 변경 (화면 즉시 반영)\n" +
                "│ • AC1015/AC1018 등 구형 포맷: ZWCAD 경유 자동 처리 (체크박스 설정 불필요)\n" +
                "│ • 첫 변경 시 원본을 .bak 로 자동 백업 (이후 누적 변경 가능)\n" +
                "│ • 규칙 편집 대화상자: [불러오기...] / [저장...] 버튼으로 .tsv 재사용\n" +
                "└──────────────────────────────────────────────────────────────────────────────────────";

            Controls.AddRange(new Control[]
            {
                oldLabel, _oldText, arrowLabel, newLabel, _newText, _ruleBtn, findBtn, _changeBtn, _refreshBtn,
                pathLabel, _pathBox, _chkIgnoreCase, _chkWholeWord, _folderTree, fileListLabel, selectAllBtn, clearSelBtn,
                _restoreBtn, filterLabel, _filterBox, _fileList, logLabel, _logBox, _modeLabel, _statusLabel,
                _progressBar, _progressLabel, helpBox, noticeLabel, expiryLabel
            });
        }

        void LoadDrives()
        {
            _folderTree.Nodes.Clear();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                // Drives that are not ready, such as an empty removable drive, are skipped so that
                // reading their root directory cannot fail.
                if (!drive.IsReady) continue;
                // Tag carries the full path that OnTreeBeforeExpand and OnTreeSelect read; the
                // visible text is only the drive name.
                var node = new TreeNode(drive.Name) { Tag = drive.RootDirectory.FullName };
                // A placeholder child makes the expand glyph appear, and OnTreeBeforeExpand swaps
                // it for real subfolders on first expand.
                node.Nodes.Add("dummy");
                _folderTree.Nodes.Add(node);
            }
        }

        void OnTreeBeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            TreeNode node = e.Node;
            // Loads a node only once: after the first expand it no longer has a lone placeholder
            // child, so later expands do nothing.
            if (node.Nodes.Count != 1 || node.Nodes[0].Text != "dummy") return;

            node.Nodes.Clear();
            try
            {
                // Sorting by full path orders siblings by name, because they share the same parent
                // prefix.
                foreach (string dir in Directory.GetDirectories((string)node.Tag).OrderBy(d => d))
                {
                    // A per-entry try means one bad subfolder is dropped without ending the
                    // listing of the rest.
                    try
                    {
                        var child = new TreeNode(Path.GetFileName(dir)) { Tag = dir };
                        try
                        {
                            // Adds a placeholder only when the subfolder has subfolders of its
                            // own; if probing fails, for example on access denied, the child gets
                            // no expand glyph.
                            if (Directory.GetDirectories(dir).Any())
                                child.Nodes.Add("dummy");
                        }
                        catch { }
                        node.Nodes.Add(child);
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                // The placeholder was already cleared, so a parent that cannot be read is left
                // with no children after the error is logged.
                Log("폴더 읽기 오류: " + ex.Message);
            }
        }

        void OnTreeSelect(object sender, TreeViewEventArgs e)
        {
            // Nodes without a string Tag, such as a placeholder, are ignored and leave the current
            // folder unchanged.
            string path = e.Node?.Tag as string;
            if (path == null) return;
            _pathBox.Text = path;
            RefreshFiles();
            // Saves on every folder selection, so the settings file always holds the most recently
            // selected folder.
            SaveLastFolder(path);
        }

        void RefreshFiles()
        {
            string folder = _pathBox.Text;
            _lastRefreshPath = folder;
            _fileList.Items.Clear();
            // An empty or missing folder leaves the list cleared and the status text unchanged.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;

            string filter = _filterBox != null ? _filterBox.Text : "";
            int total = 0;
            int shown = 0;
            try
            {
                // total counts every .dwg in the folder, while shown counts only the names that
                // pass the filter.
                foreach (string file in Directory.GetFiles(folder, "*.dwg").OrderBy(f => f))
                {
                    total++;
                    string name = Path.GetFileName(file);
                    // Case-insensitive substring match on the file name only. For example, the
                    // filter "a-1" keeps "PLAN-A-101.dwg", and with 12 files of which 3 match, the
                    // status reads "3 / 12".
                    if (string.IsNullOrEmpty(filter) || name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _fileList.Items.Add(name);
                        shown++;
                    }
                }

                if (string.IsNullOrEmpty(filter))
                    _statusLabel.Text = "DWG 파일 " + total + "개 발견.";
                else
                    _statusLabel.Text = "DWG 파일 " + shown + " / " + total + "개 (필터: \"" + filter + "\")";
            }
            catch (Exception ex)
            {
                Log("파일 목록 오류: " + ex.Message);
            }
        }

        void OnRuleEditClick(object sender, EventArgs e)
        {
            using (var dlg = new RuleEditorDialog(_rules))
            {
                // Cancel leaves _rules untouched; on OK its contents are replaced in place with
                // the dialog's pairs, so the same list object stays in use.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                _rules.Clear();
                _rules.AddRange(dlg.Rules);
                UpdateModeLabel();
            }
        }

        void UpdateModeLabel()
        {
            // With no rules, the single boxes are re-enabled, so clearing the rule list in the
            // editor returns to single mode.
            if (_rules.Count == 0)
            {
                _modeLabel.Text = "모드: 단일 변경 (빨간칸 → 파란칸)";
                _modeLabel.ForeColor = Color.DarkSlateGray;
                _oldText.Enabled = true;
                _newText.Enabled = true;
                return;
            }
            _modeLabel.Text = "모드: 다중 규칙 변경 (" + _rules.Count + "개 규칙 적용) — 단일 입력칸 비활성";
            _modeLabel.ForeColor = Color.DarkMagenta;
            // The boxes keep their text while disabled, but GetActiveRules ignores that text
            // whenever rules exist.
            _oldText.Enabled = false;
            _newText.Enabled = false;
        }

        // 다중 규칙이 있으면 그 복사본, 없으면 단일 입력칸 규칙 (기존 텍스트가 비면 null)
        List<(string, string)> GetActiveRules()
        {
            // Returns a copy, so callers can reorder or consume the list without changing the
            // saved rules.
            if (_rules.Count > 0)
                return new List<(string, string)>(_rules);

            string oldText = _oldText.Text;
            string newText = _newText.Text;
            // An empty old text gives null, meaning there is nothing to search for; an empty new
            // text is allowed and is passed on unchanged.
            if (string.IsNullOrEmpty(oldText)) return null;
            return new List<(string, string)> { (oldText, newText) };
        }
    }
}
