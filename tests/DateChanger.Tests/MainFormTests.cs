/*
 * Tests of the main window on its own: the folder it starts in or is browsed to, the file list and
 * its name filter, the settings file that keeps the last folder, the expiry shown in the title and
 * a label, and restoring drawings from their .bak copies.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace DateChanger.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void Start_restores_the_saved_folder_and_shows_the_expiry_date()
        {
            string dir = Ui.Samples("PLAN_A-101.dwg", "ELEV_B-201.dwg");
            // A non-DWG file in the folder, which must stay out of the list.
            File.WriteAllText(Path.Combine(dir, "readme.txt"), "x");
            Ui.Run(dir, form =>
            {
                Assert.Equal(dir, Ui.Get<TextBox>(form, "_pathBox").Text);
                // Only .dwg files are listed, sorted by name, so ELEV comes before PLAN.
                Assert.Equal(new object[] { "ELEV_B-201.dwg", "PLAN_A-101.dwg" }, Ui.Get<ListBox>(form, "_fileList").Items.Cast<object>());
                Assert.Equal("DWG 파일 2개 발견.", Ui.Get<Label>(form, "_statusLabel").Text);
                Assert.Contains("사용기한 ~ 2026.12.31", form.Text);
                // Remaining days count whole calendar days from today to the expiry date, so the
                // time of day does not change the number.
                int days = (MainForm.ExpiryDate.Date - DateTime.Now.Date).Days;
                Assert.Contains(form.Controls.OfType<Label>(), l => l.Text == "사용 기한: 2026.12.31  (잔여 " + days + "일)");
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void Browsing_to_a_folder_lists_filters_and_saves_it()
        {
            string dir = Ui.Samples("PLAN_A-101.dwg", "ELEV_B-201.dwg", "NOTE_C-301.dwg");
            Ui.Run(null, form =>
            {
                var tree = Ui.Get<TreeView>(form, "_folderTree");
                TreeNode node = tree.Nodes.Cast<TreeNode>().Single(n => (string)n.Tag == "/");
                // dir is walked as an absolute path with / separators, one tree level per part,
                // starting at the root node tagged /.
                foreach (string part in dir.Trim('/').Split('/'))
                {
                    node.Expand();
                    node = node.Nodes.Cast<TreeNode>().Single(n => n.Text == part);
                }
                tree.SelectedNode = node;

                var list = Ui.Get<ListBox>(form, "_fileList");
                Assert.Equal(3, list.Items.Count);
                // Selecting the node lists the folder's three drawings and rewrites the settings
                // file with this folder alone.
                Assert.Equal("LastFolder=" + dir + "\r\n", File.ReadAllText(Ui.SettingsFile));

                // The filter matches anywhere in the name and ignores case: a-1 keeps only
                // PLAN_A-101, and the status shows shown over total with the filter text.
                Ui.Get<TextBox>(form, "_filterBox").Text = "a-1";
                Assert.Equal(new object[] { "PLAN_A-101.dwg" }, list.Items.Cast<object>());
                Assert.Equal("DWG 파일 1 / 3개 (필터: \"a-1\")", Ui.Get<Label>(form, "_statusLabel").Text);

                Ui.Get<TextBox>(form, "_filterBox").Text = "";
                Ui.Click(form, "전체 선택");
                Assert.Equal(3, list.SelectedItems.Count);
                Ui.Click(form, "전체 해제");
                Assert.Empty(list.SelectedItems);
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void Restore_copies_the_backup_back_and_skips_a_file_without_one()
        {
            string dir = Ui.Samples("PLAN_A-101.dwg", "ELEV_B-201.dwg");
            string plan = Path.Combine(dir, "PLAN_A-101.dwg");
            File.Copy(plan, plan + ".bak");
            // The .bak holds the sample's bytes, and the drawing is overwritten with a small but
            // still readable drawing, so the restore can be seen.
            File.WriteAllText(plan, "AC1032\nBLOCK\t*Model_Space\nTEXT\t1A\t0\t변경됨\n");
            Ui.Run(dir, form =>
            {
                Ui.SelectFiles(form, "PLAN_A-101.dwg", "ELEV_B-201.dwg");
                Ui.Click(form, "되돌리기");

                Assert.Equal(new[] { "되돌리기 확인", "결과" }, Ui.Seen);
                Assert.Equal(File.ReadAllBytes(Ui.Sample("PLAN_A-101.dwg")), File.ReadAllBytes(plan));
                // Restore copies the backup back and keeps it. ELEV, which has no backup, is
                // skipped, and no backup is made for it.
                Assert.True(File.Exists(plan + ".bak"));
                Assert.False(File.Exists(Path.Combine(dir, "ELEV_B-201.dwg.bak")));
                Assert.Contains("(스킵) ELEV_B-201.dwg : 백업 없음", Ui.LogText(form));
                Assert.Equal("되돌리기 완료: 성공 1, 실패 0, 스킵 1.", Ui.Get<Label>(form, "_statusLabel").Text);
                return Task.CompletedTask;
            });
        }
    }
}
