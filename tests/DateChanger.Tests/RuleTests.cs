/*
 * Tests of how rules are entered. They cover parsing pasted rule text, the multi-rule editor with
 * its example rows and clipboard pastes, and switching between the single old and new text boxes
 * and a rule list. They also check how ignore case and whole word shape matching and replacing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace DateChanger.Tests
{
    public class RuleTests
    {
        [Fact]
        public void Rule_file_lines_split_on_the_first_tab_or_two_spaces()
        {
            // Each line splits at its first tab, or else at a gap of two or more spaces, with the
            // parts trimmed. So A\tB\tC keeps B\tC as new text, OLD   NEW gives NEW, and the
            // trailing \r goes. A # line, a one-space line, an empty old text and an empty line
            // are dropped; REV.A\t keeps an empty new text.
            string text = "SM355\tSM275\r\nA\tB\tC\n# 주석\tX\nOLD   NEW\nA B\n\tX\nREV.A\t\n\n";
            var rules = (List<(string, string)>)Ui.Call(typeof(RuleEditorDialog), "ParseTsv", text);
            Assert.Equal(new[] { ("SM355", "SM275"), ("A", "B\tC"), ("OLD", "NEW"), ("REV.A", "") }, rules);
        }

        [Fact]
        public void Rule_editor_switches_to_multi_rules_and_refresh_goes_back_to_the_boxes()
        {
            Ui.Run(null, form =>
            {
                Ui.Answer = dlg =>
                {
                    // As when the dialog opens: the grid has the focus and its first cell is in edit.
                    var grid = Ui.Get<DataGridView>(dlg, "_grid");
                    grid.Focus();
                    grid.CurrentCell = grid[0, 0];
                    grid.BeginEdit(true);
                    Assert.True(grid.IsCurrentCellInEditMode);
                    // The example button must work while a cell is in edit; it adds the first
                    // three rules expected below.
                    Ui.Click(dlg, "예시 삽입");
                    // Of the added rows, the # row and the row with an empty old text are dropped,
                    // while 앵커, with an empty new text, stays as the fourth rule.
                    grid.Rows.Add("# 주석", "X");
                    grid.Rows.Add("", "Y");
                    grid.Rows.Add("앵커", "");
                    Ui.Click(dlg, "확인");
                };
                Ui.Click(form, "다중 텍스트 변경");

                var expected = new[] { ("SM355", "SM275"), ("HD22", "HD25"), ("REV.A", "REV.B"), ("앵커", "") };
                Assert.Equal(expected, Ui.Get<List<(string, string)>>(form, "_rules"));
                Assert.Equal(expected, (List<(string, string)>)Ui.Call(form, "GetActiveRules"));
                Assert.Contains("(4개 규칙 적용)", Ui.Get<Label>(form, "_modeLabel").Text);

                // Two rules copied as two columns, the emptied grid focused by a click on a column
                // header, and Ctrl+V.
                Ui.Answer = dlg =>
                {
                    Ui.Click(dlg, "모두 지우기");
                    Clipboard.SetText("SM400\tSM490\r\nHD22\tHD25\r\n");
                    var grid = Ui.Get<DataGridView>(dlg, "_grid");
                    grid.Focus();
                    grid.CurrentCell = null;
                    // With no current cell, the grid's own Ctrl+V turns the two clipboard lines
                    // into two rules.
                    Ui.Call(grid, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.V));
                    // A click on a cell puts it in edit: Ctrl+V reaches the edit box.
                    Clipboard.SetText("REV.A\tREV.B");
                    grid.CurrentCell = grid[0, 2];
                    grid.BeginEdit(true);
                    // Pasted inside a cell's edit box, the tab-split text still fills both columns
                    // of row 2 instead of landing as one string.
                    Ui.Call(grid.EditingControl, "OnKeyDown", new KeyEventArgs(Keys.Control | Keys.V));
                    Ui.Click(dlg, "확인");
                };
                Ui.Click(form, "다중 텍스트 변경");
                Assert.Equal(new[] { ("SM400", "SM490"), ("HD22", "HD25"), ("REV.A", "REV.B") }, Ui.Get<List<(string, string)>>(form, "_rules"));

                var oldBox = Ui.Get<TextBox>(form, "_oldText");
                Assert.False(oldBox.Enabled);

                Ui.Click(form, "새로고침");
                Assert.Empty(Ui.Get<List<(string, string)>>(form, "_rules"));
                Assert.True(oldBox.Enabled);
                // Refresh drops the list and re-enables the box. An empty box gives no rules
                // (null), while an old text with an empty new text gives one rule.
                Assert.Null(Ui.Call(form, "GetActiveRules"));
                oldBox.Text = "REV.A";
                Assert.Equal(new[] { ("REV.A", "") }, (List<(string, string)>)Ui.Call(form, "GetActiveRules"));
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void Options_shape_finding_and_replacing()
        {
            bool Contains(string text, string old) => (bool)Ui.Call(typeof(MainForm), "ContainsMatch", text, old);
            string Replace(string text, string old, string @new) => (string)Ui.Call(typeof(MainForm), "ApplyReplace", text, old, @new);
            // The options are shared by these static methods and by other tests, so the finally
            // block puts back ignore case on and whole word off.
            try
            {
                Ui.Options(false, false);
                Assert.False(Contains("sm355 용접", "SM355"));
                // With case counting, only the upper-case SM355 is replaced, and an empty new text
                // deletes REV.A together with its trailing space.
                Assert.Equal("sm355 SM275", Replace("sm355 SM355", "SM355", "SM275"));
                Assert.Equal("평면도", Replace("REV.A 평면도", "REV.A ", ""));

                Ui.Options(true, false);
                Assert.True(Contains("sm355 용접", "SM355"));
                // Old text is matched literally, so . matches only a dot, and $1 in the new text
                // is written as it stands.
                Assert.False(Contains("REVXA", "REV.A"));
                Assert.Equal("SM275 SM275", Replace("sm355 SM355", "SM355", "SM275"));
                Assert.Equal("$1 평면도", Replace("rev.a 평면도", "REV.A", "$1"));
                Assert.Equal("평면도", Replace("rev.a 평면도", "REV.A ", ""));

                Ui.Options(true, true);
                Assert.False(Contains("REVOLVED", "REV"));
                // Whole word skips REV inside REVOLVED and replaces only the lone rev, with case
                // still ignored.
                Assert.Equal("X REVOLVED", Replace("rev REVOLVED", "REV", "X"));
            }
            finally
            {
                Ui.Options(true, false);
            }
        }
    }
}
