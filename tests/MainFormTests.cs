/*
 * Drives MainForm end to end: a lookup fills the read-only box, a failing lookup shows an error
 * box, and the About and Check for updates items are reached by calling WndProc directly. Message
 * boxes are read and closed by a timer on the UI thread, and the updater's arguments are read back
 * from the file it writes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CID_Info_Provider.Tests
{
    /// <summary>
    /// Sharing the Hosts collection runs these tests one at a time with the other classes that use
    /// the one server and the process-wide http_proxy.
    /// </summary>
    [Collection("Hosts")]
    public class MainFormTests
    {
        private const string Cid = "UP0001-NPUB10000_00-MAINFORM00000000";
        private readonly Hosts hosts;

        public MainFormTests(Hosts hosts) => this.hosts = hosts;

        private static MainForm ShownForm()
        {
            // Showing the form creates its handle and puts it in Application.OpenForms, which
            // MessageBoxText relies on.
            MainForm form = new MainForm();
            form.Show();
            return form;
        }

        // Runs the action and returns the text of the message box it opens, closing the box.
        private static string MessageBoxText(Form form, Action action)
        {
            string text = null;
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                // MessageBox.Show blocks inside action but runs a modal message loop, so this tick
                // still fires. Any open form other than the main one is taken as the box; if none
                // appears, text stays null.
                timer.Tick += (s, e) =>
                {
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                    if (box != null)
                    {
                        // Stopping first keeps a later tick from finding the same box while it
                        // closes.
                        timer.Stop();
                        text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                        box.Close();
                    }
                };
                timer.Start();
                action();
            }
            return text;
        }

        // Hands the form a menu item's WM_SYSCOMMAND, as the system menu would.
        private static void SysCommand(Form form, int id)
        {
            object[] message = { Message.Create(form.Handle, 0x112, (IntPtr)id, IntPtr.Zero) };
            // WndProc is protected, so it is invoked by reflection. Id 1 is About and id 2 is
            // Check for updates in the tests below.
            typeof(About_System_Menu).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, message);
        }

        [Fact]
        public void LookupListsThePackageAndItsStorePage()
        {
            string link = hosts.Put(Cid + ".pkg", Hosts.Package(Cid));
            hosts.Put(Hosts.Container + "US/en/999/" + Cid, "{\"title_name\":\"Stand-in Game\"}");

            using (MainForm form = ShownForm())
            {
                // The editable box is the link box and the read-only one shows the result;
                // PerformClick runs the handler before returning.
                form.Controls.OfType<TextBox>().Single(t => !t.ReadOnly).Text = link;
                form.Controls.OfType<Button>().Single().PerformClick();

                Assert.Equal(string.Join(Environment.NewLine,
                    "Title: Stand-in Game", "Content ID: " + Cid, "Size: 1536 bytes", "Files and folders: 7",
                    "License: 2", "System version: 03.55", "Package version: 01.00", "App version: Undefined",
                    "Install directory: GAME", "Link: " + link,
                    "Store page: https://store.playstation.com/#!/en-us/cid=" + Cid, "English store: Yes"),
                    form.Controls.OfType<TextBox>().Single(t => t.ReadOnly).Text);
            }
        }

        [Fact]
        public void LookupErrorIsShownAndTheWindowStaysUsable()
        {
            using (MainForm form = ShownForm())
            {
                Button button = form.Controls.OfType<Button>().Single();

                // With the link box left empty, the lookup fails with a message mentioning URI.
                Assert.Contains("URI", MessageBoxText(form, button.PerformClick));
                Assert.True(form.Visible && button.Enabled);
            }
        }

        [Fact]
        public void AboutShowsProductCompanyAndVersion()
        {
            using (MainForm form = ShownForm())
            {
                Assert.Equal("CID Info Provider by CID_Info_Provider\nVersion: "
                    + typeof(MainForm).Assembly.GetName().Version.ToString(3) + "\n",
                    MessageBoxText(form, () => SysCommand(form, 1)));
            }
        }

        [Fact]
        public void CheckForUpdatesStartsUpdaterWithNameVersionAndLocation()
        {
            string workDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string previous = Environment.CurrentDirectory;
            Directory.CreateDirectory(workDir);
            // The updater is copied into a fresh directory that becomes current, so it writes
            // updater-args.txt there.
            File.Copy(Path.Combine(Hosts.Stubs, "out", "Updater.exe"), Path.Combine(workDir, "Updater.exe"));
            string argsFile = Path.Combine(workDir, "updater-args.txt");

            try
            {
                Environment.CurrentDirectory = workDir;
                using (MainForm form = ShownForm())
                    SysCommand(form, 2);
                // The updater is its own process, so the file is polled every 100 ms for about 10
                // s until all three lines exist.
                for (int i = 0; i < 100 && !(File.Exists(argsFile) && File.ReadAllLines(argsFile).Length == 3); i++)
                    Thread.Sleep(100);

                AssemblyName program = typeof(MainForm).Assembly.GetName();
                // The expected arguments are the assembly name, its full version, and the entry
                // assembly's location, or empty when there is none.
                Assert.Equal(new[] { program.Name, program.Version.ToString(), Assembly.GetEntryAssembly()?.Location ?? "" },
                    File.ReadAllLines(argsFile));
            }
            finally
            {
                // Restoring the directory before deleting the folder keeps later tests from
                // running in a removed directory.
                Environment.CurrentDirectory = previous;
                Directory.Delete(workDir, true);
            }
        }
    }
}
