/*
 * Tests of the find-and-pick flow. [찾기] gathers every match of the rules across the selected
 * drawings, and the match selector keeps some of them. Only the kept matches are written back,
 * each found again by its entity handle, or by handle, row and column for a table cell. Drawings
 * open in the CAD program are read live, so their unsaved edits count and are saved along with the
 * change; a drawing that can't be saved is logged as failed. The last test drives the selector on
 * its own.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace DateChanger.Tests
{
    public class FindTests
    {
        static (string, string, string, string) Key(MatchInfo m) => (m.FileName, m.Handle, m.EntityType, m.BlockName);

        /// <summary>Runs [찾기] on every drawing of dir; in the match selector keeps the matches
        /// with the given handles, then OK. Gives all matches found and the log.</summary>
        static (List<MatchInfo>, string) FindAndPick(string dir, (string, string)[] rules, params string[] handles)
        {
            var found = new List<MatchInfo>();
            string log = null;
            Ui.Run(dir, async form =>
            {
                Ui.SetRules(form, rules);
                // The handler records every match the selector was given before any picking, so
                // found holds all matches and not just the kept ones. Rows are kept by handle
                // alone, so every row sharing a listed handle is kept, such as all matched cells
                // of one table.
                Ui.Answer = dlg =>
                {
                    found.AddRange(((MatchSelectorDialog)dlg).Matches);
                    var grid = Ui.Get<DataGridView>(dlg, "_grid");
                    grid.ClearSelection();
                    foreach (DataGridViewRow row in grid.Rows)
                        row.Selected = handles.Contains(((MatchInfo)row.Tag).Handle);
                    Ui.Click(dlg, "선택된 매치만 변경");
                };
                Ui.Click(form, "전체 선택");
                Ui.Click(form, "찾기");
                await Ui.JobDone(form);
                log = Ui.LogText(form);
            });
            return (found, log);
        }

        [Fact]
        public void Find_scans_closed_drawings_and_changes_only_the_picked_matches()
        {
            string dir = Ui.Samples("PLAN_A-101.dwg", "ELEV_B-201.dwg", "NOTE_C-301.dwg");
            // The first line is not a version code, so reading this drawing throws; the run logs ✗
            // for it and goes on with the others.
            File.WriteAllText(Path.Combine(dir, "BROKEN.dwg"), "not a drawing");
            var (found, log) = FindAndPick(dir, new[] { ("SM355", "SM275"), ("HD22", "HD25") }, "1C", "3D");
            Assert.Contains("✗ BROKEN.dwg", log);

            // Nine matches in all. An attribute names its owner space and its inserted block,
            // joined by ▸, while text inside a block definition names the block alone. NOTE_C adds
            // none.
            Assert.Equal(new[]
            {
                ("ELEV_B-201.dwg", "2C", "Attr", "ModelSpace ▸ NAMEPLATE"),
                ("ELEV_B-201.dwg", "3A", "Text", "NAMEPLATE"),
                ("ELEV_B-201.dwg", "3B", "MText", "NAMEPLATE"),
                ("ELEV_B-201.dwg", "3C", "Dim", "NAMEPLATE"),
                ("ELEV_B-201.dwg", "3D", "MLead", "NAMEPLATE"),
                ("ELEV_B-201.dwg", "3E", "AttrDef", "NAMEPLATE"),
                ("PLAN_A-101.dwg", "1B", "MText", "ModelSpace"),
                ("PLAN_A-101.dwg", "1C", "Dim", "ModelSpace"),
                ("PLAN_A-101.dwg", "1D", "MLead", "ModelSpace"),
            }, found.Select(Key).OrderBy(k => k));
            Assert.Equal(new[] { "확인", "결과" }, Ui.Seen.Skip(1));
            // Only the two picks change. 1C is the dimension 1200 (SM355). 3D is the leader sm355
            // 용접, which ignore case lets match and which takes the rule's upper-case new text.
            AssertChanged(dir, "PLAN_A-101.dwg", "1200 (SM355)", "1200 (SM275)");
            AssertChanged(dir, "ELEV_B-201.dwg", "sm355 용접", "SM275 용접");
            Assert.Equal(File.ReadAllBytes(Ui.Sample("NOTE_C-301.dwg")), File.ReadAllBytes(Path.Combine(dir, "NOTE_C-301.dwg")));
        }

        [Fact]
        public void Find_reads_a_drawing_open_in_the_CAD_program_live_and_applies_by_handle()
        {
            string dir = Ui.Samples("PLAN_A-101.dwg");
            string plan = Path.Combine(dir, "PLAN_A-101.dwg");
            dynamic cad = Ui.OpenInCad(plan, "1A", "REV.A 평면도 SM355");
            var (found, _) = FindAndPick(dir, new[] { ("SM355", "SM275"), ("REV.A", "REV.B") }, "1F", "21");

            // Every match is flagged as coming from the open document. 1A can match SM355 only
            // through its live edit, since the file on disk lacks that text.
            Assert.All(found, m => Assert.True(m.IsOpenDoc));
            Assert.Contains(found, m => m.Handle == "1A" && m.MatchedRuleOld == "SM355");
            var cell = found.Single(m => m.EntityType == "TableCell");
            // A table cell keeps the table's handle plus its row and column, here row 1, column 1,
            // and names its owner as the space and Table.
            Assert.Equal(("21", "ModelSpace ▸ Table", 1, 1), (cell.Handle, cell.BlockName, cell.TableRow, cell.TableCol));
            Assert.Contains(found, m => Key(m) == ("PLAN_A-101.dwg", "1F", "Attr", "ModelSpace ▸ Insert"));
            Assert.Contains(found, m => Key(m) == ("PLAN_A-101.dwg", "40", "AttrDef", "TITLE_BLOCK"));
            Assert.Contains(found, m => Key(m) == ("PLAN_A-101.dwg", "30", "Text", "PaperSpace"));

            // Only 1F and cell 21 were picked. 1F's REV.A becomes REV.B. The cell's SM355 becomes
            // SM275; it sits right after the cell PLATE because a TABLE record lists its cells row
            // by row. 1A keeps its unpicked live edit, which the save writes out with them.
            string expected = File.ReadAllText(Ui.Sample("PLAN_A-101.dwg"))
                .Replace("TEXT\t1A\tTITLE\tREV.A 평면도", "TEXT\t1A\tTITLE\tREV.A 평면도 SM355")
                .Replace("ATTRIB\t1F\t0\tREV.A", "ATTRIB\t1F\t0\tREV.B")
                .Replace("PLATE\tSM355", "PLATE\tSM275");
            Assert.Equal(expected, File.ReadAllText(plan));
            // No document is left open, so the tool closed the drawing after saving it.
            Assert.Equal(0, (int)cad.Documents.Count);
        }

        [Fact]
        public void Find_reports_drawings_it_cannot_save_as_failed_and_keeps_the_open_edits()
        {
            string dir = Ui.Samples("PLAN_A-101.dwg", "ELEV_B-201.dwg");
            string plan = Path.Combine(dir, "PLAN_A-101.dwg"), elev = Path.Combine(dir, "ELEV_B-201.dwg");
            dynamic cad = Ui.OpenInCad(plan, "1A", "REV.A 평면도");
            // Another program holds both drawings open: their saves fail.
            string log;
            using (new FileStream(plan, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (new FileStream(elev, FileMode.Open, FileAccess.Read, FileShare.Read))
                (_, log) = FindAndPick(dir, new[] { ("SM355", "SM275") }, "1C", "3D");
            // PLAN's edit stays open in the CAD program, for a save by hand.
            foreach (dynamic doc in cad.Documents) { doc.Save(); doc.Close(); }

            // PLAN's file holds just the 1C change. The picked edit therefore stayed in the open
            // drawing although the tool's own save failed, and only the hand save above wrote it.
            Assert.Equal(File.ReadAllText(Ui.Sample("PLAN_A-101.dwg")).Replace("1200 (SM355)", "1200 (SM275)"), File.ReadAllText(plan));
            Assert.Contains("✗ PLAN_A-101.dwg : 저장 실패", log);
            Assert.Contains("✗ ELEV_B-201.dwg : 저장 실패", log);
            Assert.Contains("성공: 0개 파일 / 실패: 2개", log);
        }

        /// <summary>
        /// Checks both halves of a change: the drawing equals its original with one text swapped,
        /// and the .bak beside it equals the original.
        /// </summary>
        static void AssertChanged(string dir, string name, string before, string after)
        {
            string original = File.ReadAllText(Ui.Sample(name));
            Assert.Equal(original.Replace(before, after), File.ReadAllText(Path.Combine(dir, name)));
            Assert.Equal(original, File.ReadAllText(Path.Combine(dir, name + ".bak")));
        }

        [Fact]
        public void Match_selector_narrows_by_options_and_filter_and_keeps_only_shown_picks()
        {
            // Every match starts picked and uses one rule, SM355 to SM275; only the text and the
            // block differ.
            MatchInfo Match(string text, string block) => new MatchInfo
            {
                FileName = "A.dwg", BlockName = block, EntityType = "Text", CurrentText = text,
                MatchedRuleOld = "SM355", MatchedRuleNew = "SM275", Selected = true
            };
            var upper = Match("SM355 PLATE", "ModelSpace");
            var lower = Match("sm355 plate", "ModelSpace");
            var longer = Match("SM3550", "ModelSpace");
            var inBlock = Match("SM355", "NAMEPLATE");
            Ui.Run(null, form =>
            {
                Ui.Answer = dlg => { };
                using (var dlg = new MatchSelectorDialog(new List<MatchInfo> { upper, lower, longer, inBlock }))
                {
                    dlg.Show(form);
                    var grid = Ui.Get<DataGridView>(dlg, "_grid");
                    Assert.Equal(4, grid.Rows.Count);
                    // ProposedText already applies the rule: the lower-case match is replaced and
                    // the rest of sm355 plate is kept as it was.
                    Assert.Equal("SM275 plate", lower.ProposedText);

                    // Whole word drops SM3550, where a digit follows the match. The checkbox
                    // writes through to the shared option, as the next assert reads it.
                    dlg.Controls.OfType<CheckBox>().Single(c => c.Text == "전체 단어만").Checked = true;
                    Assert.True(Ui.Option("_optWholeWord"));
                    Assert.Equal(3, grid.Rows.Count);
                    // Case then counts, which drops the lower-case match and leaves upper and
                    // inBlock. The filter nameplate keeps only inBlock, matching its block
                    // NAMEPLATE whatever the case.
                    dlg.Controls.OfType<CheckBox>().Single(c => c.Text == "대소문자 무시").Checked = false;
                    Assert.Equal(2, grid.Rows.Count);
                    Ui.Get<TextBox>(dlg, "_filterBox").Text = "nameplate";
                    Assert.Equal(1, grid.Rows.Count);

                    // Deselect all, then invert, picks the one shown row. On OK every hidden row
                    // is unpicked too, so upper, picked at first but filtered out, ends false.
                    Ui.Click(dlg, "전체 해제");
                    Ui.Click(dlg, "반전");
                    Ui.Click(dlg, "선택된 매치만 변경");
                    Assert.Equal(DialogResult.OK, dlg.DialogResult);
                }
                Assert.Equal(new[] { false, false, false, true }, new[] { upper, lower, longer, inBlock }.Select(m => m.Selected));

                // Nothing picked: opening, filtering and OK pick nothing either.
                upper.Selected = inBlock.Selected = false;
                using (var dlg = new MatchSelectorDialog(new List<MatchInfo> { upper, inBlock }))
                {
                    dlg.Show(form);
                    Application.DoEvents();
                    // With no match picked, opening the dialog selects no row, even after pending
                    // window messages have run.
                    Assert.Empty(Ui.Get<DataGridView>(dlg, "_grid").SelectedRows);
                    Ui.Get<TextBox>(dlg, "_filterBox").Text = "SM355";
                    Ui.Click(dlg, "선택된 매치만 변경");
                }
                Assert.False(upper.Selected || inBlock.Selected);

                // Nothing shown with ignore case off: the selector turns it back on.
                Ui.Options(false, false);
                using (var dlg = new MatchSelectorDialog(new List<MatchInfo> { lower }))
                    Assert.Equal(1, Ui.Get<DataGridView>(dlg, "_grid").Rows.Count);
                Assert.True(Ui.Option("_optIgnoreCase"));
                return Task.CompletedTask;
            });
        }
    }
}
