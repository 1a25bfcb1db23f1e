using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Evleria.Gta5Installer {
/// <summary>
/// A failure the installer knows how to explain. `Code` names the failure.
/// </summary>
internal class InstallError : Exception {
    public readonly string Code;
    public InstallError(string code, string message) : base(message) { Code = code; }
}

/// <summary>The files the installer owns, and the two non-code ones in scripts\.</summary>
internal static class Owned {
    /// <summary>
    /// The sidecar and the log sit outside the allowlist, so Target accepts them by name and
    /// Manifest.Read never keeps them.
    /// </summary>
    public const string Sidecar = "scripts/EvleriaBridge.install.json";
    public const string Log     = "scripts/EvleriaBridge.log";

    /// <summary>
    /// Matching is exact and case-sensitive, so a null, a different case or an extra segment is
    /// never allowed.
    /// </summary>
    public static bool IsAllowed(string rel) {
        return rel != null && Allowed.IsMatch(rel);
    }

    /// <summary>
    /// Checked in this order; anything without one of these extensions gets "n.list".
    /// </summary>
    public static string NameKey(string rel) {
        if (rel.EndsWith(".dll"))   return "n.dll";
        if (rel.EndsWith(".png"))   return "n.logo";
        if (rel.EndsWith(".ini"))   return "n.ini";
        if (rel.EndsWith(".token")) return "n.token";
        if (rel.EndsWith(".asi"))   return "n.asi";
        if (rel.EndsWith(".log"))   return "n.log";
        return "n.list";
    }

    /// <summary>
    /// Resolve a relative path strictly under the game folder. Refuses any path
    /// that is not on the allowlist, and any path that passes through a link.
    /// </summary>
    public static string Target(string dir, string rel) {
        // Only allowlisted paths and the two fixed files get past this point.
        if (!IsAllowed(rel) && rel != Sidecar && rel != Log)
            throw new InstallError("badPath", rel);

        // Trimming the trailing separator lets the prefix test below add exactly one separator.
        string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar);
        string full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));

        // Requiring root plus a separator rejects a sibling such as "GameX" for "Game", and
        // rejects the root itself.
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InstallError("badPath", rel);

        // Every segment that already exists must be a real item, not a link.
        string cur = root;
        // Segments that do not exist yet are skipped, so a path can still be created. Any existing
        // file or folder on the way that is a reparse point stops the whole call.
        foreach (string seg in rel.Split('/')) {
            cur = Path.Combine(cur, seg);
            if ((File.Exists(cur) || Directory.Exists(cur)) &&
                (File.GetAttributes(cur) & FileAttributes.ReparsePoint) != 0)
                throw new InstallError("link", L.S("e.link", rel));
        }

        return full;
    }

    /// <summary>Is <paramref name="path"/> something we must have written?</summary>
    public static bool ProvenByItself(string rel, string path, string embeddedLogoSha) {
        // An empty or unreadable file makes First() or the read throw, and the catch turns that
        // into "not ours".
        try {
            switch (rel) {
            case "scripts/EvleriaBridge.dll": {
                FileVersionInfo v = FileVersionInfo.GetVersionInfo(path);
                return v.ProductName == "Evleria" && v.FileDescription == "Evleria Bridge";
            }
            case "scripts/EvleriaBridge.ini":
                return File.ReadLines(path).First().StartsWith("; Written by the Evleria GTA V installer.");
            case "scripts/EvleriaLogo.png":
                return Engine.ShaFile(path) == embeddedLogoSha;
            // 64 hex characters plus an optional CR and LF give at most 66 bytes.
            case "chaosmod/evleria-dispatch.token":
                // 32 random bytes, hex = 64 chars on one line.
                return new FileInfo(path).Length <= 66 &&
                       System.Text.RegularExpressions.Regex.IsMatch(File.ReadAllText(path), @"\A[0-9a-f]{64}\r?\n?\z");
            case Log:
                return File.ReadLines(path).First().StartsWith("Evleria Bridge log");
            }
        } catch { /* unreadable -> not ours */ }
        return false;
    }

    static readonly System.Text.RegularExpressions.Regex Allowed = new System.Text.RegularExpressions.Regex(
        @"^(scripts/EvleriaBridge\.(dll|ini)|scripts/EvleriaLogo\.png|chaosmod/evleria-dispatch\.token|ChaosMod\.asi)$");

    /// <summary>The fixed code surface. Not data-driven by design.</summary>
    public static readonly string[] Known = {
        "scripts/EvleriaBridge.dll",
        "scripts/EvleriaLogo.png",
        "scripts/EvleriaBridge.ini",
        "chaosmod/evleria-dispatch.token",
    };
}

/// <summary>The whole ledger.</summary>
internal class Manifest {
    /// <summary>
    /// Field names are the JSON keys the serializer reads and writes, so renaming one drops that
    /// value from existing manifests.
    /// </summary>
    public int    schema;
    public string gameDir;
    public string version;
    public string installedAt;
    public string evleriaUrl;
    public bool   menyooBoostSet;
    public List<FileEntry> files = new List<FileEntry>();

    public static string PathIn(string state) { return Path.Combine(state, "manifest.json"); }

    public static Manifest Read(string file) {
        try {
            Manifest m = new JavaScriptSerializer().Deserialize<Manifest>(File.ReadAllText(file));
            // A manifest with no game folder is treated as no manifest. So is one that fails to
            // parse.
            if (m == null || string.IsNullOrEmpty(m.gameDir)) return null;
            if (m.files == null) m.files = new List<FileEntry>();
            // Drop anything that is not a path we will ever act on.
            m.files = m.files.Where(f => f != null && Owned.IsAllowed(f.rel)).ToList();
            return m;
        } catch { return null; }
    }

