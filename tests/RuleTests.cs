using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using static Evleria.Gta5Installer.Tests.Support;

namespace Evleria.Gta5Installer.Tests {
  // The rules the jobs rest on: which files may be touched, which record counts, what is undone.
  public class RuleTests {
    [Fact]
    public void Target_allows_only_listed_paths_under_the_game_and_no_links() {
      string game = Game();
      Assert.Equal(Path.Combine(game, "scripts", "EvleriaBridge.dll"), Owned.Target(game, "scripts/EvleriaBridge.dll"));
      Assert.Equal("badPath", Fails(() => Owned.Target(game, "GTA5.exe")).Code);
      Assert.Equal("badPath", Fails(() => Owned.Target(game, "scripts/../../EvleriaBridge.dll")).Code);
      Run("ln", "-s", Temp(), Path.Combine(game, "scripts"));
      Assert.Equal("link", Fails(() => Owned.Target(game, "scripts/EvleriaBridge.dll")).Code);
    }

    [Fact]
    public void ManifestFor_takes_the_newer_record_of_this_folder_only() {
      string game = Game(), state = Temp(), sidecar = Owned.Target(game, Owned.Sidecar);
      Engine e = new Engine(new Options { State = state });
      new Manifest { gameDir = game, version = "in folder", installedAt = "2026-02-01T00:00:00Z" }.WriteTo(sidecar);
      new Manifest { gameDir = game, version = "older state", installedAt = "2026-01-01T00:00:00Z" }.Save(state);
      Assert.Equal("in folder", e.ManifestFor(game).version);
      new Manifest { gameDir = game, version = "newer state", installedAt = "2026-03-01T00:00:00Z" }.Save(state);
      Assert.Equal("newer state", e.ManifestFor(game).version);

      // A state record of another folder, and a copied record naming another folder, count for nothing.
      new Manifest { gameDir = Game(), version = "other", installedAt = "2026-04-01T00:00:00Z" }.Save(state);
      Assert.Equal("in folder", e.ManifestFor(game).version);
      new Manifest { gameDir = Temp(), version = "copied", installedAt = "2026-05-01T00:00:00Z" }.WriteTo(sidecar);
      Assert.Null(e.ManifestFor(game));
    }

    [Fact]
    public void Manifest_Read_drops_paths_off_the_allowlist() {
      string f = Path.Combine(Temp(), "manifest.json");
      File.WriteAllText(f, "{\"gameDir\":\"/g\",\"files\":[{\"rel\":\"scripts/EvleriaBridge.dll\"},{\"rel\":\"GTA5.exe\"},"
        + "{\"rel\":\"scripts/../GTA5.exe\"},{\"rel\":\"Scripts/EvleriaBridge.dll\"},null]}");
      Assert.Equal(new[] { "scripts/EvleriaBridge.dll" }, Manifest.Read(f).files.Select(x => x.rel));
    }

    [Fact]
    public void Menyoo_boost_changes_only_the_value_and_back() {
      string game = Game("--menyoo"), ini = MenyooBoost.IniPath(game);
      string text = "; Menyoo\r\n  vehicle_horn_boost\t=  false \r\nvehicle_horn_boost_power = 3\nx = false\n";
      File.WriteAllBytes(ini, Encoding.UTF8.GetBytes(text));
      bool wasOff;
      Assert.Equal("m.menyooOn", MenyooBoost.TurnOn(game, Temp(), out wasOff));
      Assert.True(wasOff);
      Assert.Equal(Encoding.UTF8.GetBytes(text.Replace("=  false", "=  true")), File.ReadAllBytes(ini));
      MenyooBoost.Restore(game);
      Assert.Equal(Encoding.UTF8.GetBytes(text), File.ReadAllBytes(ini));
    }

    [Fact]
    public void Recover_undoes_a_cut_off_journal_inside_the_game_and_state_only() {
      string game = Game(), state = Temp(), outside = Path.Combine(Temp(), "not-ours.txt");
      string ini = Path.Combine(game, "scripts", "EvleriaBridge.ini"), dll = Path.Combine(game, "scripts", "EvleriaBridge.dll");
      Write(game, "scripts/EvleriaBridge.ini", "before");
      var t = new Transaction(state, "install", game);
      t.Keep(ini); File.WriteAllText(ini, "after");
      t.Keep(dll); File.WriteAllText(dll, "new");
      t.Keep(outside); File.WriteAllText(outside, "must stay");

      // A journal whose folder holds no game is not trusted with it.
      var elsewhere = new Transaction(state, "remove", Path.GetDirectoryName(outside));
      elsewhere.Keep(outside); File.WriteAllText(outside, "must stay too");

      Assert.True(Transaction.Recover(state));
      Assert.Equal("before", File.ReadAllText(ini));
      Assert.False(File.Exists(dll));
      Assert.Equal("must stay too", File.ReadAllText(outside));
      Assert.Empty(Directory.GetDirectories(Path.Combine(state, "tx")));

      // A rollback that cannot put a locked file back keeps its journal for the next start.
      t = new Transaction(state, "install", game);
      t.Keep(ini); File.WriteAllText(ini, "after");
      Run("chattr", "+i", ini);
      try { t.Rollback(); } finally { Run("chattr", "-i", ini); }
      Assert.Equal("after", File.ReadAllText(ini));
      Assert.True(Transaction.Recover(state));
      Assert.Equal("before", File.ReadAllText(ini));
    }
  }
}
