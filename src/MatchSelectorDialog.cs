/*
 * Shows the matches found by a search in a grid and lets the user pick which ones will be changed,
 * with row selection standing for the pick. Each match carries its own Selected flag, and each
 * row's Tag points back to its match; Populate and CommitCheckedBack copy the flag between the
 * rows and the MatchInfo objects. Every refilter, from the filter box or either option box, first
 * writes the grid's selection back and then rebuilds the rows from the full list. On OK, matches
 * outside the current view are deselected, and the caller reads the flags, changed in place,
 * through Matches.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ACadSharp;
using ACadSharp.IO;

namespace DateChanger
{
    /// <summary>
    /// "찾기" 결과의 매치 목록에서 변경할 항목만 체크할 수 있는 다이얼로그.
    /// </summary>
    public class MatchSelectorDialog : Form
    {
        private DataGridView _grid;
        private TextBox _filterBox;
        private Label _statusLabel;
        /// <summary>
        /// Full candidate list; the grid shows only a subset of it, and the selection lives on
        /// these objects between refilters.
        /// </summary>
        private List<MatchInfo> _allMatches;

        public List<MatchInfo> Matches { get; private set; } = new List<MatchInfo>();

        public MatchSelectorDialog(List<MatchInfo> matches)
        {
            _allMatches = matches ?? new List<MatchInfo>();
            // Both references point to one list (the one passed in, or a new empty one for null),
            // so the caller sees the Selected flags set here through Matches after the dialog
            // closes.
            Matches = _allMatches;

            Text = "찾기 결과 — 변경할 매치 선택";
            ClientSize = new Size(1000, 585);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = true;

            var hint = new Label
            {
                Left = 10,
                Top = 8,
                Width = 980,
                Height = 18,
                Text = "선택된(파란색) 행만 변경됩니다. Shift/Ctrl+클릭 = 다중 선택. Ctrl+A = 전체 선택. 머리글 클릭 = 정렬.",
                ForeColor = System.Drawing.Color.DarkSlateGray
            };

            var chkIgnoreCase = new CheckBox
            {
                Text = "대소문자 무시",
                Left = 10, Top = 30, Width = 115, Height = 22,
                Checked = MainForm._optIgnoreCase
            };
            var chkWholeWord = new CheckBox
            {
                Text = "전체 단어만",
                Left = 130, Top = 30, Width = 110, Height = 22,
                Checked = MainForm._optWholeWord
            };
            // Each toggle writes the shared MainForm option and rebuilds the rows at once, so the
            // match test in Populate runs again after the option changes.
            chkIgnoreCase.CheckedChanged += (s, e) => { MainForm._optIgnoreCase = chkIgnoreCase.Checked; Populate(_filterBox.Text); };
            chkWholeWord.CheckedChanged += (s, e) => { MainForm._optWholeWord = chkWholeWord.Checked; Populate(_filterBox.Text); };
            var mt = new ToolTip();
            mt.SetToolTip(chkIgnoreCase, "토글 시 즉시 재필터");
            mt.SetToolTip(chkWholeWord, "토글 시 즉시 재필터");

            var lblFilter = new Label { Text = "필터:", Left = 250, Top = 33, Width = 40 };
            _filterBox = new TextBox
            {
                Left = 290, Top = 30, Width = 390, Height = 22,
                BackColor = System.Drawing.Color.LightGoldenrodYellow,
                Font = new Font("Consolas", 9F)
            };
            // Refilters on every keystroke; the selection of rows that drop out of view is saved
            // first by Populate.
            _filterBox.TextChanged += (s, e) => Populate(_filterBox.Text);

            var btnCheckAll = new Button { Text = "전체 선택", Left = 690, Top = 28, Width = 80, Height = 26 };
            btnCheckAll.Click += (s, e) => SetAllChecked(true);
            var btnUncheckAll = new Button { Text = "전체 해제", Left = 775, Top = 28, Width = 80, Height = 26 };
            btnUncheckAll.Click += (s, e) => SetAllChecked(false);
            var btnInvert = new Button { Text = "반전", Left = 860, Top = 28, Width = 60, Height = 26 };
            btnInvert.Click += (s, e) => InvertChecked();

            _grid = new DataGridView
            {
                Left = 10,
                Top = 62,
                Width = 980,
                Height = 440,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                MultiSelect = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                Font = new Font("맑은 고딕", 9F),
                BackgroundColor = System.Drawing.Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };

            var colFile = new DataGridViewTextBoxColumn { Name = "file", HeaderText = "파일", Width = 230, ReadOnly = true };
            var colLoc = new DataGridViewTextBoxColumn { Name = "loc", HeaderText = "위치", Width = 180, ReadOnly = true };
            var colType = new DataGridViewTextBoxColumn { Name = "type", HeaderText = "유형", Width = 90, ReadOnly = true };
            var colText = new DataGridViewTextBoxColumn
            {
                Name = "text",
                HeaderText = "문구",
                ReadOnly = true,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                DefaultCellStyle = new DataGridViewCellStyle { Font = new Font("Consolas", 9F) }
            };
            _grid.Columns.AddRange(new DataGridViewColumn[] { colFile, colLoc, colType, colText });

            _statusLabel = new Label
            {
                Left = 10,
                Top = 508,
                Width = 980,
                Height = 20,
                ForeColor = System.Drawing.Color.DarkBlue
            };

            var btnOk = new Button
            {
                Text = "선택된 매치만 변경",
                Left = 700,
                Top = 538,
                Width = 180,
                Height = 34,
                DialogResult = DialogResult.OK,
                BackColor = System.Drawing.Color.LightYellow,
                Font = new Font(Font, FontStyle.Bold)
            };
            btnOk.Click += (s, e) =>
            {
                // 그리개 클릭→수정 없이 OK 해도 선택 보존.
                CommitCheckedBack();
                // Collect the matches whose rows are on screen now; every other match is
                // deselected, so a match hidden by the filter is never changed even if it was
                // picked earlier.
                var filteredRows = new HashSet<MatchInfo>();
                foreach (DataGridViewRow row in _grid.Rows)
                    if (row.Tag is MatchInfo m) filteredRows.Add(m);
                foreach (var mm in _allMatches)
                    if (!filteredRows.Contains(mm)) mm.Selected = false;
                DialogResult = DialogResult.OK;
                Close();
            };
            var btnCancel = new Button
            {
                Text = "취소",
                Left = 890,
                Top = 538,
                Width = 100,
                Height = 34,
                DialogResult = DialogResult.Cancel
            };

            AcceptButton = btnOk;
            CancelButton = btnCancel;
            Controls.AddRange(new Control[] {
                hint, chkIgnoreCase, chkWholeWord, lblFilter, _filterBox,
                btnCheckAll, btnUncheckAll, btnInvert,
                _grid, _statusLabel, btnOk, btnCancel
            });

            // First fill with no text filter; the grid is still empty, so the write-back inside
            // Populate has nothing to copy.
            Populate("");
            // 자동으로 보이지 않으면 대소문자 무시 ON 후 다시 시도
            if (_grid.Rows.Count == 0 && _allMatches.Count > 0 && !MainForm._optIgnoreCase)
            {
                // Setting the box fires its CheckedChanged handler, which stores the option again
                // and rebuilds the grid, so this retry needs no explicit Populate call.
                MainForm._optIgnoreCase = true;
                chkIgnoreCase.Checked = true;
            }
            // When first shown the grid selects its first row on its own; the rows go back to the
            // matches' own flags.
            Shown += (s, e) =>
            {
                foreach (DataGridViewRow row in _grid.Rows)
                    row.Selected = row.Tag is MatchInfo m && m.Selected;
            };
        }

        /// <summary>
        /// Rebuilds the rows from the full list: keeps matches that MainForm.ContainsMatchPublic
        /// still accepts for their current text and rule, narrows them by the filter text, and
        /// recomputes ProposedText for each shown match.
        /// </summary>
        private void Populate(string filter)
        {
            // Save the selection of the rows about to be cleared; without this, picking rows and
            // then typing in the filter would lose those picks.
            CommitCheckedBack();
            _grid.Rows.Clear();
            IEnumerable<MatchInfo> src = _allMatches.Where(m =>
                MainForm.ContainsMatchPublic(m.CurrentText, m.MatchedRuleOld));

            if (!string.IsNullOrEmpty(filter))
            {
                // Case-insensitive substring test over five fields, Layer included although it has
                // no column; for example, the filter "a1" keeps a match whose FileName is
                // "A1.dwg".
                src = src.Where(m =>
                    (m.FileName != null && m.FileName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (m.BlockName != null && m.BlockName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (m.Layer != null && m.Layer.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (m.EntityType != null && m.EntityType.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (m.CurrentText != null && m.CurrentText.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0));
            }

            int displayed = 0;
            int selectedShown = 0;
            _grid.ClearSelection();
            foreach (var m in src)
            {
                // ProposedText is recomputed on each rebuild, but only for shown matches;
                // filtered-out matches keep whatever value they had.
                m.ProposedText = MainForm.ApplyReplacePublic(m.CurrentText, m.MatchedRuleOld, m.MatchedRuleNew);
                // Cell order follows the columns: file, loc (filled with BlockName), type, text;
                // line breaks become spaces so each row stays one line high.
                int idx = _grid.Rows.Add(
                    m.FileName,
                    m.BlockName,
                    m.EntityType,
                    (m.CurrentText ?? "").Replace("\n", " ").Replace("\r", " "));
                _grid.Rows[idx].Tag = m;
                // Set either way: the grid selects the first added row on its own.
                _grid.Rows[idx].Selected = m.Selected;
                if (m.Selected)
                    selectedShown++;
                displayed++;
            }
            // With 3 of 10 candidates shown and 2 of them selected, this reads 표시 3 / 후보 10개  (선택:
            // 2); the second count is the whole list, including matches that fail the match test.
            _statusLabel.Text = "표시 " + displayed + " / 후보 " + _allMatches.Count + "개  (선택: " + selectedShown + ")";
        }

        /// <summary>
        /// Copies each shown row's selection onto its MatchInfo; matches without a row keep their
        /// flag untouched.
        /// </summary>
        private void CommitCheckedBack()
        {
            foreach (DataGridViewRow row in _grid.Rows)
            {
                if (row.Tag is MatchInfo m) m.Selected = row.Selected;
            }
        }

        /// <summary>
        /// Acts on the grid selection only; the flags follow at the next refilter or on OK.
        /// </summary>
        private void SetAllChecked(bool val)
        {
            if (val)
            {
                _grid.SelectAll();
                return;
            }

            _grid.ClearSelection();
        }

        /// <summary>
        /// Flips each row separately, so with MultiSelect on any mix of rows can result.
        /// </summary>
        private void InvertChecked()
        {
            foreach (DataGridViewRow row in _grid.Rows)
            {
                row.Selected = !row.Selected;
            }
        }
    }
}
