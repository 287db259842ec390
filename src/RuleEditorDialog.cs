/*
 * Edits a list of old-to-new text replacement rules in a two-column grid and hands them back
 * through Rules when OK is pressed. Rows can be typed, pasted from a two-column spreadsheet copy
 * with Ctrl+V, loaded from a tab-separated file, or saved to one. ReadRules is the one place that
 * turns grid rows into rules, used by OK and by saving; it drops the placeholder new row, rows
 * with an empty old text, and rows whose old text starts with '#'. UpdateStatus recounts the rows
 * after every cell edit, row add and row removal, so the label stays in step with the grid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace DateChanger
{
    public class RuleEditorDialog : Form
    {
        private DataGridView _grid;
        private Label _statusLabel;

        /// <summary>
        /// Stays empty until OK; Cancel leaves it unchanged, so the caller should read it only
        /// after an OK result.
        /// </summary>
        public List<(string Old, string New)> Rules { get; private set; } = new List<(string, string)>();

        // 칼럼 타이틀바 색 (주황 + 연두). 셀 배경은 타이틀보다 연하게.
        private static readonly Color OldHeaderColor = Color.FromArgb(255, 213, 170);
        private static readonly Color NewHeaderColor = Color.FromArgb(190, 230, 190);
        private static readonly Color OldCellBack = Color.FromArgb(255, 248, 235);
        private static readonly Color NewCellBack = Color.FromArgb(240, 252, 240);

        public RuleEditorDialog(List<(string Old, string New)> initial)
        {
            Text = "다중 텍스트 변경 — 엑셀 2열 복사 후 Ctrl+V";
            ClientSize = new Size(720, 460);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;

            var help = new Label
            {
                Left = 10,
                Top = 8,
                Width = 700,
                Height = 52,
                Text = "• 각 행에 [기존 텍스트] 와 [새 텍스트] 를 입력하세요  (Tab = 다음 셀, Enter = 다음 행)\n" +
                       "• [새 텍스트] 를 비우면 [기존 텍스트] 를 삭제합니다\n" +
                       "• 엑셀 2열 복사 후 첫 셀에 Ctrl+V · 행 헤더 선택 후 Delete = 행 삭제 · '#' 시작 행은 주석",
                ForeColor = System.Drawing.Color.DarkSlateGray
            };

            _grid = new DataGridView
            {
                Left = 10,
                Top = 64,
                Width = 700,
                Height = 314,
                AllowUserToAddRows = true,
                AllowUserToDeleteRows = true,
                AllowUserToResizeRows = true,
                AllowUserToResizeColumns = true,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersWidth = 40,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                EditMode = DataGridViewEditMode.EditOnEnter,
                ColumnHeadersHeight = 34,
                EnableHeadersVisualStyles = false,
                BackgroundColor = System.Drawing.SystemColors.Window
            };

            var colOld = new DataGridViewTextBoxColumn
            {
                Name = "colOld",
                HeaderText = "기존 텍스트",
                FillWeight = 100,
                MinimumWidth = 100,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = OldCellBack,
                    Font = new Font("Consolas", 10F)
                }
            };
            var colNew = new DataGridViewTextBoxColumn
            {
                Name = "colNew",
                HeaderText = "새 텍스트",
                FillWeight = 100,
                MinimumWidth = 100,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = NewCellBack,
                    Font = new Font("Consolas", 10F)
                }
            };
            _grid.Columns.AddRange(new DataGridViewColumn[] { colOld, colNew });

            // 칼럼 타이틀바 색·폰트
            colOld.HeaderCell.Style.BackColor = OldHeaderColor;
            colOld.HeaderCell.Style.ForeColor = System.Drawing.Color.Black;
            colOld.HeaderCell.Style.Font = new Font("맑은 고딕", 10F, FontStyle.Bold);
            colOld.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            colNew.HeaderCell.Style.BackColor = NewHeaderColor;
            colNew.HeaderCell.Style.ForeColor = System.Drawing.Color.Black;
            colNew.HeaderCell.Style.Font = new Font("맑은 고딕", 10F, FontStyle.Bold);
            colNew.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;

            // Seed rows go in before the change handlers are hooked up, so the first count comes
            // from the UpdateStatus call at the end of the constructor.
            foreach (var r in initial)
                _grid.Rows.Add(r.Old, r.New);

            _grid.CellValueChanged += (s, e) => UpdateStatus();
            _grid.RowsAdded += (s, e) => UpdateStatus();
            _grid.RowsRemoved += (s, e) => UpdateStatus();
            _grid.KeyDown += OnGridKeyDown;
            // With EditOnEnter the keys of a cell in edit go to its edit box, so Ctrl+V is taken
            // there too.
            _grid.EditingControlShowing += (s, e) => { e.Control.KeyDown -= OnGridKeyDown; e.Control.KeyDown += OnGridKeyDown; };

            _statusLabel = new Label
            {
                Left = 10,
                Top = 384,
                Width = 700,
                Height = 20,
                Text = "",
                ForeColor = System.Drawing.Color.DarkBlue
            };

            var btnClear = new Button
            {
                Text = "모두 지우기",
                Left = 10,
                Top = 410,
                Width = 90,
                Height = 32
            };
            // Rows.Clear raises no per-row change for the label, so the count is refreshed
            // explicitly.
            btnClear.Click += (s, e) => { _grid.Rows.Clear(); UpdateStatus(); };

            var btnExample = new Button
            {
                Text = "예시 삽입",
                Left = 105,
                Top = 410,
                Width = 85,
                Height = 32
            };
            btnExample.Click += (s, e) =>
            {
                // Replaces every row with three sample rules; RefreshEdit makes a cell that is in
                // edit mode show its new value instead of the text being typed.
                _grid.Rows.Clear();
                _grid.Rows.Add("SM355", "SM275");
                _grid.Rows.Add("HD22", "HD25");
                _grid.Rows.Add("REV.A", "REV.B");
                _grid.RefreshEdit();
                UpdateStatus();
            };

            var btnLoad = new Button
            {
                Text = "불러오기...",
                Left = 200,
                Top = 410,
                Width = 95,
                Height = 32,
                BackColor = System.Drawing.Color.LightYellow
            };
            btnLoad.Click += (s, e) => LoadRulesFromFile();

            var btnSave = new Button
            {
                Text = "저장...",
                Left = 300,
                Top = 410,
                Width = 85,
                Height = 32,
                BackColor = System.Drawing.Color.LightYellow
            };
            btnSave.Click += (s, e) => SaveRulesToFile();

            var okBtn = new Button
            {
                Text = "확인",
                Left = 500,
                Top = 410,
                Width = 100,
                Height = 32,
                DialogResult = DialogResult.OK
            };
            okBtn.Click += (s, e) =>
            {
                // Rules is taken from the grid only here, so edits are never handed back unless OK
                // is pressed.
                Rules = ReadRules();
                DialogResult = DialogResult.OK;
                Close();
            };

            var cancelBtn = new Button
            {
                Text = "취소",
                Left = 610,
                Top = 410,
                Width = 100,
                Height = 32,
                DialogResult = DialogResult.Cancel
            };

            AcceptButton = okBtn;
            CancelButton = cancelBtn;

            // Grid 안에서 Enter 는 행을 내려가도록 - AcceptButton 이 가로채지 않도록 그리드 포커스 시 해제
            _grid.Enter += (s, e) => AcceptButton = null;
            _grid.Leave += (s, e) => AcceptButton = okBtn;

            Controls.AddRange(new Control[] {
                help, _grid, _statusLabel,
                btnClear, btnExample, btnLoad, btnSave,
                okBtn, cancelBtn
            });

            UpdateStatus();
        }

        /// <summary>
        /// Handles Ctrl+V for both the grid and a cell's edit box: the clipboard text is split into
        /// lines and tabs and written into cells from the current cell onward, adding rows as
        /// needed.
        /// </summary>
        private void OnGridKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+V : 엑셀에서 복사한 2열 TSV 텍스트를 그리드에 붙여넣기
            if (e.Control && e.KeyCode == Keys.V)
            {
                try
                {
                    string text = Clipboard.GetText();
                    if (string.IsNullOrEmpty(text)) return;

                    // All line endings become \n first, so CRLF, CR-only and LF text all split the
                    // same way.
                    string[] lines = text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
                    // With no current cell the paste starts at the top-left; negative indexes are
                    // clamped to zero as well.
                    int startRow = _grid.CurrentCell != null ? _grid.CurrentCell.RowIndex : 0;
                    int startCol = _grid.CurrentCell != null ? _grid.CurrentCell.ColumnIndex : 0;
                    if (startRow < 0) startRow = 0;
                    if (startCol < 0) startCol = 0;

                    bool anyChanged = false;
                    // Example: "A\tB\r\nC\tD\r\n" pasted at row 0, column 0 gives lines "A\tB",
                    // "C\tD" and a final empty line that is skipped, filling rows 0 and 1 with A/B
                    // and C/D.
                    for (int i = 0; i < lines.Length; i++)
                    {
                        string line = lines[i];
                        // 마지막 빈 줄(클립보드 끝의 줄바꿈) 무시
                        if (i == lines.Length - 1 && string.IsNullOrEmpty(line)) continue;

                        string[] cells = line.Split('\t');
                        // The last grid row is the placeholder for new entries, so a target row
                        // must be below RowCount - 1; in an empty grid RowCount is 1, and pasting
                        // at row 0 first adds one real row.
                        int row = startRow + i;

                        // 행이 부족하면 행 추가
                        while (row >= _grid.RowCount - 1)
                            _grid.Rows.Add();

                        for (int j = 0; j < cells.Length; j++)
                        {
                            int col = startCol + j;
                            // Extra values in a line are dropped: three values pasted from the
                            // first column fill Old and New and lose the third, and pasting from
                            // the New column keeps only the first value of each line.
                            if (col >= _grid.Columns.Count) break;
                            _grid.Rows[row].Cells[col].Value = cells[j];
                            anyChanged = true;
                        }
                    }

                    // The key is marked handled only when at least one cell was written; otherwise
                    // the normal Ctrl+V handling still goes ahead.
                    if (anyChanged)
                    {
                        e.Handled = true;
                        e.SuppressKeyPress = true;
                        _grid.RefreshEdit();
                        UpdateStatus();
                    }
                }
                catch (Exception ex)
                {
                    // A clipboard read or cell write that throws ends the paste with a message;
                    // rows already written stay as they are.
                    MessageBox.Show("붙여넣기 실패: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Builds the rules in display order with values untrimmed; duplicates are kept, and an
        /// empty New cell becomes an empty string rather than skipping the row.
        /// </summary>
        private List<(string Old, string New)> ReadRules()
        {
            var result = new List<(string Old, string New)>();
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.IsNewRow) continue;
                string oldVal = row.Cells[0].Value != null ? row.Cells[0].Value.ToString() : "";
                string newVal = row.Cells[1].Value != null ? row.Cells[1].Value.ToString() : "";
                if (string.IsNullOrEmpty(oldVal)) continue;
                if (oldVal.TrimStart().StartsWith("#")) continue; // comment row
                result.Add((oldVal, newVal));
            }
            return result;
        }

        private void SaveRulesToFile()
        {
            // Saving goes through ReadRules, so comment rows and rows without an old text are
            // never written.
            var rules = ReadRules();
            if (rules.Count == 0)
            {
                MessageBox.Show("저장할 규칙이 없습니다.", "저장 불가",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (var dlg = new SaveFileDialog())
            {
                dlg.Filter = "TSV 파일 (*.tsv)|*.tsv|텍스트 파일 (*.txt)|*.txt|모든 파일 (*.*)|*.*";
                // The suggested file name carries the current date in yyMMdd form.
                dlg.FileName = "rules_" + System.DateTime.Now.ToString("yyMMdd") + ".tsv";
                dlg.DefaultExt = "tsv";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                try
                {
                    var sb = new System.Text.StringBuilder();
                    foreach (var r in rules)
                        sb.Append(r.Old).Append('\t').Append(r.New).AppendLine();
                    // One Old, tab, New line per rule, written as UTF-8 without a byte order mark;
                    // ParseTsv reads this back by splitting each line at its first tab.
                    System.IO.File.WriteAllText(dlg.FileName, sb.ToString(), new System.Text.UTF8Encoding(false));
                    MessageBox.Show("규칙 " + rules.Count + "개 저장됨:\n" + dlg.FileName,
                        "저장 완료", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show("저장 실패: " + ex.Message, "오류",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void LoadRulesFromFile()
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Filter = "TSV 파일 (*.tsv)|*.tsv|텍스트 파일 (*.txt)|*.txt|모든 파일 (*.*)|*.*";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // ReadAllText honours a byte order mark and otherwise reads the file as UTF-8.
                    string text = System.IO.File.ReadAllText(dlg.FileName);
                    var rules = ParseTsv(text);
                    // The grid is cleared only after reading and parsing have succeeded, so a
                    // failed load leaves the current rows in place.
                    _grid.Rows.Clear();
                    foreach (var r in rules)
                        _grid.Rows.Add(r.Old, r.New);
                    _grid.RefreshEdit();
                    UpdateStatus();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("불러오기 실패: " + ex.Message, "오류",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Classifies each real row by its old-text cell the same way ReadRules does; for example,
        /// rows "A", "#x" and "" give 규칙 1개 / 주석 1개 / 빈 행 1개, and zero counts other than the rule
        /// count are left out.
        /// </summary>
        private void UpdateStatus()
        {
            int valid = 0, comment = 0, empty = 0;
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.IsNewRow) continue;
                string s = row.Cells[0].Value != null ? row.Cells[0].Value.ToString() : "";
                if (string.IsNullOrEmpty(s)) empty++;
                else if (s.TrimStart().StartsWith("#")) comment++;
                else valid++;
            }
            _statusLabel.Text = "규칙 " + valid + "개" +
                (comment > 0 ? " / 주석 " + comment + "개" : "") +
                (empty > 0 ? " / 빈 행 " + empty + "개" : "");
            _statusLabel.ForeColor = System.Drawing.Color.DarkBlue;
        }

        /// <summary>
        /// Parses file text into rules line by line, skipping blank and '#' lines, splitting at the
        /// first tab or, failing that, at the first run of two spaces, and dropping lines that have
        /// neither.
        /// </summary>
        private static List<(string Old, string New)> ParseTsv(string text)
        {
            var result = new List<(string Old, string New)>();
            if (string.IsNullOrEmpty(text)) return result;

            // Only \r\n and \n end a line; a lone \r stays inside the line's text.
            var lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            foreach (var raw in lines)
            {
                if (raw.Length == 0) continue;
                var trimmedFull = raw.Trim();
                if (trimmedFull.Length == 0) continue;
                // Blank and comment lines are judged on the trimmed line, so "  # note" is skipped
                // too.
                if (trimmedFull.StartsWith("#")) continue;

                // 1) TAB 우선 분리 (엑셀 복사)
                int tab = raw.IndexOf('\t');
                string o, n;
                // Everything after the first tab becomes New, including any further tabs; Old
                // keeps its leading spaces, since the split uses the untrimmed line.
                if (tab >= 0)
                {
                    o = raw.Substring(0, tab);
                    n = raw.Substring(tab + 1);
                }
                else
                {
                    // 2) 2+ 연속 공백 분리 fallback
                    int splitPos = -1;
                    // Fallback example: "HD22  HD25" finds two spaces at index 4, giving Old
                    // "HD22" and New "HD25"; "SM355 SM275", with a single space, has no split
                    // point and is dropped.
                    for (int i = 0; i < raw.Length - 1; i++)
                    {
                        if (raw[i] == ' ' && raw[i + 1] == ' ') { splitPos = i; break; }
                    }
                    if (splitPos < 0) continue;
                    o = raw.Substring(0, splitPos);
                    n = raw.Substring(splitPos).TrimStart();
                }

                // A line that starts with a tab or with two spaces yields an empty Old and is
                // skipped.
                if (string.IsNullOrEmpty(o)) continue;
                result.Add((o, n));
            }
            return result;
        }
    }
}
