/*
 * Starts the installer. It parses the command line, sets the language and uses a named mutex so
 * only one instance runs per session. A second instance prints "ERROR alreadyRunning" in --cli
 * mode or shows a dialog, and exits with code 3 either way. Otherwise control goes to the CLI
 * runner, the MainForm.Shots path or the main window.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;

namespace Evleria.Gta5Installer
{
    static class Program
    {
        public const string Version = "1.8.15";

        // Prüft, ob diese Datei signiert ist
        public static bool HasSignature()
        {
            // CreateFromSignedFile throws when the executable has no Authenticode signature, so
            // any exception counts as unsigned.
            try { return X509Certificate.CreateFromSignedFile(Application.ExecutablePath) != null; }
            catch { return false; }
        }

        [STAThread]
        static int Main(string[] args)
        {
            Options opt = Options.Parse(args);
            // The language is set before the mutex check so that the "already running" dialog is
            // localized.
            L.Use(opt.Lang);

            // Single-instance guard
            bool created;
            // The first instance owns the mutex until Main leaves this using block, so it is held
            // for the whole CLI run or window lifetime. The Local\ prefix limits it to the current
            // session.
            using (Mutex mutex = new Mutex(true, @"Local\Evleria.GTA5Installer", out created))
            {
                if (!created)
                {
                    // Eine andere Instanz läuft bereits. Als --cli maschinenlesbar als ERROR melden,
                    // sonst einen Dialog zeigen.
                    if (opt.Cli != null)
                    {
                        Console.WriteLine("ERROR alreadyRunning");
                        return 3;
                    }
                    MessageBox.Show(L.S("alreadyRunning"), L.S("title"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 3;
                }

                if (opt.Cli != null) return Cli.Run(opt);

                // Höher aufgelöst rendern (glattere Kanten)
                MainForm.SharpOnHighDpi();

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // With --shot, MainForm.Shots runs and Main returns 0 without starting the message
                // loop.
                if (opt.ShotDir != null) { MainForm.Shots(opt); return 0; }
                Application.Run(new MainForm(opt));
                return 0;
            }
        }
    }

    class Options
    {
        public string Cli, Dir, Url = "http://127.0.0.1:3000",
                      State = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evleria", "GTA5Installer"),
                      Lang, ShotDir, Zip;
        public int TestFail = -1, TestCrash = -1;       // --test-fail/--test-crash <Schritt> (nur Test)
        public static Options Parse(string[] a)
        {
            Options o = new Options();
            for (int i = 0; i < a.Length; i++)
            {
                // Each recognized key consumes the next argument. A key in the last position has
                // no value and is skipped, so for ["--dir", "C:\G", "--lang"] only Dir is set. An
                // unknown key consumes nothing, so its value is checked as a key.
                string k = a[i], v = i + 1 < a.Length ? a[i + 1] : null;
                if (v == null) continue;
                if (k == "--cli") { o.Cli = v; i++; }
                else if (k == "--dir") { o.Dir = v; i++; }
                else if (k == "--url") { o.Url = v.TrimEnd('/'); i++; }
                else if (k == "--state") { o.State = v; i++; }
                else if (k == "--lang") { o.Lang = v; i++; }
                else if (k == "--shot") { o.ShotDir = v; i++; }
                else if (k == "--zip") { o.Zip = v; i++; }
                else if (k == "--test-fail") { o.TestFail = int.Parse(v, System.Globalization.CultureInfo.InvariantCulture); i++; }
                else if (k == "--test-crash") { o.TestCrash = int.Parse(v, System.Globalization.CultureInfo.InvariantCulture); i++; }
            }
            return o;
        }
    }
}
