using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DateChanger.Tests
{
    /// <summary>
    /// Starts the program through Program.Main, so behind its expiry check, on a UI thread of its
    /// own; runs a test script on that thread and answers the dialogs the program opens.
    /// </summary>
    static class Ui
    {
        const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>Handles a dialog other than a message box; message boxes are answered OK.</summary>
        public static Action<Form> Answer;
        /// <summary>Captions of the dialogs seen, in order.</summary>
        public static readonly List<string> Seen = new List<string>();

        // Every start runs on this one UI thread: Mono posts the form's awaits to the thread
        // that made the first one.
        static readonly BlockingCollection<Action> Starts = new BlockingCollection<Action>();

        static Ui()
        {
            var thread = new Thread(() => { foreach (Action start in Starts.GetConsumingEnumerable()) start(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public static void Run(string lastFolder, Func<MainForm, Task> script)
        {
            string config = NewDir();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            if (lastFolder != null)
            {
                Directory.CreateDirectory(Path.Combine(config, "DwgTextReplacer"));
                // With a byte order mark, as another editor may write it.
                File.WriteAllText(SettingsFile, "LastFolder=" + lastFolder + "\r\n", new UTF8Encoding(true));
            }
            Answer = null;
            Seen.Clear();
            // The option fields are static: each run starts from the program's defaults.
            Options(true, false);

            var earlier = Application.OpenForms.OfType<MainForm>().ToList();
            var ended = new ManualResetEventSlim();
            Starts.Add(() =>
            {
                try { typeof(MainForm).Assembly.EntryPoint.Invoke(null, null); }
                finally { ended.Set(); }
            });
            var sw = Stopwatch.StartNew();
            MainForm form = null;
            while ((form = Application.OpenForms.OfType<MainForm>().Except(earlier).FirstOrDefault()) == null || !form.IsHandleCreated)
            {
                Assert.True(sw.ElapsedMilliseconds < 20000, "the main form did not open (past the expiry date?)");
                Thread.Sleep(20);
            }

            Exception error = null;
            bool started = false;
            form.BeginInvoke(new Action(async () =>
            {
                started = true;
                var timer = new System.Windows.Forms.Timer { Interval = 50 };
                var answered = new HashSet<Form>();
                timer.Tick += (s, e) =>
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    {
                        if (f == form || !f.Visible) continue;
                        bool first = answered.Add(f);
                        if (first) Seen.Add(f.Text);
                        // A message box is answered on every tick until it closes: an answer given
                        // while it is still opening is reset by it.
                        if (Answer == null || f.GetType().Name == "MessageBoxForm") f.DialogResult = DialogResult.OK;
                        else if (first) Answer(f);
                    }
                };
                timer.Start();
                try { await script(form); }
                catch (Exception ex) { error = ex; }
                finally { timer.Stop(); form.Close(); }
            }));
            Assert.True(ended.Wait(40000), "the test script did not finish: started " + started + ", dialogs " + string.Join(", ", Seen) + ", error " + error);
            if (error != null) throw new Exception("test script failed", error);
        }

        public static void Options(bool ignoreCase, bool wholeWord)
        {
            typeof(MainForm).GetField("_optIgnoreCase", Members).SetValue(null, ignoreCase);
            typeof(MainForm).GetField("_optWholeWord", Members).SetValue(null, wholeWord);
        }

        public static bool Option(string field) => (bool)typeof(MainForm).GetField(field, Members).GetValue(null);

        public static string SettingsFile =>
            Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), "DwgTextReplacer", "settings.txt");

        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dwgtest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A new folder holding copies of the named sample drawings of stubs/samples.</summary>
        public static string Samples(params string[] names)
        {
            string dir = NewDir();
            foreach (string n in names)
                File.Copy(Sample(n), Path.Combine(dir, n));
            return dir;
        }

        public static string Sample(string name) =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "samples", name);

        public static async Task Until(Func<bool> condition, Func<string> state = null)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                if (sw.ElapsedMilliseconds > 20000) throw new TimeoutException(state?.Invoke());
                await Task.Delay(20);
            }
        }

        /// <summary>A [찾기] or [텍스트 바꾸기] run ends with the CAD clean-up lines.</summary>
        public static Task JobDone(MainForm form) => Until(() => LogText(form).Contains("[정리] 종료 완료"),
                                                        () => string.Join(", ", Seen) + "\n" + LogText(form));

        public static string LogText(MainForm form) => Get<RichTextBox>(form, "_logBox").Text;

        public static T Get<T>(object o, string field) =>
            (T)o.GetType().GetField(field, Members).GetValue(o);

        public static object Call(object o, string method, params object[] args) =>
            (o as Type ?? o.GetType()).GetMethod(method, Members).Invoke(o is Type ? null : o, args);

        /// <summary>Clicks a button as the mouse does: it takes the focus first.</summary>
        public static void Click(Control parent, string text)
        {
            var button = parent.Controls.OfType<Button>().Single(b => b.Text == text);
            button.Focus();
            button.PerformClick();
        }

        /// <summary>Opens the drawing in the CAD stand-in, as a user has it open, and changes one
        /// entity's text there without saving. Gives the application object.</summary>
        public static dynamic OpenInCad(string path, string handle, string text)
        {
            dynamic cad = Interaction.CreateObject("ZwCAD.Application");
            foreach (dynamic block in cad.Documents.Open(path).Blocks)
                foreach (dynamic ent in block)
                    if (ent.Handle == handle) ent.TextString = text;
            return cad;
        }

        public static void SelectFiles(MainForm form, params string[] names)
        {
            var list = Get<ListBox>(form, "_fileList");
            list.ClearSelected();
            foreach (string n in names)
                list.SetSelected(list.Items.IndexOf(n), true);
        }

        public static void SetRules(MainForm form, params (string, string)[] rules)
        {
            Get<List<(string, string)>>(form, "_rules").AddRange(rules);
            Call(form, "UpdateModeLabel");
        }
    }
}
