using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Xunit;

public class NavySetupTests : IDisposable {
    readonly string Dir = Path.Combine(Path.GetTempPath(), "navy-" + Guid.NewGuid().ToString("N"));

    int Run(string args, out string error) {
        var start = new ProcessStartInfo("mono", "NavySetup.exe --silent --target \"" + Dir + "\" " + args) {
            WorkingDirectory = AppContext.BaseDirectory, RedirectStandardError = true };
        using (Process process = Process.Start(start)) {
            error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    public void Dispose() { Directory.Delete(Dir, true); }

    string File(string relative) { return Path.Combine(Dir, relative); }

    void Install() {
        string error;
        Assert.Equal(0, Run("", out error));
    }

    [Fact]
    public void InstallWritesPackageManifestAndSetup() {
        Install();
        string script = System.IO.File.ReadAllText(File("Scripts/Navy.jsx"));
        Assert.Contains(Path.Combine(Dir, "Plug-ins").Replace('\\', '/'), script);
        Assert.DoesNotContain("__NAVY_PLUGIN_ROOT__", script);
        string[] manifest = System.IO.File.ReadAllLines(File("Navy/installed-files.tsv"));
        Assert.Equal(2, manifest.Length);
        foreach (string line in manifest) {
            string[] parts = line.Split('\t');
            Assert.Equal(Convert.ToHexString(SHA256.HashData(System.IO.File.ReadAllBytes(File(parts[0])))), parts[1]);
        }
        Assert.True(System.IO.File.Exists(File("Navy/NavyConsole.exe")));
        Assert.True(System.IO.File.Exists(File("Navy/Navy Setup.exe")));
    }

    [Fact]
    public void VerifyNamesChangedFile() {
        Install();
        string error;
        Assert.Equal(0, Run("--verify", out error));
        System.IO.File.AppendAllText(File("Navy/NavyConsole.exe"), "x");
        Assert.Equal(1, Run("--verify", out error));
        Assert.Contains("Navy/NavyConsole.exe", error);
    }

    [Fact]
    public void RepairBacksUpChangedFileAndRestoresPackage() {
        Install();
        byte[] package = System.IO.File.ReadAllBytes(File("Scripts/Navy.jsx"));
        System.IO.File.WriteAllText(File("Scripts/Navy.jsx"), "changed");
        Install();
        Assert.Equal(package, System.IO.File.ReadAllBytes(File("Scripts/Navy.jsx")));
        string stamp = Assert.Single(Directory.GetDirectories(File("Navy/Backups")));
        Assert.Equal("changed", System.IO.File.ReadAllText(Path.Combine(stamp, "Scripts", "Navy.jsx")));
    }

    [Fact]
    public void UninstallRemovesUnchangedFilesAndKeepsChanged() {
        Install();
        System.IO.File.WriteAllText(File("Scripts/Navy.jsx"), "changed");
        string error;
        Assert.Equal(0, Run("--uninstall", out error));
        Assert.False(System.IO.File.Exists(File("Navy/NavyConsole.exe")));
        Assert.False(System.IO.File.Exists(File("Navy/installed-files.tsv")));
        Assert.Equal("changed", System.IO.File.ReadAllText(File("Scripts/Navy.jsx")));
    }

    [Fact]
    public void FailedInstallRemovesWrittenFiles() {
        Directory.CreateDirectory(File("Navy/installed-files.tsv"));
        string error;
        Assert.Equal(1, Run("", out error));
        Assert.NotEmpty(error.Trim());
        Assert.False(System.IO.File.Exists(File("Scripts/Navy.jsx")));
        Assert.False(System.IO.File.Exists(File("Navy/NavyConsole.exe")));
    }
}
