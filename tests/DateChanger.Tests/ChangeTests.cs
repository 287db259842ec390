/*
 * End-to-end tests of the replace button. Matching drawings in the folder are rewritten rule by
 * rule, and each changed drawing gets a byte-identical .bak beside it. Both the on-screen log and
 * a log file in the folder report per-file counts. The first test uses closed drawings only. The
 * second has drawings open in the CAD program, one of them locked by another reader, to show that
 * a live drawing is saved in place and that a failed save leaves its edits open in the CAD
 * program.
 */
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace DateChanger.Tests
{
    public class ChangeTests
    {
        [Fact]
        public void Change_applies_the_rules_in_order_to_every_kind_in_closed_drawings()
        {
            string dir = Ui.Samples("PLAN_A-101.dwg", "ELEV_B-201.dwg", "NOTE_C-301.dwg");
            Ui.Run(dir, async form =>
            {
                // Rules run in list order, so REV.A becomes REV.B under the first rule and then
                // REV.C under the second; that chain is why the expected text below maps REV.A
                // straight to REV.C.
                Ui.SetRules(form, ("REV.A", "REV.B"), ("REV.B", "REV.C"), ("HD22", "HD25"), ("SM355", "SM275"));
                Ui.Get<CheckBox>(form, "_chkIgnoreCase").Checked = false;
                Ui.Click(form, "전체 선택");
                Ui.Click(form, "텍스트 바꾸기");
                await Ui.JobDone(form);

                string log = Ui.LogText(form);
                // The counts add up as 8 plus 7 = 15. NOTE_C has no match and counts as a success
                // with no change, not as a skip.
                Assert.Contains("✓ PLAN_A-101.dwg : 8개 변경", log);
                Assert.Contains("✓ ELEV_B-201.dwg : 7개 변경", log);
                Assert.Contains("· NOTE_C-301.dwg : 변경 없음", log);
                Assert.Contains("성공: 3개 / 실패: 0개 / 스킵: 0개", log);
                Assert.Contains("총 변경: 15개 텍스트", log);
            });

            foreach (string name in new[] { "PLAN_A-101.dwg", "ELEV_B-201.dwg" })
            {
                string original = File.ReadAllText(Ui.Sample(name));
                // Ignore case is off: "sm355 용접" stays.
                Assert.Equal(original.Replace("REV.A", "REV.C").Replace("HD22", "HD25").Replace("SM355", "SM275"),
                             File.ReadAllText(Path.Combine(dir, name)));
                Assert.Equal(File.ReadAllBytes(Ui.Sample(name)), File.ReadAllBytes(Path.Combine(dir, name + ".bak")));
            }
            // A drawing with no match is left byte for byte and gets no backup.
            Assert.Equal(File.ReadAllBytes(Ui.Sample("NOTE_C-301.dwg")), File.ReadAllBytes(Path.Combine(dir, "NOTE_C-301.dwg")));
            Assert.False(File.Exists(Path.Combine(dir, "NOTE_C-301.dwg.bak")));
            // The run also writes a log file into the drawing folder, with a start marker and the
            // same total.
            string runLog = File.ReadAllText(Path.Combine(dir, "_DwgTextReplacer_log.txt"));
            Assert.Contains("=== 처리 시작 ===", runLog);
            Assert.Contains("총 변경: 15개 텍스트", runLog);
        }

        [Fact]
        public void Change_saves_a_drawing_open_in_the_CAD_program_in_place()
        {
            string dir = Ui.Samples("ELEV_B-201.dwg", "PLAN_A-101.dwg");
            string elev = Path.Combine(dir, "ELEV_B-201.dwg");
            string plan = Path.Combine(dir, "PLAN_A-101.dwg");
            dynamic cad = Ui.OpenInCad(elev, "3A", "강재 SM355 (수정)");
            Ui.OpenInCad(plan, "1A", "REV.A 평면도 SM355");
            // Another program holds PLAN open: its save fails.
            using (new FileStream(plan, FileMode.Open, FileAccess.Read, FileShare.Read))
                Ui.Run(dir, async form =>
                {
                    // Ignore case is left as it is here, so the lower-case sm355 in ELEV is
                    // replaced too, unlike in the first test.
                    Ui.Get<TextBox>(form, "_oldText").Text = "SM355";
                    Ui.Get<TextBox>(form, "_newText").Text = "SM400";
                    Ui.SelectFiles(form, "ELEV_B-201.dwg", "PLAN_A-101.dwg");
                    Ui.Click(form, "텍스트 바꾸기");
                    await Ui.JobDone(form);
                    Assert.Contains("✓ ELEV_B-201.dwg : 3개 변경", Ui.LogText(form));
                    Assert.Contains("✗ PLAN_A-101.dwg : 저장 실패", Ui.LogText(form));
                    Assert.Contains("성공: 1개 / 실패: 1개", Ui.LogText(form));
                });
            // PLAN's edits stay open in the CAD program, for a save by hand.
            foreach (dynamic doc in cad.Documents) { doc.Save(); doc.Close(); }
            Assert.Equal(File.ReadAllText(Ui.Sample("PLAN_A-101.dwg")).Replace("REV.A 평면도", "REV.A 평면도 SM355").Replace("SM355", "SM400"),
                         File.ReadAllText(plan));

            string original = File.ReadAllText(Ui.Sample("ELEV_B-201.dwg"));
            Assert.Equal(original.Replace("강재 SM355", "강재 SM400 (수정)").Replace("sm355", "SM400").Replace("SM355", "SM400"),
                         File.ReadAllText(elev));
            // The backup comes from the file on disk, so it holds neither the change nor the
            // unsaved (수정) edit made in the CAD program.
            Assert.Equal(original, File.ReadAllText(elev + ".bak"));
            Assert.Equal(0, (int)cad.Documents.Count);
        }
    }
}
