using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

// The tests share the process list (a fake running game), the Downloads folder and the mutex.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evleria.Gta5Installer.Tests {
  static class Support {
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string Exe = Path.Combine(Bin, "Evleria.Gta5Installer.exe");

    public static string Root() {
      var d = new DirectoryInfo(Bin);
      while (!File.Exists(Path.Combine(d.FullName, "stubs", "make-game.sh"))) d = d.Parent;
      return d.FullName;
    }

    public static string Temp() {
      string d = Path.Combine(Path.GetTempPath(), "evleria-test-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(d);
      return d;
    }

    // A game folder from the stand-in maker, in a folder whose name has a space as the real one does.
    public static string Game(params string[] switches) { return GameAt(Path.Combine(Temp(), "GTA V"), switches); }

    public static string GameAt(string d, params string[] switches) {
      var r = Run("bash", new[] { Path.Combine(Root(), "stubs", "make-game.sh"), d }.Concat(switches).ToArray());
      Assert.Equal(0, r.code);
      return d;
    }

    public static Process Start(string file, params string[] args) {
      var psi = new ProcessStartInfo(file, string.Join(" ", args.Select(a => "\"" + a + "\""))) {
        UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true,
        StandardOutputEncoding = System.Text.Encoding.UTF8
      };
      return Process.Start(psi);
    }

    public static (int code, string output) Finish(Process p) {
      string o = p.StandardOutput.ReadToEnd();
      p.WaitForExit();
      return (p.ExitCode, o);
    }

    public static (int code, string output) Run(string file, params string[] args) { return Finish(Start(file, args)); }

    // The installer as a user starts it.
    public static (int code, string output) Cli(params string[] args) {
      return Run("mono", new[] { Exe, "--cli" }.Concat(args).ToArray());
    }

    // A copy of sleep named GTA5 is what the process list shows for a running game.
    public static Process RunningGame() {
      string f = Path.Combine(Temp(), "GTA5");
      File.Copy("/bin/sleep", f);
      Run("chmod", "+x", f);
      return Start(f, "60");
    }

    public static byte[] Resource(string name) {
      using (var s = typeof(Engine).Assembly.GetManifestResourceStream(name))
      using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
    }

    public static void Write(string dir, string rel, string text) {
      string p = Path.Combine(dir, rel);
      Directory.CreateDirectory(Path.GetDirectoryName(p));
      File.WriteAllText(p, text);
    }

    public const string OurIni = "; Written by the Evleria GTA V installer.\r\n[Evleria]\r\n";

    public static InstallError Fails(Action a) { return Assert.Throws<InstallError>(a); }
  }

  // The Evleria service stand-in on a free loopback port; its panel is its standard input.
  sealed class Service : IDisposable {
    public readonly string Url;
    readonly Process p;
    readonly BlockingCollection<string> lines = new BlockingCollection<string>();

    public Service() {
      var l = new TcpListener(IPAddress.Loopback, 0);
      l.Start();
      int port = ((IPEndPoint)l.LocalEndpoint).Port;
      l.Stop();
      Url = "http://127.0.0.1:" + port;
      p = Support.Start("mono", Path.Combine(Support.Bin, "EvleriaService.exe"), port.ToString());
      p.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
      p.BeginOutputReadLine();
      Next("LISTENING");
    }

    // The rest of the next line that starts with word.
    public string Next(string word) {
      string line;
      while (lines.TryTake(out line, 30000)) if (line.StartsWith(word + " ")) return line.Substring(word.Length + 1);
      throw new TimeoutException(word);
    }

    public void Panel(string line) { p.StandardInput.WriteLine(line); }

    // Approves or rejects the code of the next waiting pairing, as a user does in the panel.
    public void Decide(string verb) { Panel(verb + " " + Next("WAITING").Split(' ')[0]); }

    public void Dispose() { try { p.Kill(); } catch { } }
  }
}
