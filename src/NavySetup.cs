using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

class NavySetup {
    static string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EffectCraft");
    static bool Quiet = false;
    static bool ConsoleStartup = false;
    static bool ConsoleStartupSpecified = false;
    static bool ParallelRender = true;
    static string DefaultRoot = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EffectCraft");
    static string RenderJournal { get { return SafePath("Navy/render-profile.state"); } }
    static void ConfigureRender() {
        if (!NormalTarget) return;
        if (ParallelRender)
            NavyRenderProfile.Enable(RenderJournal, EnvironmentVariableTarget.User);
        else
            NavyRenderProfile.Disable(RenderJournal, EnvironmentVariableTarget.User);
    }
    static string ConsoleExe { get { return SafePath("Navy/NavyConsole.exe"); } }
    static bool NormalTarget { get {
        string full = Path.GetFullPath(Root).TrimEnd(new[] { '\\', '/' });
        return string.Equals(full, Path.GetFullPath(DefaultRoot).TrimEnd(new[] { '\\', '/' }), StringComparison.OrdinalIgnoreCase);
    } }
    static string MenuLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "Programs", "Navy Console.lnk"); } }
    static string StartupLink { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Navy Console.lnk"); } }

    static object Shortcut(string path) {
        object shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        return shell.GetType().InvokeMember("CreateShortcut",
            BindingFlags.InvokeMethod, null, shell, new object[] { path });
    }

    static void MakeShortcut(string path, string arguments) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        object shortcut = Shortcut(path);
        Type type = shortcut.GetType();
        type.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { ConsoleExe });
        type.InvokeMember("Arguments", BindingFlags.SetProperty, null, shortcut, new object[] { arguments });
        type.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, shortcut, new object[] {
            Path.GetDirectoryName(ConsoleExe) });
        type.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
    }

    static bool OwnShortcut(string path) {
        if (!File.Exists(path)) return false;
        try {
            object shortcut = Shortcut(path);
            string target = Convert.ToString(shortcut.GetType().InvokeMember("TargetPath",
                BindingFlags.GetProperty, null, shortcut, null));
            return !string.IsNullOrWhiteSpace(target) && string.Equals(Path.GetFullPath(target), Path.GetFullPath(ConsoleExe), StringComparison.OrdinalIgnoreCase);
        } catch { return false; }
    }

    static void StopConsole() {
        if (!NormalTarget || !File.Exists(ConsoleExe)) return;
        try {
            Process quit = Process.Start(new ProcessStartInfo(ConsoleExe, "--quit") {
                UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
            using (quit) quit.WaitForExit(1500);
        } catch { }
        foreach (Process process in Process.GetProcessesByName("NavyConsole")) using (process) {
            try {
                if (string.Equals(process.MainModule.FileName, ConsoleExe, StringComparison.OrdinalIgnoreCase) && !process.WaitForExit(1500)) {
                    process.Kill();
                    process.WaitForExit(1500);
                }
            } catch { }
        }
    }

    static void IntegrateConsole() {
        if (!NormalTarget) return;
        MakeShortcut(MenuLink, "");
        if (ConsoleStartup || (!ConsoleStartupSpecified && OwnShortcut(StartupLink)))
            MakeShortcut(StartupLink, "--resident");
        else if (ConsoleStartupSpecified && OwnShortcut(StartupLink)) File.Delete(StartupLink);
        Process.Start(new ProcessStartInfo(ConsoleExe, "--resident") {
            UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
    }

    static string Hash(byte[] b) {
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(b)).Replace("-", "");
    }

    static string SafePath(string relative) {
        string basePath = Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string path = Path.GetFullPath(Path.Combine(basePath, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!path.StartsWith(basePath, StringComparison.OrdinalIgnoreCase)) throw new Exception("Invalid package path");
        return path;
    }

    static List<KeyValuePair<string, byte[]>> Payload() {
        var list = new List<KeyValuePair<string, byte[]>>();
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("NavyPayload.zip"))
        using (var zip = new ZipArchive(s, ZipArchiveMode.Read))
            foreach (ZipArchiveEntry e in zip.Entries)
                if (!e.FullName.EndsWith("/")) {
                    SafePath(e.FullName);
                    using (var ms = new MemoryStream()) {
                        using (Stream es = e.Open()) es.CopyTo(ms);
                        byte[] content = ms.ToArray();
                        if (e.FullName.EndsWith(".jsx")) {
                            string text = Encoding.UTF8.GetString(content).Replace(
                                "__NAVY_PLUGIN_ROOT__",
                                Path.Combine(Root, "Plug-ins").Replace('\\', '/'));
                            content = Encoding.UTF8.GetBytes(text);
                        }
                        list.Add(new KeyValuePair<string, byte[]>(e.FullName, content));
                    }
                }
        return list;
    }

    static void Install() {
        // Stop a resident worker before replacing its plug-in files. Never terminate
        // the host while EffectCraft is running.
        StopConsole();
        List<KeyValuePair<string, byte[]>> payload = Payload();
        Directory.CreateDirectory(Root);
        string backupRoot = SafePath("Navy/Backups/" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff"));
        var written = new List<string>();
        var oldBytes = new Dictionary<string, byte[]>();
        var manifest = new List<string>();
        try {
        foreach (KeyValuePair<string, byte[]> item in payload) {
            string target = SafePath(item.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            if (File.Exists(target)) {
                byte[] existing = File.ReadAllBytes(target);
                oldBytes[target] = existing;
                if (Hash(existing) != Hash(item.Value)) {
                    string backup = Path.Combine(backupRoot, item.Key.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(backup));
                    File.WriteAllBytes(backup, existing);
                }
            } else oldBytes[target] = null;
            string newFile = target + ".navy-new";
            File.WriteAllBytes(newFile, item.Value);
            if (File.Exists(target)) File.Copy(newFile, target, true);
            else File.Move(newFile, target);
            if (File.Exists(newFile)) File.Delete(newFile);
            written.Add(target);
            manifest.Add(item.Key + "\t" + Hash(item.Value));
        }
        string manifestPath = SafePath("Navy/installed-files.tsv");
        File.WriteAllLines(manifestPath, manifest, Encoding.UTF8);
        string selfPath = SafePath("Navy/Navy Setup.exe");
        if (!string.Equals(Assembly.GetExecutingAssembly().Location, selfPath, StringComparison.OrdinalIgnoreCase))
            File.Copy(Assembly.GetExecutingAssembly().Location, selfPath, true);
        IntegrateConsole();
        ConfigureRender();
        } catch {
            // Restore or remove every file written so far.
            foreach (string target in written)
                if (oldBytes[target] == null) { if (File.Exists(target)) File.Delete(target); }
                else File.WriteAllBytes(target, oldBytes[target]);
            throw;
        }
    }

    static string Verify() {
        var missing = new List<string>();
        foreach (KeyValuePair<string, byte[]> item in Payload()) {
            string target = SafePath(item.Key);
            if (!File.Exists(target) || Hash(File.ReadAllBytes(target)) != Hash(item.Value)) missing.Add(item.Key);
        }
        if (missing.Count > 0) throw new Exception("Missing or modified files:\n" + string.Join("\n", missing.ToArray()));
        return "Navy 0.5.0: all package files verified.";
    }

    static string Uninstall() {
        // Restore the host variable before shortcuts and the worker disappear.
        if (NormalTarget) NavyRenderProfile.Disable(RenderJournal, EnvironmentVariableTarget.User);
        StopConsole();
        if (NormalTarget) {
            if (OwnShortcut(MenuLink)) File.Delete(MenuLink);
            if (OwnShortcut(StartupLink)) File.Delete(StartupLink);
        }
        string manifestPath = SafePath("Navy/installed-files.tsv");
        if (!File.Exists(manifestPath)) return "Navy is not installed in this folder.";
        int removed = 0, skipped = 0;
        foreach (string line in File.ReadAllLines(manifestPath)) {
            string[] parts = line.Split('\t');
            if (parts.Length == 2) {
                string path = SafePath(parts[0]);
                if (File.Exists(path)) {
                    if (Hash(File.ReadAllBytes(path)) == parts[1]) { File.Delete(path); removed++; }
                    else skipped++;
                }
            }
        }
        File.Delete(manifestPath);
        return "Removed " + removed + " Navy files. Preserved " + skipped + " modified files. User presets and backups were kept.";
    }

    [STAThread]
    static int Main(string[] args) {
        bool uninstall = false, verify = false;
        for (int i = 0; i < args.Length; i++) {
            if (args[i] == "--target" && i + 1 < args.Length) Root = Path.GetFullPath(args[++i]);
            else if (args[i] == "--silent") Quiet = true;
            else if (args[i] == "--uninstall") uninstall = true;
            else if (args[i] == "--verify") verify = true;
            else if (args[i] == "--console-startup") { ConsoleStartup = true; ConsoleStartupSpecified = true; }
            else if (args[i] == "--no-console-startup") { ConsoleStartup = false; ConsoleStartupSpecified = true; }
            else if (args[i] == "--no-parallel-render") ParallelRender = false;
            else if (args[i] == "--parallel-render") ParallelRender = true;
        }
        try {
            if (Quiet) {
                if (uninstall) Uninstall(); else if (verify) Verify(); else Install();
                return 0;
            }
            if (uninstall) { MessageBox.Show(Uninstall(), "Navy Setup"); return 0; }
            if (verify) { MessageBox.Show(Verify(), "Navy Setup"); return 0; }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            var form = new Form();
            form.Text = "Navy Setup";
            form.ClientSize = new Size(570, 425);
            form.StartPosition = FormStartPosition.CenterScreen;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.BackColor = Color.FromArgb(19, 19, 24);
            form.ForeColor = Color.White;
            var title = new Label();
            title.Text = "NAVY";
            title.Font = new Font("Segoe UI", 30, FontStyle.Bold);
            title.ForeColor = Color.FromArgb(98, 156, 255);
            title.SetBounds(30, 25, 500, 60);
            form.Controls.Add(title);
            var sub = new Label();
            sub.Text = "Independent effects for EffectCraft  |  Version 0.5.0";
            sub.Font = new Font("Segoe UI", 11);
            sub.SetBounds(33, 91, 510, 30);
            form.Controls.Add(sub);
            var info = new Label();
            info.Text = "81 effect choices and 30 original presets\n" +
                        "FX Console-style search and AutoBeatMaker\n" +
                        "Favorites and saved user presets\n\n" +
                        "Navy is an independent toolkit, not full Sapphire compatibility.\n" +
                        "Effects use the CPU plug-in API in EffectCraft.";
            info.Font = new Font("Segoe UI", 10);
            info.SetBounds(33, 135, 510, 135);
            form.Controls.Add(info);
            var startup = new CheckBox();
            startup.Text = "Start Navy Console with Windows (Ctrl+Space in EffectCraft)";
            startup.Checked = true;
            startup.SetBounds(33, 268, 505, 22);
            form.Controls.Add(startup);
            var parallel = new CheckBox();
            parallel.Text = "Parallel rendering: 4 frames (uses more GPU memory)";
            parallel.Checked = ParallelRender;
            parallel.SetBounds(33, 293, 505, 22);
            form.Controls.Add(parallel);
            var location = new Label();
            location.Text = "Install to: " + Root;
            location.AutoEllipsis = true;
            location.SetBounds(33, 323, 505, 25);
            form.Controls.Add(location);
            var status = new Label();
            status.Text = "Restart EffectCraft after installation to apply render tuning.";
            status.SetBounds(33, 346, 505, 22);
            form.Controls.Add(status);
            var install = new Button();
            install.Text = "Install / Repair";
            install.SetBounds(356, 378, 180, 32);
            install.FlatStyle = FlatStyle.Flat;
            install.BackColor = Color.FromArgb(174, 30, 66);
            install.ForeColor = Color.White;
            form.Controls.Add(install);
            install.Click += delegate {
                try {
                    install.Enabled = false;
                    ConsoleStartup = startup.Checked; ConsoleStartupSpecified = true;
                    ParallelRender = parallel.Checked;
                    Install();
                    status.Text = "Installed. Restart EffectCraft to apply render tuning.";
                    install.Text = "Installed";
                }
                catch (Exception ex) {
                    install.Enabled = true;
                    MessageBox.Show(ex.Message, "Navy installation error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
            Application.Run(form);
            return 0;
        }
        catch (Exception ex) {
            if (!Quiet) MessageBox.Show(ex.Message, "Navy Setup error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            else Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}

static class NavyRenderProfile {
    internal const string Variable = "EFFECTCRAFT_GPU_INFLIGHT";
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern IntPtr SendMessageTimeout(IntPtr window, uint message, UIntPtr wparam, string lparam, uint flags, uint timeout, out UIntPtr result);
    static void Changed(EnvironmentVariableTarget target) {
        if (target != EnvironmentVariableTarget.User) return;
        UIntPtr unused;
        SendMessageTimeout(new IntPtr(0xffff), 0x001A, UIntPtr.Zero, "Environment", 2, 1000, out unused);
    }
    internal static void Enable(string journal, EnvironmentVariableTarget target) {
        string previous = Environment.GetEnvironmentVariable(Variable, target);
        if (!string.IsNullOrEmpty(previous)) return;
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(journal));
        if (!System.IO.File.Exists(journal))
            System.IO.File.WriteAllText(journal,
                "Navy render profile v1\n4\nprevious=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(previous ?? "")),
                Encoding.UTF8);
        Environment.SetEnvironmentVariable(Variable, "4", target);
        Changed(target);
    }
    internal static void Disable(string journal, EnvironmentVariableTarget target) {
        if (!System.IO.File.Exists(journal)) return;
        string[] l = System.IO.File.ReadAllLines(journal, Encoding.UTF8);
        if (l.Length != 3 || l[0] != "Navy render profile v1" || l[1] != "4" || !l[2].StartsWith("previous="))
            throw new System.IO.IOException("Invalid Navy render profile backup.");
        string previous = Encoding.UTF8.GetString(Convert.FromBase64String(l[2].Substring(9)));
        if (Environment.GetEnvironmentVariable(Variable, target) == l[1]) {
            Environment.SetEnvironmentVariable(Variable, previous.Length == 0 ? null : previous, target);
            Changed(target);
        }
        System.IO.File.Delete(journal);
    }
}
