using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Xunit;
using static Evleria.Gta5Installer.Tests.Support;

namespace Evleria.Gta5Installer.Tests {
  // The program as a user starts it: the command line, the start options and the screenshot mode.
  public class ProgramTests {
    [Fact]
    public void Install_status_and_remove_run_end_to_end_against_the_service() {
      using (var svc = new Service()) {
        string game = Game("--menyoo"), state = Temp();
        string menyoo = MenyooBoost.IniPath(game), ini = Path.Combine(game, "scripts", "EvleriaBridge.ini");
        byte[] menyooBefore = File.ReadAllBytes(menyoo);
        Write(game, "scripts/EvleriaBridge.ini", "someone else's file");

        var p = Start("mono", Exe, "--cli", "install", "--dir", game, "--state", state, "--url", svc.Url);
        svc.Decide("approve");
        var r = Finish(p);
        Assert.Equal(0, r.code);
        Assert.Matches(@"(?m)^CODE \d{6}\r?$", r.output);
        Assert.Contains(L.S("m.menyooOn"), r.output);
        Assert.EndsWith("OK", r.output.Trim());
        Assert.True(File.Exists(Path.Combine(game, "scripts", "EvleriaBridge.dll")));
        Assert.StartsWith("; Written by", File.ReadAllText(ini));

        r = Cli("status", "--state", state, "--url", svc.Url);
        Assert.Equal(L.S("state", L.S("state.offline"), 0, 10), r.output.Trim());

        r = Cli("remove", "--state", state, "--url", svc.Url);
        Assert.Equal(0, r.code);
        Assert.Contains("REMOVED scripts/EvleriaBridge.dll", r.output);
        Assert.Contains("RESTORED scripts/EvleriaBridge.ini", r.output);
        Assert.Equal("someone else's file", File.ReadAllText(ini));
        Assert.Equal(menyooBefore, File.ReadAllBytes(menyoo));
        Assert.Equal(game, svc.Next("UNPAIRED"));
      }
    }

    [Fact]
    public void A_run_cut_off_mid_write_is_undone_at_the_next_start() {
      using (var svc = new Service()) {
        string game = Game(), state = Temp(), dll = Path.Combine(game, "scripts", "EvleriaBridge.dll");
        Write(game, "scripts/EvleriaBridge.ini", "someone else's file");
        var p = Start("mono", Exe, "--cli", "install", "--dir", game, "--state", state, "--url", svc.Url, "--test-crash", "1");
        svc.Decide("approve");
        Assert.Equal(99, Finish(p).code);
        Assert.True(File.Exists(dll));

        var r = Cli("status", "--dir", game, "--state", state, "--url", svc.Url);
        Assert.StartsWith("RECOVERED", r.output);
        Assert.False(File.Exists(dll));
        Assert.Equal("someone else's file", File.ReadAllText(Path.Combine(game, "scripts", "EvleriaBridge.ini")));
      }
    }

    [Fact]
    public void Shv_puts_script_hook_v_in_from_a_zip_and_a_zip_without_it_is_refused() {
      string downloads = Temp(), game = Game("--old-shv", "--zip", downloads), state = Temp();
      string zip = Directory.GetFiles(downloads)[0];
      var r = Cli("shv", "--dir", game, "--zip", zip, "--state", state);
      Assert.Equal(0, r.code);
      Assert.Empty(Checks.Inspect(game).Missing);
      string backup = Directory.GetFiles(Path.Combine(state, "prereq-backups"), "ScriptHookV.dll", SearchOption.AllDirectories)[0];
      Assert.Equal(3095, FileVersionInfo.GetVersionInfo(backup).FileBuildPart);

      string bad = Path.Combine(downloads, "ScriptHookV_bad.zip");
      using (var z = ZipFile.Open(bad, ZipArchiveMode.Create)) z.CreateEntry("bin/dinput8.dll");
      r = Cli("shv", "--dir", game, "--zip", bad, "--state", state);
      Assert.Equal(1, r.code);
      Assert.StartsWith("ERROR prereqBad", r.output);
    }

    [Fact]
    public void With_evleria_closed_install_and_status_say_so_and_remove_flags_the_unpair() {
      string game = Game(), state = Temp();
      var r = Cli("install", "--dir", game, "--state", state, "--url", "http://127.0.0.1:1");
      Assert.Equal(1, r.code);
      Assert.Contains("ERROR noEvleria", r.output);

      // An install whose Evleria has since been closed.
      Write(game, "scripts/EvleriaBridge.ini", OurIni + "Token=" + new string('a', 64) + "\r\n");
      new Manifest { gameDir = game, evleriaUrl = "http://127.0.0.1:1", files = { new FileEntry { rel = "scripts/EvleriaBridge.ini" } } }.Save(state);
      Assert.Equal(L.S("e.noEvleria"), Cli("status", "--state", state).output.Trim());
      r = Cli("remove", "--state", state);
      Assert.Equal(0, r.code);
      Assert.Contains("UNPAIRFAILED", r.output);
    }

    [Fact]
    public void Unknown_commands_and_missing_options_are_usage_errors() {
      foreach (var args in new[] { new[] { "bogus" }, new[] { "install" }, new[] { "shv", "--dir", Temp() } }) {
        var r = Cli(args);
        Assert.Equal(2, r.code);
        Assert.Equal("ERROR usage", r.output.Trim());
      }
    }

    [Fact]
    public void A_second_start_while_the_first_runs_reports_already_running() {
      using (new Mutex(true, @"Local\Evleria.GTA5Installer")) {
        var old = Console.Out;
        var w = new StringWriter();
        Console.SetOut(w);
        object code;
        try { code = typeof(Engine).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--cli", "status" } }); }
        finally { Console.SetOut(old); }
        Assert.Equal(3, code);
        Assert.Equal("ERROR alreadyRunning", w.ToString().Trim());
      }
    }

    [Fact]
    public void Lang_az_gives_the_azerbaijani_text() {
      Assert.Equal("Bu kompüterdə Evleria quraşdırması tapılmadı.", Cli("status", "--lang", "az", "--state", Temp()).output.Trim());
    }

    [Fact]
    public void Screenshot_mode_writes_the_twelve_pages_and_cuts_nothing() {
      string shots = Temp();
      var r = Run("xvfb-run", "-a", "mono", Exe, "--shot", shots, "--dir", Game(), "--state", Temp(), "--url", "http://127.0.0.1:1");
      Assert.Equal(0, r.code);
      Assert.Equal(12, Directory.GetFiles(shots, "*.png").Length);
      Assert.DoesNotContain("CUT ", r.output);
    }
  }
}
