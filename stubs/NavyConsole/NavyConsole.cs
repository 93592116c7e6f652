// Stand-in for Navy Console, the package's own console program that Navy Setup installs,
// starts with --resident and stops with --quit. The real console is not in these sources.
using System;
using System.IO;
using System.Threading;

class NavyConsole {
    static string QuitFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NavyConsole.quit");

    static int Main(string[] args) {
        if (Array.IndexOf(args, "--quit") >= 0) {
            File.WriteAllText(QuitFile, "");
            for (int i = 0; i < 10 && File.Exists(QuitFile); i++) Thread.Sleep(100);
            File.Delete(QuitFile);
        } else if (Array.IndexOf(args, "--resident") >= 0) {
            while (!File.Exists(QuitFile)) Thread.Sleep(200);
            File.Delete(QuitFile);
        }
        return 0;
    }
}
