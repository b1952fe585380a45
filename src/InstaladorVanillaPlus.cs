/*
 * Finds Minecraft game folders on this PC, then downloads a fixed list of Fabric 1.21.1 mods and
 * their required dependencies from the Modrinth API into the chosen folder's mods directory. The
 * constructor builds the controls and runs the folder scan, and the install button calls
 * RunInstallAsync, which passes the work to ExecuteInstallation on a thread-pool thread. That
 * background work reports back only through Log and SetStatus, which marshal onto the UI thread.
 * Before downloading it can delete old mod jars and the config folder, and afterwards it can
 * rewrite video settings in options.txt.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace InstaladorVanillaPlus
{
    /// <summary>
    /// Item type held in the launcher combo box; ToString gives the drop-down text, in the form
    /// "Name  (Path)".
    /// </summary>
    public class LauncherEntry
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public override string ToString() { return Name + "  (" + Path + ")"; }
    }

    public class MainForm : Form
    {
        /// <summary>
        /// Modrinth project slugs that seed the download queue, 71 in all; each is fetched through
        /// /project/{slug}, and any request error there propagates out of ExecuteInstallation and
        /// ends the run.
        /// </summary>
        private static readonly string[] CLIENT_MODS = new string[] {
            "fabric-api", "sodium", "sodium-extra", "reeses-sodium-options", "lithium",
            "ferrite-core", "modernfix", "immediatelyfast", "entityculling", "moreculling",
            "dynamic-fps", "badoptimizations", "scalablelux", "krypton", "clumps",
            "threadtweak", "fast-ip-ping", "kambrik", "bountiful", "bosses-of-mass-destruction",
            "endrem", "deeperdarker", "artifacts", "simply-swords", "improved-mobs",
            "enhanced-celestials", "towns-and-towers", "dungeons-and-taverns", "explorify",
            "philips-ruins", "moogs-voyager-structures", "yungs-better-dungeons",
            "yungs-better-mineshafts", "yungs-better-strongholds", "yungs-better-desert-temples",
            "yungs-better-ocean-monuments", "yungs-better-nether-fortresses", "lootr",
            "farmers-delight-refabricated", "waystones", "travelersbackpack", "yigd", "emi",
            "jade", "appleskin", "xaeros-minimap", "xaeros-world-map", "fallingtree",
            "trade-cycling", "trading-post", "rightclickharvest", "toms-storage",
            "villagersplus", "chunk-loaders", "botany-pots", "easy-anvils", "easy-magic",
            "natures-compass", "carry-on", "mouse-tweaks", "trashslot", "trash-cans",
            "inventory-sorting", "polymorph", "shulkerboxtooltip", "ryoamiclights",
            "handcrafted", "another-furniture", "macaws-bridges", "macaws-roofs", "macaws-windows"
        };

        /// <summary>
        /// Together with LOADER, builds the filters on the version query so only files published
        /// for this game version and loader are considered.
        /// </summary>
        private const string MC_VERSION = "1.21.1";
        private const string LOADER = "fabric";
        /// <summary>
        /// The Modrinth API address. The MODRINTH_API environment variable replaces it, for example
        /// with a local stand-in.
        /// </summary>
        private static readonly string MODRINTH_API = Environment.GetEnvironmentVariable("MODRINTH_API") ?? "https://api.modrinth.com/v2";
        /// <summary>
        /// Only shown in txtJvm and copied to the clipboard; the installer never starts a game
        /// process itself. -Xmx3072M matches the 3072 MB named in the completion message.
        /// </summary>
        private const string JVM_ARGS = "-Xms1536M -Xmx3072M -XX:+UseZGC -XX:+ZGenerational -XX:+AlwaysPreTouch -XX:+DisableExplicitGC";

        private ComboBox cmbLaunchers;
        private Button btnScan;
        private Button btnBrowse;
        private CheckBox chkCleanOld;
        private CheckBox chkOptimizeOptions;
        private ProgressBar progressBar;
        private Label lblStatus;
        private TextBox txtLog;
        private TextBox txtJvm;
        private Button btnCopyJvm;
        private Button btnInstall;

        /// <summary>
        /// TLS 1.2 is set process-wide before any WebClient request. ScanLaunchers must run after
        /// InitUI because it fills cmbLaunchers and writes to txtLog, which InitUI creates.
        /// </summary>
        public MainForm()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            InitUI();
            ScanLaunchers();
        }

        private void InitUI()
        {
            this.Text = "Instalador Vanilla+ Optimizado (Fabric 1.21.1 - 6GB RAM)";
            this.Size = new Size(680, 560);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Font = new Font("Segoe UI", 9.5f);

            Label lblTitle = new Label { Text = "Modpack Vanilla+ Ultra-Optimizado (Fabric 1.21.1)", Font = new Font("Segoe UI", 13f, FontStyle.Bold), Location = new Point(16, 12), AutoSize = true };
            Label lblSub = new Label { Text = "Escanea tu PC, limpia mods/configs viejos y descarga los mods desde la nube (Modrinth).", ForeColor = Color.DimGray, Location = new Point(18, 40), AutoSize = true };

            Label lblLaun = new Label { Text = "Launcher / Carpeta detectada:", Location = new Point(18, 74), AutoSize = true };
            cmbLaunchers = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(18, 96), Size = new Size(440, 26) };
            btnScan = new Button { Text = "Re-escanear", Location = new Point(468, 95), Size = new Size(92, 27) };
            btnScan.Click += (s, e) => ScanLaunchers();
            btnBrowse = new Button { Text = "Elegir...", Location = new Point(566, 95), Size = new Size(82, 27) };
            btnBrowse.Click += (s, e) => BrowseFolder();

            chkCleanOld = new CheckBox { Text = "Borrar mods y configs anteriores (instalacion limpia recomendada)", Checked = true, Location = new Point(18, 134), AutoSize = true };
            chkOptimizeOptions = new CheckBox { Text = "Optimizar video (options.txt) para 6 GB RAM + Grafica Integrada Ryzen", Checked = true, Location = new Point(18, 160), AutoSize = true };

            btnInstall = new Button { Text = "ESCANEAR Y DESCARGAR E INSTALAR MODS", BackColor = Color.FromArgb(34, 139, 34), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10f, FontStyle.Bold), Location = new Point(18, 194), Size = new Size(630, 38) };
            // The async lambda awaits RunInstallAsync, which catches its own exceptions, so
            // nothing escapes into the event handler.
            btnInstall.Click += async (s, e) => await RunInstallAsync();

            progressBar = new ProgressBar { Location = new Point(18, 244), Size = new Size(630, 20) };
            lblStatus = new Label { Text = "Listo para instalar.", Location = new Point(18, 268), Size = new Size(630, 20) };

            txtLog = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.FromArgb(24, 24, 24), ForeColor = Color.LightGreen, Font = new Font("Consolas", 8.5f), Location = new Point(18, 294), Size = new Size(630, 145) };

            Label lblJvm = new Label { Text = "JVM Args recomendadas (pegar en Battly / TLauncher con Java 21):", Location = new Point(18, 448), AutoSize = true };
            txtJvm = new TextBox { Text = JVM_ARGS, ReadOnly = true, Location = new Point(18, 472), Size = new Size(520, 24) };
            btnCopyJvm = new Button { Text = "Copiar", Location = new Point(546, 471), Size = new Size(102, 26) };
            btnCopyJvm.Click += (s, e) => { Clipboard.SetText(JVM_ARGS); MessageBox.Show("JVM Args copiadas al portapapeles.", "Listo", MessageBoxButtons.OK, MessageBoxIcon.Information); };

            this.Controls.AddRange(new Control[] {
                lblTitle, lblSub, lblLaun, cmbLaunchers, btnScan, btnBrowse, chkCleanOld, chkOptimizeOptions,
                btnInstall, progressBar, lblStatus, txtLog, lblJvm, txtJvm, btnCopyJvm
            });
        }

        /// <summary>
        /// Callable from any thread; off the UI thread it calls itself again through Invoke, which
        /// blocks the worker until the line is appended.
        /// </summary>
        private void Log(string msg)
        {
            if (txtLog.InvokeRequired) { txtLog.Invoke((Action<string>)Log, msg); return; }
            txtLog.AppendText(msg + Environment.NewLine);
        }

        /// <summary>
        /// Marshals like Log. Maximum is kept at least 1 and Value is capped at Maximum so the
        /// ProgressBar never gets an out-of-range value; e.g. SetStatus(msg, 5, 0) sets Maximum 1
        /// and Value 1.
        /// </summary>
        private void SetStatus(string msg, int val, int max)
        {
            if (this.InvokeRequired) { this.Invoke((Action<string, int, int>)SetStatus, msg, val, max); return; }
            lblStatus.Text = msg;
            progressBar.Maximum = Math.Max(1, max);
            progressBar.Value = Math.Min(val, progressBar.Maximum);
        }

        /// <summary>
        /// Rebuilds the list from known folders under roaming AppData. The order of the checks
        /// below sets the drop-down order, and entry 0 is always selected. Several launchers can
        /// resolve to the same .minecraft path, so one folder may appear more than once.
        /// </summary>
        private void ScanLaunchers()
        {
            cmbLaunchers.Items.Clear();
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string defaultMc = Path.Combine(appData, ".minecraft");
            
            // Ecosistema Battly
            string battlyPath = Path.Combine(appData, ".battly");
            if (Directory.Exists(battlyPath)) {
                // Use the embedded minecraft folder of .battly if present, otherwise the standard .minecraft
                string embeddedMc = Directory.Exists(Path.Combine(battlyPath, "minecraft")) ? Path.Combine(battlyPath, "minecraft") : defaultMc;
                cmbLaunchers.Items.Add(new LauncherEntry { Name = "Battly Launcher", Path = embeddedMc });
            }

            // TLauncher
            string tlPath = Path.Combine(appData, ".tlauncher");
            // TLauncher is recognised either by its own AppData folder or by its libraries folder
            // inside .minecraft; either way the target is the standard .minecraft.
            if (Directory.Exists(tlPath) || Directory.Exists(Path.Combine(defaultMc, "tlauncher_libraries")))
            {
                cmbLaunchers.Items.Add(new LauncherEntry { Name = "TLauncher", Path = defaultMc });
            }

            // SKLauncher
            string skPath = Path.Combine(defaultMc, "sklauncher");
            if (Directory.Exists(skPath) || File.Exists(Path.Combine(defaultMc, "sklauncher_profiles.json")))
            {
                cmbLaunchers.Items.Add(new LauncherEntry { Name = "SKlauncher", Path = defaultMc });
            }

            // Prism Launcher
            string prismInstances = Path.Combine(appData, "PrismLauncher", "instances");
            if (Directory.Exists(prismInstances))
            {
                // Only Prism instances that contain a .minecraft subfolder are listed, and that
                // subfolder is the game root.
                foreach (var inst in Directory.GetDirectories(prismInstances))
                {
                    string dot = Path.Combine(inst, ".minecraft");
                    if (Directory.Exists(dot)) cmbLaunchers.Items.Add(new LauncherEntry { Name = "Prism: " + Path.GetFileName(inst), Path = dot });
                }
            }

            // Modrinth App
            string modrinthProf = Path.Combine(appData, "ModrinthApp", "profiles");
            if (Directory.Exists(modrinthProf))
            {
                // Every Modrinth App profile folder is listed without further checks; the profile
                // folder itself is used as the game root.
                foreach (var prof in Directory.GetDirectories(modrinthProf))
                {
                    cmbLaunchers.Items.Add(new LauncherEntry { Name = "Modrinth: " + Path.GetFileName(prof), Path = prof });
                }
            }

            // Minecraft vanilla estandar
            if (Directory.Exists(defaultMc)) cmbLaunchers.Items.Add(new LauncherEntry { Name = "Minecraft (.minecraft estandar)", Path = defaultMc });

            // Keeps a selection available on a PC with no game folders; ExecuteInstallation
            // creates the folder with CreateDirectory.
            if (cmbLaunchers.Items.Count == 0) cmbLaunchers.Items.Add(new LauncherEntry { Name = "Nueva carpeta .minecraft", Path = defaultMc });
            cmbLaunchers.SelectedIndex = 0;
            Log(">>> Escaneo completado: " + cmbLaunchers.Items.Count + " ubicacion(es) detectada(s).");
        }

        /// <summary>
        /// The picked folder is inserted at the top and selected; repeated picks add more entries,
        /// and a rescan clears them all.
        /// </summary>
        private void BrowseFolder()
        {
            using (FolderBrowserDialog fbd = new FolderBrowserDialog())
            {
                fbd.Description = "Selecciona la carpeta del juego (donde esta 'mods')";
                if (fbd.ShowDialog() == DialogResult.OK)
                {
                    var custom = new LauncherEntry { Name = "Personalizado", Path = fbd.SelectedPath };
                    cmbLaunchers.Items.Insert(0, custom);
                    cmbLaunchers.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread. The selection and checkbox states are read before Task.Run
        /// because the worker must not touch controls. The buttons stay disabled for the whole run
        /// so a second install or rescan cannot start, and the finally block re-enables them after
        /// success or failure.
        /// </summary>
        private async Task RunInstallAsync()
        {
            var launcher = cmbLaunchers.SelectedItem as LauncherEntry;
            if (launcher == null) return;

            btnInstall.Enabled = false;
            btnScan.Enabled = false;
            btnBrowse.Enabled = false;
            txtLog.Clear();

            string targetRoot = launcher.Path;
            bool cleanOld = chkCleanOld.Checked;
            bool optOptions = chkOptimizeOptions.Checked;

            try
            {
                // Any exception thrown in ExecuteInstallation is rethrown here by the await and
                // lands in the catch below.
                await Task.Run(() => ExecuteInstallation(targetRoot, cleanOld, optOptions));

                // Sets the bar to full, because the last progress reported from the download loop
                // can leave it short of the end.
                SetStatus("Instalacion completada con exito!", 100, 100);
                MessageBox.Show("Instalacion completada!\n\nRecuerda en tu launcher:\n1. Elegir Fabric 1.21.1 con Java 21\n2. Asignar 3072 MB (3 GB) de RAM y pegar las JVM Args.", "Listo para jugar", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Log("[ERROR] " + ex.Message);
                MessageBox.Show("Error durante la instalacion:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                btnInstall.Enabled = true;
                btnScan.Enabled = true;
                btnBrowse.Enabled = true;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread and reaches the UI only through Log and SetStatus. The
        /// steps are an optional cleanup, a breadth-first download of mods and required
        /// dependencies, and then the optional options.txt rewrite. A network or JSON error stops
        /// the run, and files already downloaded stay in place.
        /// </summary>
        private void ExecuteInstallation(string targetRoot, bool cleanOld, bool optOptions)
        {
            Directory.CreateDirectory(targetRoot);
            string modsDir = Path.Combine(targetRoot, "mods");
            string configDir = Path.Combine(targetRoot, "config");

            // LIMPIEZA
            if (cleanOld)
            {
                Log(">>> Limpiando mods y configs anteriores...");
                if (Directory.Exists(modsDir))
                {
                    // Only .jar files directly in mods are removed; other files and subfolders
                    // stay. A failed File.Delete propagates and stops the install.
                    foreach (var f in Directory.GetFiles(modsDir, "*.jar")) File.Delete(f);
                }
                if (Directory.Exists(configDir))
                {
                    // Errors while deleting config are swallowed, so a locked file can leave the
                    // folder partly deleted while the install continues.
                    try { Directory.Delete(configDir, true); } catch { }
                }
            }
            // Created after cleanup so the folder exists for DownloadFile, which writes into it.
            Directory.CreateDirectory(modsDir);

            // DESCARGAR DESDE MODRINTH
            var ser = new JavaScriptSerializer();
            // Raises the serializer's limit to 52428800 characters (50 × 1024 × 1024) from its
            // 2097152 default, so long version lists still parse.
            ser.MaxJsonLength = 52428800;
            // Holds both slugs and project IDs: the queue starts with slugs while dependencies
            // arrive as IDs, and both keys are recorded per project. For example, once fabric-api
            // is fetched by slug, a later dependency on its ID is not queued.
            var downloaded = new HashSet<string>();
            var queue = new Queue<string>(CLIENT_MODS);
            // Modrinth expects these filters as URL-encoded JSON arrays.
            string encodedLoaders = Uri.EscapeDataString("[\"" + LOADER + "\"]");
            // Encodes the JSON array ["1.21.1"] as %5B%221.21.1%22%5D.
            string encodedVers = Uri.EscapeDataString("[\"" + MC_VERSION + "\"]");
            // Counts projects for which a file was resolved, whether downloaded or already
            // present; it drives progress and the final total.
            int count = 0;

            using (WebClient wc = new WebClient())
            {
                wc.Headers.Add("User-Agent", "InstaladorVanillaPlus/1.0");

                while (queue.Count > 0)
                {
                    string curr = queue.Dequeue();
                    if (downloaded.Contains(curr)) continue;
                    downloaded.Add(curr);

                    // The maximum is files done plus entries still queued plus the current one; on
                    // the first pass that is 0 of 71. It grows as dependencies are queued.
                    SetStatus("Consultando Modrinth: " + curr + "...", count, count + queue.Count + 1);

                    // The same endpoint is used for slugs from CLIENT_MODS and for dependency IDs
                    // taken from the queue.
                    string pJson = wc.DownloadString(MODRINTH_API + "/project/" + curr);
                    var pObj = ser.Deserialize<Dictionary<string, object>>(pJson);
                    string pId = pObj["id"].ToString();
                    string slug = pObj["slug"].ToString();
                    downloaded.Add(pId);

                    string vJson = wc.DownloadString(MODRINTH_API + "/project/" + pId + "/version?loaders=" + encodedLoaders + "&game_versions=" + encodedVers);
                    var vList = ser.Deserialize<ArrayList>(vJson);
                    // A project with no version matching the filters is logged and skipped; it
                    // stays marked in downloaded and does not raise count.
                    if (vList == null || vList.Count == 0) { Log("[WARN] Sin version para " + slug); continue; }

                    // The first entry of the returned list is the version that gets installed.
                    var vObj = (Dictionary<string, object>)vList[0];
                    var files = (ArrayList)vObj["files"];
                    var fDict = (Dictionary<string, object>)files[0];
                    // Starts from the first file and switches to the one flagged primary if there
                    // is one; e.g. files [extra.jar, main.jar (primary: true)] give main.jar.
                    foreach (var f in files) { var fd = (Dictionary<string, object>)f; if (fd.ContainsKey("primary") && Convert.ToBoolean(fd["primary"])) { fDict = fd; break; } }

                    string filename = fDict["filename"].ToString();
                    string dlUrl = fDict["url"].ToString();
                    string localFile = Path.Combine(modsDir, filename);
                    // The API's filename is used only if it is a bare name that resolves inside
                    // mods; names such as "..\x.jar" or "sub/x.jar" are rejected.
                    if (!IsPlainFileInFolder(modsDir, filename, localFile)) { Log("[WARN] Nombre de archivo no valido para " + slug + ": " + filename); continue; }

                    count++;
                    SetStatus("Descargando (" + count + "): " + filename, count, count + queue.Count);
                    // An existing file with the same name is kept without re-downloading or
                    // checking, so a rerun without cleanup fetches only missing files.
                    if (!File.Exists(localFile))
                    {
                        Log("[DL] " + filename);
                        wc.DownloadFile(dlUrl, localFile);
                    }
                    else
                    {
                        Log("[OK] " + filename);
                    }

                    // Subdependencias requeridas
                    if (vObj.ContainsKey("dependencies") && vObj["dependencies"] is ArrayList)
                    {
                        var deps = (ArrayList)vObj["dependencies"];
                        foreach (var depObj in deps)
                        {
                            var dep = (Dictionary<string, object>)depObj;
                            string dType = (dep.ContainsKey("dependency_type") && dep["dependency_type"] != null) ? dep["dependency_type"].ToString() : "";
                            string dId = (dep.ContainsKey("project_id") && dep["project_id"] != null) ? dep["project_id"].ToString() : "";
                            if (dType == "required" && !string.IsNullOrEmpty(dId) && !downloaded.Contains(dId)) queue.Enqueue(dId);
                        }
                    }
                }
            }

            // Runs only after every queued project has been handled, so a failed download leaves
            // options.txt untouched.
            if (optOptions) OptimizeOptionsTxt(targetRoot);
            Log(">>> Total descargado: " + count + " archivos en " + modsDir);
        }

        /// <summary>
        /// Two checks: the name must be a single path segment other than "." or "..", and the full
        /// combined path must start with the folder's full path plus a separator, compared
        /// case-insensitively. Trimming and re-adding the separator makes "C:\mc\mods" and
        /// "C:\mc\mods\" give the same root and keeps a sibling such as "C:\mc\mods2\x.jar" from
        /// matching.
        /// </summary>
        private static bool IsPlainFileInFolder(string baseDir, string fileName, string path)
        {
            if (string.IsNullOrEmpty(fileName) || Path.GetFileName(fileName) != fileName || fileName == "." || fileName == "..") return false;
            string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rewrites key:value lines: a line whose key has a rule is replaced in place, every other
        /// line is kept as it is, and rules not found are appended at the end. A missing file is
        /// created with only these twelve settings.
        /// </summary>
        private void OptimizeOptionsTxt(string targetRoot)
        {
            string optFile = Path.Combine(targetRoot, "options.txt");
            var rules = new Dictionary<string, string> {
                { "renderDistance", "7" },
                { "simulationDistance", "5" },
                { "entityDistanceScaling", "0.65" },
                { "particles", "2" },
                { "enableVsync", "false" },
                { "maxFps", "90" },
                { "graphicsMode", "0" },
                { "ao", "1" },
                { "renderClouds", "\"false\"" },
                { "biomeBlendRadius", "0" },
                { "entityShadows", "false" },
                { "mipmapLevels", "0" }
            };

            var lines = new List<string>();
            var found = new HashSet<string>();

            if (File.Exists(optFile))
            {
                foreach (var l in File.ReadAllLines(optFile, Encoding.UTF8))
                {
                    // Splits at the first colon; idx > 0 passes lines without a colon, or starting
                    // with one, through unchanged. E.g. "renderDistance:12" gives key
                    // renderDistance and becomes "renderDistance:7". Keys match case-sensitively.
                    int idx = l.IndexOf(':');
                    if (idx > 0)
                    {
                        string key = l.Substring(0, idx);
                        if (rules.ContainsKey(key)) { found.Add(key); lines.Add(key + ":" + rules[key]); continue; }
                    }
                    lines.Add(l);
                }
            }
            foreach (var kv in rules) { if (!found.Contains(kv.Key)) lines.Add(kv.Key + ":" + kv.Value); }
            // UTF8Encoding(false) writes no byte-order mark, so the first line's key is not
            // prefixed by extra bytes.
            File.WriteAllLines(optFile, lines, new UTF8Encoding(false));
            Log(">>> options.txt optimizado para 6 GB RAM + Grafica Integrada Ryzen.");
        }

        /// <summary>
        /// Windows Forms, the clipboard and FolderBrowserDialog all need the single-threaded
        /// apartment this attribute sets.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
