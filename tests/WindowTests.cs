/*
 * Checks MainForm's window behaviour (launcher scanning, folder browsing, copying JVM arguments)
 * through Reach, a set of reflection helpers that read and write MainForm's private fields and
 * call its private methods. NewForm chooses the ApplicationData folder before the form is built,
 * and the tests then read the launcher combo box and log. Click drives buttons that open modal
 * dialogs by answering the dialog from a UI timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The tests share ApplicationData (XDG_CONFIG_HOME), the API address and the clipboard.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InstaladorVanillaPlus.Tests
{
    static class Reach
    {
        /// <summary>
        /// Covers public and private, instance and static members, so one lookup finds any field or
        /// method by name.
        /// </summary>
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Pass null as form to read a static field such as CLIENT_MODS or JVM_ARGS.
        /// </summary>
        public static T Get<T>(object form, string name) { return (T)typeof(MainForm).GetField(name, All).GetValue(form); }

        public static void Set(string name, object value) { typeof(MainForm).GetField(name, All).SetValue(null, value); }

        public static object Call(object form, string name, params object[] args)
        {
            // Rethrows the inner exception so callers and Assert.Throws see the method's own
            // exception type, not the reflection wrapper.
            try { return typeof(MainForm).GetMethod(name, All).Invoke(form, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A MainForm as Main creates it, with Mono's ApplicationData at appData.</summary>
        public static MainForm NewForm(string appData)
        {
            // Set before the constructor because the form already scans for launchers while it is
            // built, as the log checked in the first test shows.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
            return new MainForm();
        }
    }

    public class WindowTests
    {
        static List<LauncherEntry> Entries(MainForm f) { return Reach.Get<ComboBox>(f, "cmbLaunchers").Items.Cast<LauncherEntry>().ToList(); }

        /// <summary>Shows the form and clicks the button; a UI-thread timer hands the dialog it opens to onDialog.</summary>
        static void Click(MainForm f, string button, Action<Form> onDialog = null)
        {
            // Showing the form puts it in Application.OpenForms, so any other open form found
            // there is the dialog.
            f.Show();
            using (var timer = new Timer { Interval = 200 })
            {
                // PerformClick does not return while the modal dialog is open, but that dialog's
                // message loop still runs this Tick; stopping the timer first makes onDialog run
                // only once.
                timer.Tick += (s, e) =>
                {
                    var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x != f);
                    if (dialog != null) { timer.Stop(); onDialog(dialog); }
                };
                if (onDialog != null) timer.Start();
                Reach.Get<Button>(f, button).PerformClick();
            }
        }

        [Fact]
        public void StartWithNoLauncherOffersANewMinecraftFolder()
        {
            string appData = Reach.TempDir();
            using (var f = Reach.NewForm(appData))
            {
                // An empty ApplicationData holds no launcher, so the only entry offers a new
                // .minecraft there, already selected.
                var only = Assert.Single(Entries(f));
                Assert.Equal("Nueva carpeta .minecraft", only.Name);
                Assert.Equal(Path.Combine(appData, ".minecraft"), only.Path);
                Assert.Same(only, Reach.Get<ComboBox>(f, "cmbLaunchers").SelectedItem);
                Assert.Contains("Escaneo completado: 1 ", Reach.Get<TextBox>(f, "txtLog").Text);
            }
        }

        [Fact]
        public void RescanListsEachLauncherWithItsFolder()
        {
            string a = Reach.TempDir(), mc = Path.Combine(a, ".minecraft");
            // Prism's Vacia instance has no .minecraft folder and must not be listed; TLauncher
            // and SKlauncher both resolve to the standard folder.
            foreach (var dir in new[] { ".battly/minecraft", ".tlauncher", ".minecraft/sklauncher", "PrismLauncher/instances/Uno/.minecraft", "PrismLauncher/instances/Vacia", "ModrinthApp/profiles/Perfil" })
                Directory.CreateDirectory(Path.Combine(a, dir));
            using (var f = Reach.NewForm(Reach.TempDir()))
            {
                // A leftover entry that must be gone after the rescan, which shows the list is
                // rebuilt rather than appended to.
                Reach.Get<ComboBox>(f, "cmbLaunchers").Items.Insert(0, new LauncherEntry { Name = "Antes", Path = a });
                // The form was built against an empty folder; switching now means only the rescan
                // sees these launchers.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", a);
                Click(f, "btnScan");
                Assert.Equal(new[] {
                    "Battly Launcher|" + Path.Combine(a, ".battly", "minecraft"), "TLauncher|" + mc, "SKlauncher|" + mc,
                    "Prism: Uno|" + Path.Combine(a, "PrismLauncher", "instances", "Uno", ".minecraft"),
                    "Modrinth: Perfil|" + Path.Combine(a, "ModrinthApp", "profiles", "Perfil"),
                    "Minecraft (.minecraft estandar)|" + mc }, Entries(f).Select(e => e.Name + "|" + e.Path));

                // Without its own minecraft folder, Battly points at the standard one.
                Directory.Delete(Path.Combine(a, ".battly", "minecraft"));
                Click(f, "btnScan");
                Assert.Equal("Battly Launcher|" + mc, Entries(f).Select(e => e.Name + "|" + e.Path).First());
            }
        }

        [Fact]
        public void BrowseAddsTheChosenFolderOnTopAndSelectsIt()
        {
            using (var f = Reach.NewForm(Reach.TempDir()))
            {
                Click(f, "btnBrowse", dialog =>
                {
                    var tree = dialog.Controls.OfType<TreeView>().Single();
                    tree.SelectedNode = tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => n.Text == "Personal");
                    dialog.AcceptButton.PerformClick();
                });
                // The fresh form's single default entry plus the chosen folder, which goes first.
                Assert.Equal(2, Entries(f).Count);
                Assert.Equal("Personalizado", Entries(f)[0].Name);
                Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Personal), Entries(f)[0].Path);
                Assert.Equal(0, Reach.Get<ComboBox>(f, "cmbLaunchers").SelectedIndex);
            }
        }

        [Fact]
        public void CopyPutsTheJvmArgumentsOnTheClipboard()
        {
            using (var f = Reach.NewForm(Reach.TempDir()))
            {
                // Preset text proves the copy replaced the clipboard contents.
                Clipboard.SetText("antes");
                string shown = null;
                // The dialog's title is kept and the dialog closed so the click can return.
                Click(f, "btnCopyJvm", dialog => { shown = dialog.Text; dialog.Close(); });
                Assert.Equal("Listo", shown);
                Assert.Equal(Reach.Get<string>(null, "JVM_ARGS"), Clipboard.GetText());
            }
        }
    }
}
