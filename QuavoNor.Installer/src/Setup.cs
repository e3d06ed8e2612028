/*
 * Builds a Windows Forms installer window that lets the user pick a game folder and runs
 * InstallerEngine on it, with all interface text switchable between Russian and English. Text
 * comes from an embedded JSON resource, and Translate reapplies it whenever the language or the
 * finished state changes. When the window is shown, FindGame gathers candidate Steam folders and
 * searches them on a worker thread. StartInstall checks the folder, locks the controls and passes
 * the embedded runtime and plugin archive to InstallerEngine.Install in the background, reporting
 * progress to the bar. The busy flag blocks closing during install, and finished turns the install
 * button into a close button.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QuavoNor.Installer
{
    static class BuildVersion { public const string Value = "0.5.8"; }

    /// <summary>Graphical installer with a language switch.</summary>
    sealed class SetupWindow : Form
    {
        /// <summary>
        /// Loaded once per process by the static initializer, as a table keyed first by language
        /// code and then by string key.
        /// </summary>
        static readonly Dictionary<string, Dictionary<string, string>> Strings = LoadStrings();
        /// <summary>
        /// Index 0 is the first item the constructor adds, "Русский"; any other index selects
        /// English.
        /// </summary>
        bool Russian { get { return language.SelectedIndex == 0; } }
        /// <summary>
        /// A key missing from the chosen language table throws KeyNotFoundException from the
        /// dictionary indexer.
        /// </summary>
        string T(string key) { return Strings[Russian ? "ru" : "en"][key]; }

        static Dictionary<string, Dictionary<string, string>> LoadStrings()
        {
            // UseSimpleDictionaryFormat lets plain JSON objects such as {"ru":{"setup_1":"..."}}
            // map straight onto the nested dictionaries instead of key/value arrays.
            var serializer = new DataContractJsonSerializer(typeof(Dictionary<string, Dictionary<string, string>>), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Strings.json"))
                return (Dictionary<string, Dictionary<string, string>>)serializer.ReadObject(stream);
        }

        void Translate()
        {
            Text = T("setup_title");
            intro.Text = T("setup_1");
            folderLabel.Text = T("setup_2");
            browse.Text = T("setup_3");
            // After a successful install the same button closes the window, so its label follows
            // the finished flag.
            install.Text = finished ? T("setup_4") : T("setup_5");
            // Keeps the completion message in the current language whenever Translate runs after
            // the install.
            if (finished) status.Text = Completion();
        }

        string Completion() { return T("setup_6"); }

        /// <summary>
        /// Checks the 32-bit and then the 64-bit registry view, each under CurrentUser and then
        /// LocalMachine, collecting Steam's own path values and the game's uninstall location;
        /// duplicates are kept.
        /// </summary>
        static IEnumerable<string> SteamRoots()
        {
            var roots = new List<string>();
            foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry32, Microsoft.Win32.RegistryView.Registry64 })
            foreach (var hive in new[] { Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryHive.LocalMachine })
            {
                // Any failure opening or reading one hive and view is swallowed, so the remaining
                // combinations are still tried.
                try
                {
                    using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view))
                    {
                        using (var key = baseKey.OpenSubKey(@"Software\Valve\Steam"))
                        if (key != null) foreach (var name in new[] { "SteamPath", "InstallPath" })
                        {
                            var value = key.GetValue(name) as string;
                            if (!string.IsNullOrWhiteSpace(value)) roots.Add(value);
                        }
                        using (var game = baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\Steam App " + InstallerEngine.SteamAppId))
                        if (game != null)
                        {
                            var value = game.GetValue("InstallLocation") as string;
                            if (!string.IsNullOrWhiteSpace(value)) roots.Add(value);
                        }
                    }
                }
                catch (Exception) { }
            }
            // The Program Files guesses are appended unconditionally after the registry results,
            // whether or not they exist.
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"));
            roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Steam"));
            return roots;
        }

        /// <summary>
        /// Exceptions from the search are caught here, because an async void method has no caller
        /// to receive them.
        /// </summary>
        async void FindGame()
        {
            status.Text = T("setup_7");
            install.Enabled = false;
            try
            {
                // Registry reading happens on the UI thread; only the folder search runs on the
                // thread pool.
                var roots = SteamRoots();
                string found = await System.Threading.Tasks.Task.Run(() => InstallerEngine.FindSteamGame(roots));
                // Only fills the box when it is still empty, so a path typed during the search is
                // kept.
                if (string.IsNullOrWhiteSpace(folder.Text) && found != null) folder.Text = found;
                status.Text = found != null ? T("setup_8") : T("setup_9");
            }
            catch { status.Text = T("setup_10"); }
            finally { install.Enabled = true; }
        }

        async void StartInstall()
        {
            string selected = folder.Text.Trim();
            // Validation happens before any state changes, so a rejected folder leaves the window
            // fully usable.
            if (!InstallerEngine.IsGameDirectory(selected)) { MessageBox.Show(this, T("setup_11"), Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            busy = true;
            install.Enabled = browse.Enabled = folder.Enabled = language.Enabled = false;
            status.ForeColor = cream;
            status.Text = T("setup_12");
            try
            {
                // Progress is created on the UI thread, so each Report call runs ShowProgress back
                // on that thread.
                IProgress<int> bar = new Progress<int>(ShowProgress);
                await System.Threading.Tasks.Task.Run(() =>
                {
                    var assembly = Assembly.GetExecutingAssembly();
                    // The runtime resource name depends on whether the operating system is 64-bit.
                    using (var runtime = assembly.GetManifestResourceStream(InstallerEngine.RuntimeResource(Environment.Is64BitOperatingSystem)))
                    using (var payload = assembly.GetManifestResourceStream("Plugin.zip"))
                    {
                        // A missing resource yields a null stream, which is turned into an
                        // exception shown with the setup_14 prefix.
                        if (runtime == null || payload == null) throw new InvalidDataException("Missing installer payload");
                        InstallerEngine.Install(selected, runtime, payload, bar.Report);
                    }
                });
                // Translate then relabels the install button as a close button and shows the
                // completion text.
                finished = true; progress.Value = 100; status.ForeColor = Color.FromArgb(140, 184, 125); Translate();
            }
            catch (Exception ex)
            { status.ForeColor = Color.FromArgb(220, 130, 120); status.Text = ex.Message == "game_running" ? T("setup_13") : T("setup_14") + ex.Message; }
            finally { busy = false; install.Enabled = true; if (!finished) browse.Enabled = folder.Enabled = language.Enabled = true; }
        }

        /// <summary>
        /// Item order in this combo box decides the language chosen by the Russian property.
        /// </summary>
        readonly ComboBox language = new ComboBox();
        readonly TextBox folder = new TextBox();
        readonly Label heading = new Label(), intro = new Label(), folderLabel = new Label(), status = new Label();
        readonly Button browse = new Button(), install = new Button();
        readonly ProgressBar progress = new ProgressBar();
        /// <summary>
        /// busy is true only while StartInstall runs; finished is never reset, so after success the
        /// window only closes.
        /// </summary>
        bool busy, finished;

        readonly Color bg = Color.FromArgb(23, 18, 30), gold = Color.FromArgb(204, 146, 59), cream = Color.FromArgb(238, 225, 197);

        public SetupWindow()
        {
            SuspendLayout();
            ClientSize = new Size(560, 330); FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            BackColor = bg; ForeColor = cream; Font = new Font("Segoe UI", 9.5F);
            heading.SetBounds(24, 18, 380, 40); heading.Font = new Font(Font.FontFamily, 18F, FontStyle.Bold); heading.ForeColor = gold; heading.Text = "QuavoNor " + BuildVersion.Value;
            // Setting index 0 here makes Russian the starting language before Translate first
            // runs.
            language.SetBounds(416, 26, 120, 24); language.DropDownStyle = ComboBoxStyle.DropDownList; language.Items.AddRange(new object[] { "Русский", "English" }); language.SelectedIndex = 0;
            intro.SetBounds(24, 68, 512, 60);
            folderLabel.SetBounds(24, 136, 512, 20); folderLabel.ForeColor = gold;
            folder.SetBounds(24, 160, 404, 26); folder.BackColor = Color.FromArgb(38, 31, 48); folder.ForeColor = cream; folder.BorderStyle = BorderStyle.FixedSingle;
            browse.SetBounds(436, 158, 100, 28);
            progress.SetBounds(24, 208, 512, 16); progress.Minimum = 0; progress.Maximum = 100;
            status.SetBounds(24, 232, 512, 44);
            install.SetBounds(416, 282, 120, 32);
            foreach (var button in new[] { browse, install }) { button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderColor = gold; button.BackColor = bg; button.ForeColor = gold; }
            Controls.AddRange(new Control[] { heading, language, intro, folderLabel, folder, browse, progress, status, install });
            // Handlers are attached after SelectedIndex is set, so the initial selection does not
            // fire OnLanguageChanged.
            language.SelectedIndexChanged += OnLanguageChanged; browse.Click += OnBrowseClick; install.Click += OnInstallClick; FormClosing += OnWindowClosing; Shown += OnWindowShown;
            ResumeLayout(false);
            Translate();
        }

        void OnLanguageChanged(object sender, System.EventArgs e)
        {
            Translate();
        }

        void OnBrowseClick(object sender, System.EventArgs e)
        {
            // The dialog starts at the typed folder only when it exists; otherwise SelectedPath is
            // empty.
            using (var dialog = new FolderBrowserDialog { Description = folderLabel.Text, SelectedPath = Directory.Exists(folder.Text) ? folder.Text : "", ShowNewFolderButton = false })
                if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = dialog.SelectedPath;
        }

        void OnInstallClick(object sender, System.EventArgs e)
        {
            if (finished) Close(); else StartInstall();
        }

        void OnWindowClosing(object sender, FormClosingEventArgs e)
        {
            // Cancelling here stops every close request, including the title bar button, while the
            // install is running.
            if (busy) e.Cancel = true;
        }

        void OnWindowShown(object sender, System.EventArgs e)
        {
            // Starting the search on Shown rather than in the constructor means the window is
            // already visible while it runs.
            FindGame();
        }

        void ShowProgress(int v)
        {
            // Keeps the value within the bar's Maximum of 100.
            progress.Value = Math.Min(100, v);
        }
    }
}
