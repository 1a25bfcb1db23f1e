using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Evleria.Gta5Installer {
  // The work itself. Every method here may throw InstallError with a code
  // the UI can translate; it never shows UI itself.
  internal class Engine {
    private readonly Options opt;
    private readonly EvleriaClient evleria;
    private int writesLeftFail;
    private int writesLeftCrash;
    // Non-null only inside Install between creating a pairing and the
    // pairing having been cancelled or the install having finished.
    private string pendingPair;
    private string pendingSecret;

    public Action<string> Log = _ => { };
    public Action<string, string> Step = (s, v) => { };
    public string MenyooNote = "";
    public Action<string> ShowCode = _ => { };

    public Engine(Options o) {
      opt = o;
      evleria = new EvleriaClient(o.Url);
      writesLeftFail = o.TestFail;
      writesLeftCrash = o.TestCrash;
    }

    public static string Sha(byte[] data) {
      using (var h = SHA256.Create())
        return BitConverter.ToString(h.ComputeHash(data))
          .Replace("-", "").ToLowerInvariant();
    }

    public static string ShaFile(string p) {
      return Sha(File.ReadAllBytes(p));
    }

    static string RandomHex(int bytes) {
      var b = new byte[bytes];
      using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
      return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
    }

    static byte[] Resource(string name) {
      using (var s = Assembly.GetExecutingAssembly()
          .GetManifestResourceStream(name))
      using (var m = new MemoryStream()) { s.CopyTo(m); return m.ToArray(); }
    }

    // The Chaos part. Absent unless a fork build sits next to us in
    // chaos-fork\ with its recorded hash matching, so the stock installer
    // can never install a bundled binary of unknown provenance.
    static byte[] ChaosForkAsi() {
      string forkDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "chaos-fork");
      string asi = Path.Combine(forkDir, "ChaosMod.asi");
      // No fork present is not an error. Only a fork whose hash is not listed in the sums file is
      // refused.
      if (!File.Exists(asi)) return null;
      // Provenance is that folder's own SHA256SUMS.txt.
      string sums = Path.Combine(forkDir, "SHA256SUMS.txt");
      byte[] bytes = File.ReadAllBytes(asi);
      if (!File.Exists(sums) ||
          !File.ReadAllText(sums).Contains(Sha(bytes) + " *ChaosMod.asi"))
        throw new InstallError("badFork", L.S("e.fork"));
      return bytes;
    }

    void EnsureClosed() {
      if (Checks.RunningGame().Length > 0) throw new InstallError("gameRunning", L.S("e.running"));
    }

    // Test hooks, production never sets them. Two separate counters.
    void AfterWrite() {
      // A negative counter never fires. A value of N fires on write N+1, so 0 hits the first write
      // and 2 hits the third. The crash hook is checked first, so when both counters land on the
      // same write the process exits before the failure is thrown.
      if (writesLeftCrash >= 0 && writesLeftCrash-- == 0) Environment.Exit(99);
      if (writesLeftFail >= 0 && writesLeftFail-- == 0) throw new IOException("test failure");
    }

    // Does nothing while a game is running. Some transaction may have been
    // interrupted, so every install and remove also runs this first.
    public bool Recover() {
      // Returns false without touching the journal while the game runs.
      if (Checks.RunningGame().Length > 0) return false;
      return Transaction.Recover(opt.State);
    }

    static bool Same(string a, string b) {
      // Trimming makes "C:\Games\GTA\" and "C:\Games\GTA" compare equal. Case is ignored as on
      // Windows paths.
      string x = Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar);
      return string.Equals(x, Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar),
        StringComparison.OrdinalIgnoreCase);
    }

    // The root we may do something to and its manifest. With dir given, the
    // manifest is only used if it belongs to that root: a different game's
    // manifest must never turn that game's files into removal candidates.
    // The state manifest and the one in the game folder can both exist; the
    // newer of the two wins.
    public Manifest ManifestFor(string dir) {
      Manifest state = Manifest.Load(opt.State);
      Manifest inRoot = null;
      // A state manifest for another root is dropped here, so only a manifest for this root can
      // name files in it.
      if (state != null && dir != null && !Same(state.gameDir, dir))
        state = null;

      string d = dir ?? (state != null ? state.gameDir : null);
      if (d != null) {
        try {
          string path = Owned.Target(d, Owned.Sidecar);
          if (File.Exists(path)) {
            inRoot = Manifest.Read(path);
            // A manifest inside the folder that names a different gameDir, as in a copied game
            // folder, is ignored.
            if (inRoot != null && !Same(inRoot.gameDir, d)) inRoot = null;
          }
        } catch { inRoot = null; }
      }
      if (state == null) return inRoot;
      // installedAt is written in the round-trip "o" format, so ordinal string order follows time
      // order. A missing stamp compares as empty and loses, and equal stamps keep the state copy.
      if (inRoot == null) return state;
      // The older of the two loses.
      return string.CompareOrdinal(inRoot.installedAt ?? "", state.installedAt ?? "") > 0
        ? inRoot : state;
    }

    bool BackupGood(FileEntry f) {
      try {
        if (string.IsNullOrEmpty(f.backup) || !File.Exists(f.backup)) return false;
        // The trailing separator keeps a sibling folder such as "backups-old" from passing the
        // prefix test.
        string bdir = Path.GetFullPath(Path.Combine(opt.State, "backups")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(f.backup).StartsWith(bdir, StringComparison.OrdinalIgnoreCase))
          return false;
        // A safety copy with no recorded hash is accepted as it stands.
        return string.IsNullOrEmpty(f.backupSha) || ShaFile(f.backup) == f.backupSha;
      } catch { return false; }
    }

    string LogoSha() {
      return Sha(Resource("EvleriaLogo.png"));
    }

    // ---- What do I have here? ----

    // Facts about a root, with nothing decided yet: is it ours, which version.
    // Version comparisons read these, never the user interface.
    public InstalledInfo Detect(string dir) {
      Manifest m = ManifestFor(dir);
      string where = dir ?? (m != null ? m.gameDir : null);
      if (where == null || !Directory.Exists(where)) {
        // A moved manifest is still a fact worth reporting.
        return m == null ? null : new InstalledInfo {
          GameDir = m.gameDir, Version = m.version, VersionKnown = true,
          HasManifest = true
        };
      }
      string p;
      try { p = Owned.Target(where, "scripts/EvleriaBridge.dll"); }
      catch { return null; }
      string fromDll = null;
      if (File.Exists(p) && Owned.ProvenByItself("scripts/EvleriaBridge.dll", p, "")) {
        var v = FileVersionInfo.GetVersionInfo(p);
        fromDll = v.FileMajorPart + "." + v.FileMinorPart + "." + v.FileBuildPart;
      }
      // Nothing said we are installed here: only a file that proves itself
      // ours counts.
      if (m == null && fromDll == null) {
        string logo = LogoSha();
        if (!Owned.Known.Any(r => {
              try { string x = Owned.Target(where, r);
                return File.Exists(x) && Owned.ProvenByItself(r, x, logo); }
              catch { return false; } })) return null;
      }
      return new InstalledInfo {
        GameDir = where,
        Version = fromDll ?? (m != null ? m.version : null),
        VersionKnown = (fromDll ?? (m != null ? m.version : null)) != null,
        HasManifest = m != null
      };
    }

    // What an install would do to each file.
    public InstallPlan PlanInstall(string dir) {
      var plan = new InstallPlan();
      Manifest m = ManifestFor(dir);
      InstalledInfo inst = Detect(dir);
      if (inst != null) {
        Version cur, want;
        // An installed version at or above the bundled 1.8.15 is a repair. A lower, missing or
        // unparsable version is an update. With nothing detected, Mode stays as InstallPlan sets
        // it.
        plan.Mode = inst.Version != null && Version.TryParse(inst.Version, out cur)
          && Version.TryParse(Program.Version, out want) && cur >= want
          ? "repair" : "update";
      }
      string logo = LogoSha();
      // The dispatch token is planned only when a chaosmod folder exists, matching what
      // InstallCore writes.
      var rels = new List<string>(Owned.Known.Where(r => r != "chaosmod/evleria-dispatch.token"));
      bool chaosDir = Directory.Exists(Path.Combine(dir, "chaosmod"));
      if (chaosDir) rels.Add("chaosmod/evleria-dispatch.token");
      byte[] fork = null;
      // In a plan, a fork whose hash does not match is simply left off. The install itself refuses
      // it.
      try { if (chaosDir) fork = ChaosForkAsi(); } catch (InstallError) { }
      if (fork != null) rels.Add("ChaosMod.asi");

      foreach (string rel in rels) {
        string p = Owned.Target(dir, rel);
        var entry = m == null ? null : m.files.FirstOrDefault(f => f.rel == rel);
        string kind = "add";
        if (File.Exists(p)) {
          // A file byte for byte equal to what is bundled is the same file
          // whoever wrote it. Nothing to decide; leave it off the list.
          if (rel == "ChaosMod.asi" && ShaFile(p) == Sha(fork)) continue;
          kind = Ours(rel, p, entry, logo) ? "update" : "replace";
        }
        plan.Items.Add(new PlanItem { Rel = rel, Kind = kind });
      }
      plan.Menyoo = MenyooBoost.WouldChange(dir);
      return plan;
    }

    // A file is ours if it matches the recorded hash or proves itself ours.
    bool Ours(string rel, string path, FileEntry entry, string logo) {
      if (entry != null && entry.sha256 != null && ShaFile(path) == entry.sha256) return true;
      return Owned.ProvenByItself(rel, path, logo);
    }

    // ---- Install and update ----
    // An update commits exactly like a first install: every file under one
    // safety copy, one journal, one manifest written at the end. There is no
    // remove-and-install window to be interrupted in.
    public void Install(string dir, Func<bool> cancelled) {
      try { InstallCore(dir, cancelled); }
      catch (EvleriaError e) {
        throw new InstallError(e.Code,
          L.S(e.Code == "tooManyPairs" ? "e.pairs" : "e.other", e.Code));
      }
      catch (EvleriaDown) { throw new InstallError("noEvleria", L.S("e.noEvleria")); }
      finally {
        if (pendingPair != null) {
          try {
            evleria.Call("POST", "/api/gta/pair/cancel",
              new Dictionary<string, object> { { "pairId", pendingPair }, { "secret", pendingSecret } },
              null);
          } catch { }
          pendingPair = null;
        }
      }
    }

    void InstallCore(string dir, Func<bool> cancelled) {
      Step("check", "run");
      // Normalised once so every Same comparison and the recorded gameDir use the same trimmed
      // full path.
      dir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar);
      Recover();
      // Every decision is made from the path the caller chose, not from the
      // manifest lookup the check engine does on its own, which a manifest can
      // supersede and a fake tree can decoy.
      var a = Checks.Inspect(dir);
      if (!a.Ready) throw new InstallError(
        "notReady", string.Join(", ", a.Missing));
      EnsureClosed();
      // A manifest for another root belongs to a previous install on this
      // same computer. It only blocks when something of it is still there;
      // silence would leave a second, unreachable copy.
      {
        Manifest stateOld = Manifest.Load(opt.State);
        if (stateOld != null && !Same(stateOld.gameDir, dir)
            && Directory.Exists(stateOld.gameDir)
            && Checks.HoldsGame(stateOld.gameDir)) {
          Manifest found = ManifestFor(stateOld.gameDir);
          if (found != null && found.files.Any(f =>
            File.Exists(Path.Combine(stateOld.gameDir, f.rel.Replace('/', Path.DirectorySeparatorChar)))))
            throw new InstallError("installedElsewhere",
              L.S("elsewhere", stateOld.gameDir));
        }
      }
      Manifest oldM = ManifestFor(dir);

      Uri url;
      // Only a loopback http address is accepted, so the pairing secret and the token are only
      // sent to this machine. The port is reused in the ini below.
      if (!Uri.TryCreate(evleria.Url, UriKind.Absolute, out url)
          || !url.IsLoopback || url.Scheme != "http")
        throw new InstallError("badUrl", evleria.Url);

      // The Chaos part only comes along when the game folder has a chaosmod
      // folder.
      byte[] fork = Directory.Exists(Path.Combine(dir, "chaosmod")) ? ChaosForkAsi() : null;

      if (!evleria.Alive()) throw new InstallError("noEvleria", L.S("e.noEvleria"));

      // Local time to the second names this run's backup folder.
      string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
      string backupDir = Path.Combine(opt.State, "backups", stamp);
      try {
        Directory.CreateDirectory(opt.State);
        string probe = Path.Combine(opt.State, "write-test.tmp");
        File.WriteAllText(probe, "x");
        File.Delete(probe);
      } catch (Exception) { throw new InstallError("stateFailed", L.S("e.backup")); }

      // Called only for its exceptions. A path that Owned.Target rejects stops the install before
      // any pairing or write.
      foreach (string rel in Owned.Known.Concat(new[] {
          Owned.Sidecar, "ChaosMod.asi" }))
        Owned.Target(dir, rel);

      // Refuse a root we cannot write before anything exists to undo.
      try {
        string scripts = Path.Combine(dir, "scripts");
        Directory.CreateDirectory(scripts);
        string probe = Path.Combine(scripts, "evleria-write-test.tmp");
        File.WriteAllText(probe, "x");
        File.Delete(probe);
      } catch (Exception) { throw new InstallError("writeFailed", L.S("e.write")); }
      // Reported before the pairing begins, so a self-check refuses an
      // unusable root without ever reaching for the user.
      Step("check", "ok");

      Step("approve", "run");
      // 32 random bytes give 64 hex characters.
      string secret = RandomHex(32);
      var pair = evleria.Call("POST", "/api/gta/pair/start", new Dictionary<string, object> {
        { "secret", secret }, { "gameDir", dir }, { "version", Program.Version } }, null);
      string pairId = Convert.ToString(pair["pairId"]);
      // Recorded at once so that the finally block in Install cancels this pairing on any exit
      // after this point.
      pendingPair = pairId;
      pendingSecret = secret;
      string code = Convert.ToString(pair["code"]);
      ShowCode(code);

      string token = null;
      // Polls one second apart for five minutes, about 300 calls. Running out leaves token null
      // and ends as notApproved.
      DateTime deadline = DateTime.UtcNow.AddMinutes(5);
      while (DateTime.UtcNow < deadline) {
        // Cancelling ends the wait; the pending pairing is cancelled on the
        // way out.
        if (cancelled()) throw new InstallError("cancelled", L.S("e.expired"));
        Dictionary<string, object> r;
        try {
          r = evleria.Call("POST", "/api/gta/pair/poll",
            new Dictionary<string, object> { { "pairId", pairId }, { "secret", secret } }, null);
        } catch (EvleriaError) { throw new InstallError("notApproved", L.S("e.expired")); }
        if (Convert.ToString(r["state"]) == "approved") { token = Convert.ToString(r["token"]); break; }
        Thread.Sleep(1000);
      }
      // Must be exactly 64 lowercase hex characters, the only form ReadToken later accepts. Any
      // other value would leave Status and unpairing without a token.
      if (token == null || !Regex.IsMatch(token, "^[0-9a-f]{64}$"))
        throw new InstallError("notApproved", L.S("e.expired"));
      Step("approve", "ok");

      // Closed again after the dialog: someone could start the game while the
      // user had a browser tab open.
      EnsureClosed();

      string chaos = RandomHex(32);
      // Lines end in CRLF. ReadToken's multiline "$" matches before "\n", and its "\s*" takes up
      // the "\r".
      string ini = "; Written by the Evleria GTA V installer. Do not share these tokens.\r\n"
        + "[Evleria]\r\nPort=" + url.Port.ToString(CultureInfo.InvariantCulture)
        + "\r\nToken=" + token + "\r\nChaosToken=" + chaos + "\r\n";

      var pending = new List<KeyValuePair<string, byte[]>> {
        new KeyValuePair<string, byte[]>("scripts/EvleriaBridge.dll", Resource("EvleriaBridge.dll")),
        new KeyValuePair<string, byte[]>("scripts/EvleriaLogo.png", Resource("EvleriaLogo.png")),
        new KeyValuePair<string, byte[]>("scripts/EvleriaBridge.ini", Encoding.UTF8.GetBytes(ini)),
      };
      // The Chaos token is only written under chaosmod\.
      if (Directory.Exists(Path.Combine(dir, "chaosmod"))) {
        pending.Add(new KeyValuePair<string, byte[]>(
          "chaosmod/evleria-dispatch.token",
          Encoding.ASCII.GetBytes(chaos + "\n")));
        if (fork != null) pending.Add(new KeyValuePair<string, byte[]>("ChaosMod.asi", fork));
      }

      var old = oldM != null
        ? oldM.files.ToDictionary(f => f.rel, f => f) : new Dictionary<string, FileEntry>();
      string logoSha = LogoSha();

      var m = new Manifest {
        schema = 2, gameDir = dir, version = Program.Version,
        installedAt = DateTime.UtcNow.ToString("o"),
        evleriaUrl = evleria.Url
      };

      Step("backup", "run");
      try {
        foreach (var f in pending) {
          string tp = Owned.Target(dir, f.Key);
          var e = new FileEntry { rel = f.Key, sha256 = Sha(f.Value) };
          FileEntry prior;
          // prior stays null when the old manifest has no entry for this path. Ours then relies on
          // the file proving itself.
          if (old.TryGetValue(f.Key, out prior)) {
            // Already in the safety copy from an earlier install.
            e.backup = prior.backup; e.backupSha = prior.backupSha; e.replaced = prior.replaced;
          }
          if (File.Exists(tp) && !Ours(f.Key, tp, prior, logoSha)) {
            string cur = ShaFile(tp);
            // A foreign file identical to the safety copy already on record gets no second copy.
            // On a first install backupSha is null, so a copy is always made.
            if (cur != e.backupSha) {
              // Never overwrite a safety copy silently. A second different
              // file under one path becomes its own dated copy and the
              // record keeps both.
              string bp = Path.Combine(backupDir, f.Key.Replace('/', Path.DirectorySeparatorChar));
              Directory.CreateDirectory(Path.GetDirectoryName(bp));
              File.Copy(tp, bp, true);
              if (ShaFile(bp) != cur) throw new IOException("backup differs");
              // The first copy becomes the backup that removal restores. Later, different files
              // under the same path only go on the replaced list.
              if (e.backup == null) { e.backup = bp; e.backupSha = cur; }
              else { e.replaced = e.replaced ?? new List<string>(); e.replaced.Add(bp); }
            }
          }
          m.files.Add(e);
        }
        // Files the old manifest had and this release does not stay
        // recorded, so removal may take them.
        foreach (FileEntry p in old.Values.Where(v => !m.files.Any(x => x.rel == v.rel)))
          m.files.Add(p);
        if (oldM != null) m.menyooBoostSet = oldM.menyooBoostSet;

        // Proves the manifest can be written before any file is touched.
        m.WriteTo(Manifest.PathIn(opt.State) + ".pending");
        File.Delete(Manifest.PathIn(opt.State) + ".pending");
      } catch (InstallError) { throw; }
      catch (Exception) { throw new InstallError("backupFailed", L.S("e.backup")); }
      Step("backup", "ok");

      Step("files", "run");
      Transaction tran = null;
      try {
        tran = new Transaction(opt.State, "install", dir);
        // Registered before any file, since the state manifest is overwritten by Save further
        // down.
        tran.Keep(Manifest.PathIn(opt.State));
        foreach (var f in pending) {
          string tp = Owned.Target(dir, f.Key);
          Directory.CreateDirectory(Path.GetDirectoryName(tp));
          // An identical file is neither written nor kept, so repairing an unchanged install
          // changes nothing on disk.
          if (File.Exists(tp) && ShaFile(tp) == Sha(f.Value)) continue;
          tran.Keep(tp);
          // The bytes go to a temp file and are hash-checked before the rename, so the target is
          // never left half-written.
          string tmp = tp + ".evleria-tmp";
          File.WriteAllBytes(tmp, f.Value);
          if (ShaFile(tmp) != Sha(f.Value)) throw new InstallError("writeFailed", L.S("e.write"));
          if (File.Exists(tp)) File.Replace(tmp, tp, null);
          else File.Move(tmp, tp);
          AfterWrite();
        }
        string manPath = Owned.Target(dir, Owned.Sidecar);
        tran.Keep(manPath);
        m.WriteTo(manPath);
        Step("files", "ok");

        Step("finish", "run");
        m.Save(opt.State);
        AfterWrite();
        // Completed before Commit. If the service refuses, the catch rolls the files back.
        evleria.Call("POST", "/api/gta/pair/complete", new Dictionary<string, object> {
          { "pairId", pairId }, { "secret", secret }, { "gameDir", dir },
          { "version", Program.Version }, { "files", m.files.Select(x => x.rel).ToArray() } }, null);
        // Cleared so that the finally block in Install does not cancel a pairing that was
        // completed.
        pendingPair = null;
        tran.Commit();
      } catch (Exception e) {
        // Errors from rollback are swallowed so that the original failure is the one reported.
        if (tran != null) try { tran.Rollback(); } catch { }
        foreach (var f in pending)
          // An interrupted write on a brand-new file leaves no file behind.
          // A Replace that never renamed leaves the temp file instead.
          try { string tmp = Owned.Target(dir, f.Key) + ".evleria-tmp"; if (File.Exists(tmp)) File.Delete(tmp); }
          catch { }
        var ie = e as InstallError;
        var me = e as EvleriaError;
        // The error keeps the name of what actually failed.
        string em = ie != null ? ie.Message
          : me != null ? L.S("e.other", me.Code)
          : e is EvleriaDown ? L.S("e.noEvleria")
          : (e is IOException || e is UnauthorizedAccessException) ? L.S("e.write")
          : L.S("e.other", e.GetType().Name);
        // Anything that is not an InstallError, a EvleriaError or EvleriaDown gets the code
        // "writeFailed", whatever its message says.
        throw new InstallError(
          ie != null ? ie.Code : me != null ? me.Code
            : e is EvleriaDown ? "noEvleria" : "writeFailed",
          em + " " + L.S("p.undone"));
      }

      // Last and strictly best-effort: a settings-file edit must never cost
      // a finished install.
      try {
        // This runs after Commit, outside the transaction, so a failure here is not undone and
        // does not undo anything.
        string r = MenyooBoost.TurnOn(dir, backupDir, out bool boosted);
        // Both manifests record the boost, so removal knows to restore the Menyoo settings.
        if (boosted) { m.menyooBoostSet = true; m.Save(opt.State); m.WriteTo(Owned.Target(dir, Owned.Sidecar)); }
        MenyooNote = L.S(r); Log(MenyooNote);
      } catch (Exception) { MenyooNote = L.S("m.menyooUnknown"); Log(MenyooNote); }
      Step("finish", "ok");
    }

    // ---- Status / Remove ----
    public string Status(string dir = null) {
      Manifest m = ManifestFor(dir);
      if (m == null) return L.S("e.notInstalled");
      // A manifest without a readable token is still reported as not installed.
      string tok = ReadToken(m.gameDir);
      if (tok == null) return L.S("e.notInstalled");
      try {
        // The address recorded at install time wins over the current option.
        var s = new EvleriaClient(m.evleriaUrl ?? opt.Url).Call("POST", "/api/gta/bridge/status",
          new Dictionary<string, object>(), tok);
        // Three separate facts, translated one by one.
        bool online = Convert.ToBoolean(s["online"]);
        return L.S("state", online ? L.S("state.online") : L.S("state.offline"),
          s["wins"], s["target"]);
      } catch (EvleriaDown) { return L.S("e.noEvleria"); }
      catch (EvleriaError e) { return "Evleria: " + e.Code; }
    }

    static string ReadToken(string gameDir) {
      try {
        string text = File.ReadAllText(Owned.Target(gameDir, "scripts/EvleriaBridge.ini"));
        var mm = Regex.Match(text, @"^Token=([0-9a-f]{64})\s*$", RegexOptions.Multiline);
        return mm.Success ? mm.Groups[1].Value : null;
      } catch { return null; }
    }

    public RemovePlan PlanRemove(string dir) {
      Manifest m = ManifestFor(dir);
      string d = dir ?? (m != null ? m.gameDir : null);
      if (d == null) throw new InstallError("notInstalled", L.S("e.notInstalled"));
      d = Path.GetFullPath(d).TrimEnd(Path.DirectorySeparatorChar);
      var p = new RemovePlan { GameDir = d, M = m, NoManifest = m == null };
      if (!Directory.Exists(d)) {
        // The record is the last thing Evleria still has of a folder the
        // user moved or deleted.
        if (m == null) throw new InstallError("notInstalled", L.S("e.notInstalled"));
        p.FolderGone = true;
        return p;
      }
      // Every candidate below must be proven to be ours before it is listed:
      // the manifest says which path once belonged to it, never that it still
      // is, and a fake tree or a moved record must not turn an unrelated file
      // with the same name into something to delete.
      if (!Checks.HoldsGame(d)) throw new InstallError("notGame", L.S("c.noGame"));
      string logo = LogoSha();

      // With no manifest, every known path is tried with an empty entry, so only a file that
      // proves itself ours is listed.
      foreach (FileEntry f in (m != null ? m.files : Owned.Known.Select(r => new FileEntry { rel = r })).ToList()) {
        string tp = Owned.Target(d, f.rel);
        bool hasBackup = !string.IsNullOrEmpty(f.backup);
        bool backupOk = hasBackup && BackupGood(f);
        // A file that is gone but has a good safety copy is still restored.
        if (!File.Exists(tp)) {
          if (backupOk) p.Restore.Add(f);
          continue;
        }
        if (!Ours(f.rel, tp, f, logo)) {
          // A foreign file is only reported as changed when a manifest claimed that path.
          if (m != null) p.Changed.Add(f.rel);
          continue;
        }
        // A recorded safety copy that is missing or damaged: the file stays.
        if (hasBackup && !backupOk) { p.NoBackup.Add(f.rel); continue; }
        p.Remove.Add(f.rel);
        if (backupOk) p.Restore.Add(f);
      }
      string log = Owned.Target(d, Owned.Log);
      // A lone log does not make an install. It is removed only alongside other files of ours or
      // when a record exists.
      if (File.Exists(log) && Owned.ProvenByItself(Owned.Log, log, logo)
          && (p.Remove.Count > 0 || m != null))
        p.Remove.Add(Owned.Log);
      // A fork with no manifest here was installed by hand and must not be
      // switched off as ours.
      if (m == null && File.Exists(Path.Combine(d, "ChaosMod.asi"))) p.AsiKept = true;
      p.MenyooBack = m != null && m.menyooBoostSet;
      // Shared files are only reported and are never removed.
      foreach (string s in new[] { "ScriptHookV.dll", "dinput8.dll", "ScriptHookVDotNet.asi",
          "ScriptHookVDotNet3.dll", "Menyoo.asi", "NativeTrainer.asi" })
        if (File.Exists(Path.Combine(d, s))) p.Shared.Add(s);
      if (Directory.Exists(Path.Combine(d, "chaosmod")))
        p.Shared.Add("chaosmod");

      // Nothing ours, and no record left to describe such an install: nothing
      // to remove.
      if (p.Empty) throw new InstallError("notInstalled", L.S("e.notInstalled"));
      return p;
    }

    // Every change is recorded first, and the manifest is cleared in the same
    // commit as the files, never after it.
    public RemoveResult Uninstall(string dir) {
      Recover();
      RemovePlan p = PlanRemove(dir);
      EnsureClosed();

      var r = new RemoveResult();
      r.Kept.AddRange(p.Changed);
      r.Kept.AddRange(p.NoBackup);
      r.Shared.AddRange(p.Shared);

      // The token is read before anything is removed; with no game folder
      // left there is none to unpair with.
      string token = p.FolderGone ? null : ReadToken(p.GameDir);
      string url = p.M != null && p.M.evleriaUrl != null ? p.M.evleriaUrl : opt.Url;

      string manPath = Manifest.PathIn(opt.State);
      Directory.CreateDirectory(opt.State);
      var tran = new Transaction(opt.State, "remove", p.GameDir);
      try {
        if (!p.FolderGone) {

          // Removals come before restores, so an original is copied back into a path that is now
          // empty.
          foreach (string rel in p.Remove) {
            string tp = Owned.Target(p.GameDir, rel);
            tran.Keep(tp);
            File.Delete(tp);
            r.Removed.Add(rel);
            AfterWrite();
          }
          foreach (FileEntry orig in p.Restore) {
            string tp = Owned.Target(p.GameDir, orig.rel);
            // A file still present, such as one kept as changed, is never overwritten by its
            // safety copy.
            if (File.Exists(tp)) continue;
            tran.Keep(tp);
            string tmp = tp + ".evleria-tmp";
            Directory.CreateDirectory(Path.GetDirectoryName(tp));
            File.Copy(orig.backup, tmp, true);
            if (!string.IsNullOrEmpty(orig.backupSha) && ShaFile(tmp) != orig.backupSha)
              throw new IOException("backup differs");
            File.Move(tmp, tp);
            r.Restored.Add(orig.rel);
            AfterWrite();
          }
          if (p.MenyooBack) {
            string mp = MenyooBoost.IniPath(p.GameDir);
            tran.Keep(mp);
            MenyooBoost.Restore(p.GameDir);
          }
          string manOtherPath = Owned.Target(p.GameDir, Owned.Sidecar);
          tran.Keep(manOtherPath);
          if (File.Exists(manOtherPath)) File.Delete(manOtherPath);
        }
        // Safety copies stay on disk for a later manual restore.
        tran.Keep(manPath);
        // Only the installation this root was installed as gets forgotten. A
        // removal aimed at some other root must not cost the one Evleria still
        // tracks.
        if (File.Exists(manPath)
            && (Manifest.Load(opt.State) == null
              || Same(Manifest.Load(opt.State).gameDir, p.GameDir)))
          File.Delete(manPath);
        tran.Commit();
      } catch (Exception e) {
        try { tran.Rollback(); } catch { }
        var ie = e as InstallError;
        throw new InstallError(ie != null ? ie.Code : "removeFailed",
          (ie != null ? ie.Message : L.S("e.write")) + " " + L.S("p.undone"));
      }
      // Unpaired only after the files are committed.
      if (token != null) {
        // A refusal from the service is ignored. Only an unreachable service is flagged to the
        // user.
        try { new EvleriaClient(url).Call("POST", "/api/gta/bridge/unpair",
          new Dictionary<string, object>(), token); }
        catch (EvleriaError) { }
        catch (EvleriaDown) { r.UnpairFailed = true; }
      }
      return r;
    }
  }
}
