using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Win32;
using Xunit;
using static Evleria.Gta5Installer.Tests.Support;

namespace Evleria.Gta5Installer.Tests {
  // The engine with a real state folder and game folders from the stand-in maker.
  public class EngineTests {
    static Engine New(string state, string url = "http://127.0.0.1:1", int testFail = -1) {
      return new Engine(new Options { State = state, Url = url, TestFail = testFail });
    }

    static string Rel(string game, string rel) { return Path.Combine(game, rel.Replace('/', Path.DirectorySeparatorChar)); }

    [Fact]
    public void Find_takes_the_registry_steam_libraries_and_epic_manifests_once_each() {
      string a = Game(), steam = Temp(), lib = Temp(), empty = Temp(), c = Game();
      string b = GameAt(Path.Combine(lib, "steamapps", "common", "Grand Theft Auto V"));
      Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Temp());
      Action<string, string, string> reg = (key, name, value) => {
        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(key)) k.SetValue(name, value);
      };
      reg(@"SOFTWARE\WOW6432Node\Rockstar Games\Grand Theft Auto V", "InstallFolder", empty);
      reg(@"SOFTWARE\Rockstar Games\Grand Theft Auto V", "InstallFolder", a);
      reg(@"SOFTWARE\WOW6432Node\Rockstar Games\GTAV", "InstallFolder", a + "/../GTA V/");
      reg(@"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath", steam);
      Write(steam, "steamapps/libraryfolders.vdf",
        "\"libraryfolders\"\n{\n\t\"0\" { \"path\" \"" + steam + "\" }\n\t\"1\" { \"path\" \"" + lib + "\" }\n\t\"2\" { \"path\" \"" + empty + "\" }\n}\n");
      string epic = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic");
      bool hadEpic = Directory.Exists(epic);
      string item = Path.Combine(epic, "EpicGamesLauncher", "Data", "Manifests", "evleria-test.item");
      Write(Path.GetDirectoryName(item), "evleria-test.item", "{\"DisplayName\": \"Grand Theft Auto V\", \"InstallLocation\": \"" + c + "\"}");
      try {
        Assert.Equal(new[] { a, b, c }, GameFinder.Find());
      } finally {
        if (hadEpic) File.Delete(item); else Directory.Delete(epic, true);
      }
    }

    [Theory]
    [InlineData("", "")]
    [InlineData("--enhanced", "enhanced")]
    [InlineData("half", "gta5")]
    [InlineData("--no-shv", "scriptHookV")]
    [InlineData("--old-shv", "scriptHookVOld")]
    [InlineData("--no-asi", "asiLoader")]
    [InlineData("--no-shvdn", "shvdn")]
    [InlineData("--old-shvdn", "shvdnOld")]
    public void Inspect_names_what_the_folder_lacks(string made, string missing) {
      string game = made.StartsWith("--") ? Game(made) : Game();
      if (made == "half") File.Delete(Path.Combine(game, "x64a.rpf"));
      Assert.Equal(missing, string.Join(",", Checks.Inspect(game).Missing));
    }

    [Fact]
    public void FindShvZip_takes_the_newest_fitting_zip_in_downloads() {
      string made = Temp();
      Game("--zip", made);
      string good = Directory.GetFiles(made)[0], small = Path.Combine(made, "small.zip"), junk = Path.Combine(made, "junk.zip");
      using (var z = ZipFile.Open(small, ZipArchiveMode.Create))
        using (var s = z.CreateEntry("bin/ScriptHookV.dll").Open()) s.WriteByte(1);
      File.WriteAllBytes(junk, new byte[60000]);
      string dl = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
      Directory.CreateDirectory(dl);
      DateTime now = DateTime.UtcNow;
      var mine = new List<string>();
      Action<string, string, DateTime> put = (name, from, at) => {
        string p = Path.Combine(dl, name);
        File.Copy(from, p, true);
        File.SetLastWriteTimeUtc(p, at);
        mine.Add(p);
      };
      try {
        put("ScriptHookV_1.0.3095.0.zip", good, now.AddMinutes(-2));
        put("ScriptHookV_1.0.3258.0.zip", good, now.AddMinutes(-1));
        put("ScriptHookV_SDK_1.0.3258.0.zip", good, now);
        put("ScriptHookV_small.zip", small, now);
        put("ScriptHookV_broken.zip", junk, now);
        Assert.Equal(mine[1], Prereqs.FindShvZip(now.AddMinutes(-5)));
        Assert.Null(Prereqs.FindShvZip(now.AddSeconds(-30)));
      } finally {
        foreach (string p in mine) File.Delete(p);
      }
    }

    [Fact]
    public void PlanInstall_tells_add_replace_update_and_the_mode() {
      string game = Game("--menyoo"), state = Temp();
      Engine e = New(state);
      InstallPlan plan = e.PlanInstall(game);
      Assert.Equal("install", plan.Mode);
      Assert.Equal("add,add,add", string.Join(",", plan.Items.Select(i => i.Kind)));
      Assert.True(plan.Menyoo);

      // An older install: its settings are updated, a foreign logo is replaced, the missing mod added.
      Write(game, "scripts/EvleriaBridge.ini", OurIni);
      Write(game, "scripts/EvleriaLogo.png", "someone's picture");
      new Manifest { gameDir = game, version = "1.7.3" }.Save(state);
      plan = e.PlanInstall(game);
      Assert.Equal("update", plan.Mode);
      Assert.Equal("scripts/EvleriaBridge.dll add,scripts/EvleriaLogo.png replace,scripts/EvleriaBridge.ini update",
        string.Join(",", plan.Items.Select(i => i.Rel + " " + i.Kind)));

      File.WriteAllBytes(Rel(game, "scripts/EvleriaBridge.dll"), Resource("EvleriaBridge.dll"));
      Assert.Equal("repair", e.PlanInstall(game).Mode);
    }

    [Fact]
    public void Detect_reads_the_version_from_the_mod_and_else_from_the_list() {
      string game = Game(), state = Temp(), dll = Rel(game, "scripts/EvleriaBridge.dll");
      Engine e = New(state);
      Assert.Null(e.Detect(game));
      Directory.CreateDirectory(Path.GetDirectoryName(dll));
      File.WriteAllBytes(dll, Resource("EvleriaBridge.dll"));
      InstalledInfo i = e.Detect(game);
      Assert.Equal("1.8.15", i.Version);
      Assert.False(i.HasManifest);

      File.Delete(dll);
      new Manifest { gameDir = game, version = "1.7.3" }.Save(state);
      i = e.Detect(game);
      Assert.Equal("1.7.3", i.Version);
      Assert.True(i.HasManifest && i.VersionKnown);
    }

    [Fact]
    public void PlanRemove_keeps_what_it_cannot_prove_or_bring_back() {
      string game = Game("--chaos"), state = Temp();
      Engine e = New(state);
      Assert.Equal("notInstalled", Fails(() => e.PlanRemove(game)).Code);

      byte[] logo = Resource("EvleriaLogo.png");
      Write(game, "scripts/EvleriaBridge.dll", "changed by hand");
      Write(game, "scripts/EvleriaBridge.ini", OurIni);
      File.WriteAllBytes(Rel(game, "scripts/EvleriaLogo.png"), logo);
      Write(state, "backups/1/scripts/EvleriaLogo.png", "the earlier logo");
      string backup = Path.Combine(state, "backups", "1", "scripts", "EvleriaLogo.png");
      new Manifest { gameDir = game, version = "1.8.15", files = {
        new FileEntry { rel = "scripts/EvleriaBridge.dll", sha256 = Engine.Sha(Resource("EvleriaBridge.dll")) },
        new FileEntry { rel = "scripts/EvleriaBridge.ini", backup = Path.Combine(state, "backups", "gone.ini") },
        new FileEntry { rel = "scripts/EvleriaLogo.png", sha256 = Engine.Sha(logo), backup = backup, backupSha = Engine.ShaFile(backup) },
      } }.Save(state);
      RemovePlan p = e.PlanRemove(game);
      Assert.Equal(new[] { "scripts/EvleriaBridge.dll" }, p.Changed);
      Assert.Equal(new[] { "scripts/EvleriaBridge.ini" }, p.NoBackup);
      Assert.Equal(new[] { "scripts/EvleriaLogo.png" }, p.Remove);
      Assert.Equal("scripts/EvleriaLogo.png", p.Restore.Single().rel);
      Assert.Contains("chaosmod", p.Shared);

      // Without a list only files that prove themselves go, and a ChaosMod.asi is not provably ours.
      File.Delete(Manifest.PathIn(state));
      Write(game, "ChaosMod.asi", "a fork");
      p = e.PlanRemove(game);
      Assert.True(p.NoManifest && p.AsiKept);
      Assert.Equal(new[] { "scripts/EvleriaLogo.png", "scripts/EvleriaBridge.ini" }, p.Remove);

      // A record of a folder that is gone is all there is to remove.
      new Manifest { gameDir = Path.Combine(Temp(), "GTA V") }.Save(state);
      Assert.True(e.PlanRemove(null).FolderGone);
    }

    [Fact]
    public void Install_refuses_an_unfit_folder_address_fork_or_a_running_game() {
      string state = Temp(), game = Game("--chaos");
      Func<Engine, string, string> code = (e, g) => Fails(() => e.Install(g, () => false)).Code;
      Assert.Equal("notReady", code(New(state), Game("--no-asi")));
      Assert.Equal("badUrl", code(New(state, "http://evleria.invalid:3000"), game));

      string fork = Path.Combine(Bin, "chaos-fork");
      Write(fork, "ChaosMod.asi", "a fork nobody listed");
      try { Assert.Equal("badFork", code(New(state), game)); }
      finally { Directory.Delete(fork, true); }

      string other = Game();
      Write(other, "scripts/EvleriaBridge.ini", OurIni);
      new Manifest { gameDir = other, files = { new FileEntry { rel = "scripts/EvleriaBridge.ini" } } }.Save(state);
      Assert.Equal("installedElsewhere", code(New(state), game));

      using (var running = RunningGame()) {
        try {
          Assert.Contains("GTA5", Checks.RunningGame());
          Assert.Equal("gameRunning", code(New(state), game));
        } finally { running.Kill(); running.WaitForExit(); }
      }
      Assert.Empty(Checks.RunningGame());
    }

    [Fact]
    public void A_rejected_code_writes_nothing_and_a_failed_write_puts_everything_back() {
      using (var svc = new Service()) {
        string game = Game(), state = Temp(), scripts = Path.Combine(game, "scripts");
        Write(game, "scripts/EvleriaBridge.ini", "someone else's file");
        Engine e = New(state, svc.Url);
        e.ShowCode = c => svc.Panel("reject " + c);
        Assert.Equal("notApproved", Fails(() => e.Install(game, () => false)).Code);
        Assert.Equal(new[] { "EvleriaBridge.ini" }, Directory.GetFiles(scripts).Select(Path.GetFileName));

        e = New(state, svc.Url, testFail: 1);
        e.ShowCode = c => svc.Panel("approve " + c);
        InstallError err = Fails(() => e.Install(game, () => false));
        Assert.Equal("writeFailed", err.Code);
        Assert.EndsWith(L.S("p.undone"), err.Message);
        Assert.Equal(new[] { "EvleriaBridge.ini" }, Directory.GetFiles(scripts).Select(Path.GetFileName));
        Assert.Equal("someone else's file", File.ReadAllText(Path.Combine(scripts, "EvleriaBridge.ini")));
        Assert.Null(Manifest.Load(state));
      }
    }
  }
}
