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

    string Installed(string relative) { return Path.Combine(Dir, relative); }

    void Install() {
        string error;
        Assert.Equal(0, Run("", out error));
    }

    [Fact]
    public void InstallWritesPackageManifestAndSetup() {
        Install();
        string script = File.ReadAllText(Installed("Scripts/Navy.jsx"));
        Assert.Contains(Path.Combine(Dir, "Plug-ins").Replace('\\', '/'), script);
        Assert.DoesNotContain("__NAVY_PLUGIN_ROOT__", script);
        string[] manifest = File.ReadAllLines(Installed("Navy/installed-files.tsv"));
        Assert.Equal(2, manifest.Length);
        foreach (string line in manifest) {
            string[] parts = line.Split('\t');
            Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Installed(parts[0])))), parts[1]);
        }
        Assert.True(File.Exists(Installed("Navy/NavyConsole.exe")));
        Assert.True(File.Exists(Installed("Navy/Navy Setup.exe")));
    }

    [Fact]
    public void VerifyNamesChangedFile() {
        Install();
        string error;
        Assert.Equal(0, Run("--verify", out error));
        File.AppendAllText(Installed("Navy/NavyConsole.exe"), "x");
        Assert.Equal(1, Run("--verify", out error));
        Assert.Contains("Navy/NavyConsole.exe", error);
    }

    [Fact]
    public void RepairBacksUpChangedFileAndRestoresPackage() {
        Install();
        byte[] package = File.ReadAllBytes(Installed("Scripts/Navy.jsx"));
        File.WriteAllText(Installed("Scripts/Navy.jsx"), "changed");
        Install();
        Assert.Equal(package, File.ReadAllBytes(Installed("Scripts/Navy.jsx")));
        string stamp = Assert.Single(Directory.GetDirectories(Installed("Navy/Backups")));
        Assert.Equal("changed", File.ReadAllText(Path.Combine(stamp, "Scripts", "Navy.jsx")));
    }

    [Fact]
    public void UninstallRemovesUnchangedFilesAndKeepsChanged() {
        Install();
        File.WriteAllText(Installed("Scripts/Navy.jsx"), "changed");
        string error;
        Assert.Equal(0, Run("--uninstall", out error));
        Assert.False(File.Exists(Installed("Navy/NavyConsole.exe")));
        Assert.False(File.Exists(Installed("Navy/installed-files.tsv")));
        Assert.Equal("changed", File.ReadAllText(Installed("Scripts/Navy.jsx")));
    }

    [Fact]
    public void FailedInstallRemovesWrittenFiles() {
        Directory.CreateDirectory(Installed("Navy/installed-files.tsv"));
        string error;
        Assert.Equal(1, Run("", out error));
        Assert.NotEmpty(error.Trim());
        Assert.False(File.Exists(Installed("Scripts/Navy.jsx")));
        Assert.False(File.Exists(Installed("Navy/NavyConsole.exe")));
    }
}