    public static Manifest Load(string state) { return Read(PathIn(state)); }

    /// <summary>
    /// The file is written in full to a temporary file first, so a crash never leaves a
    /// half-written manifest. File.Replace needs an existing destination, so the first save uses
    /// Move instead.
    /// </summary>
    public void WriteTo(string file) {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        string tmp = file + ".tmp";
        File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(this), new System.Text.UTF8Encoding(false));
        if (File.Exists(file)) File.Replace(tmp, file, null);
        else File.Move(tmp, file);
    }

    public void Save(string state) { WriteTo(PathIn(state)); }
}

/// <summary>One file the installer put somewhere.</summary>
internal class FileEntry {
    public string        rel;
    public string        sha256;
    public string        backup;
    public string        backupSha;
    public List<string>  replaced;
}

/// <summary>What the installer had to say before it touched anything.</summary>
internal static class Checks {
    public static readonly Version MinShvdn = new Version(3, 6, 0);

    public static CheckResult Inspect(string dir) {
        CheckResult r = new CheckResult();
        // Every later check goes through f, which is false when the folder is missing.
        r.Folder = !string.IsNullOrEmpty(dir) && Directory.Exists(dir);

        Func<string, bool> f = n => r.Folder && File.Exists(Path.Combine(dir, n));
        r.Gta5      = f("GTA5.exe");
        r.Enhanced  = f("GTA5_Enhanced.exe");
        r.GameData  = f("common.rpf") && f("x64a.rpf");   // half a folder is not a game
        r.ScriptHookV = f("ScriptHookV.dll");
        if (r.ScriptHookV && r.Gta5) {
            try {
                // Both carry the game build in their file build part, as in 1.0.3258.0.
                r.GameBuild  = FileVersionInfo.GetVersionInfo(Path.Combine(dir, "GTA5.exe")).FileBuildPart;
                r.ShvBuild   = FileVersionInfo.GetVersionInfo(Path.Combine(dir, "ScriptHookV.dll")).FileBuildPart;
                // Only call it old when both builds read back as real ones; a mod
                // built on neither is not something to assert about.
                r.ShvOld = r.GameBuild > 1000 && r.ShvBuild > 1000 && r.ShvBuild < r.GameBuild;
            } catch { r.ShvOld = false; }
        }
        // Any one of these common ASI loader names counts.
        r.AsiLoader = f("dinput8.dll") || f("version.dll") || f("winmm.dll");

        // Both SHVDN files must be present. If either is absent, Shvdn and ShvdnOld stay false and
        // the result reports "shvdn".
        bool hadNet = f("ScriptHookVDotNet.asi") && f("ScriptHookVDotNet3.dll");
        if (hadNet) {
            try {
                FileVersionInfo v = FileVersionInfo.GetVersionInfo(Path.Combine(dir, "ScriptHookVDotNet3.dll"));
                Version ver = new Version(v.FileMajorPart, v.FileMinorPart, v.FileBuildPart);
                r.ShvdnVersion = ver.ToString();
                r.Shvdn = ver >= MinShvdn;
                r.ShvdnOld = !r.Shvdn;
            } catch { r.Shvdn = false; }
        }

        // The first failing condition in this chain is the only one reported. An Enhanced exe
        // outranks a missing GTA5.exe, and prerequisites are listed only for a complete legacy
        // folder.
        if      (!r.Folder)       r.Missing.Add("folder");
        else if (r.Enhanced)      r.Missing.Add("enhanced");
        else if (!r.Gta5 || !r.GameData) r.Missing.Add("gta5");
        else {
            if      (!r.ScriptHookV) r.Missing.Add("scriptHookV");
            else if (r.ShvOld)       r.Missing.Add("scriptHookVOld");
            if (!r.AsiLoader)        r.Missing.Add("asiLoader");
            if (!r.Shvdn)            r.Missing.Add(r.ShvdnOld ? "shvdnOld" : "shvdn");
        }
        return r;
    }

    // Either exe makes a folder the game's, Legacy or Enhanced.
    public static bool HoldsGame(string dir) {
        return File.Exists(Path.Combine(dir, "GTA5.exe")) || File.Exists(Path.Combine(dir, "GTA5_Enhanced.exe"));
    }

    public static string[] RunningGame() {
        string[] names = { "GTA5", "PlayGTAV", "GTAVLauncher" };
        return names.Where(n => {
            // Each process handle is disposed as soon as it has been counted.
            Process[] p = Process.GetProcessesByName(n);
            bool any = p.Length > 0;
            foreach (Process x in p) x.Dispose();
            return any;
        }).ToArray();
    }
}

internal class CheckResult {
    public bool Folder, Gta5, Enhanced, GameData, ScriptHookV, AsiLoader, Shvdn, ShvdnOld, ShvOld;
    public string ShvdnVersion = "";
    public int ShvBuild, GameBuild;
    public List<string> Missing = new List<string>();
    /// <summary>
    /// Ready only means the Missing list is empty, and Inspect fills that list.
    /// </summary>
    public bool Ready    { get { return Missing.Count == 0; } }
    public bool IsLegacy { get { return Folder && Gta5 && !Enhanced && GameData; } }
}

}
