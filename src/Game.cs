using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Evleria.Gta5Installer {
/// <summary>
/// Finds the game. Registry for the launchers that register themselves;
/// Steam's library folders because it is the only launcher that splits
/// across drives; Epic's own manifests.
/// </summary>
internal static class GameFinder {
    public static List<string> Find() {
        List<string> found = new List<string>();
        Action<string> add = delegate(string d) {
            try {
                if (string.IsNullOrEmpty(d)) return;
                // Normalise before judging: registry and launcher data arrive with
                // relative segments and forward slashes, and a folder that is the
                // same game under two spellings is still one game.
                string full = Path.GetFullPath(d.Trim().Trim('"')).TrimEnd(Path.DirectorySeparatorChar);
                // A folder counts only if it holds GTA5.exe. Duplicates are compared without
                // regard to case.
                if (File.Exists(Path.Combine(full, "GTA5.exe")) &&
                    !found.Any(x => string.Equals(x, full, StringComparison.OrdinalIgnoreCase))) found.Add(full);
            } catch { }
        };

        string[] roots = {
            @"SOFTWARE\WOW6432Node\Rockstar Games\Grand Theft Auto V",
            @"SOFTWARE\Rockstar Games\Grand Theft Auto V",
            @"SOFTWARE\WOW6432Node\Rockstar Games\GTAV",
        };
        // Each candidate registry key is tried. Missing keys give null, and add ignores null.
        foreach (string r in roots) add(ReadReg(Registry.LocalMachine, r, "InstallFolder"));

        // Steam: where the client lives, then every library it knows about.
        string steam = ReadReg(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath")
                    ?? ReadReg(Registry.CurrentUser, @"SOFTWARE\Valve\Steam", "SteamPath");
        // The Steam folder itself is also a library, so it goes first.
        List<string> libs = new List<string>();
        if (steam != null) {
            libs.Add(steam);
            try {
                string vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
                // VDF escapes backslashes as "\\", so "D:\\Games" becomes "D:\Games".
                if (File.Exists(vdf))
                    foreach (Match m in Regex.Matches(File.ReadAllText(vdf), @"""path""\s+""([^""]+)"""))
                        libs.Add(m.Groups[1].Value.Replace(@"\\", @"\"));
            } catch { }
        }
        foreach (string lib in libs) add(Path.Combine(lib, "steamapps", "common", "Grand Theft Auto V"));

        // Epic does not keep itself in the registry; it keeps a manifest per title.
        try {
            string man = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                      "Epic", "EpicGamesLauncher", "Data", "Manifests");
            // One try covers the whole loop, so the first manifest that fails to parse ends the
            // Epic search.
            if (Directory.Exists(man))
                foreach (string item in Directory.GetFiles(man, "*.item")) {
                    Dictionary<string, object> d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(item));
                    object name, loc;
                    // The display name only has to contain the title, in any case. An item without
                    // InstallLocation is skipped.
                    if (d.TryGetValue("DisplayName", out name) &&
                        Convert.ToString(name).IndexOf("Grand Theft Auto V", StringComparison.OrdinalIgnoreCase) >= 0 &&
                        d.TryGetValue("InstallLocation", out loc)) add(Convert.ToString(loc));
                }
        } catch { }

        // Last resort: the folders nobody registers but everybody uses.
        string pf  = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        // These are handled like any other candidate, so they are added only if GTA5.exe exists
        // and no earlier path already matched.
        foreach (string d in new[] {
                     Path.Combine(pf,  "Rockstar Games", "Grand Theft Auto V"),
                     Path.Combine(pf86, "Steam", "steamapps", "common", "Grand Theft Auto V"),
                     Path.Combine(pf,  "Epic Games", "GTAV") })
            add(d);

        return found;
    }

    static string ReadReg(RegistryKey root, string key, string name) {
        try { using (RegistryKey k = root.OpenSubKey(key)) return k == null ? null : k.GetValue(name) as string; }
        catch { return null; }
    }
}

/// <summary>Talks to a server the user named, and nobody else.</summary>
internal class EvleriaClient {
    readonly string url;
    readonly JavaScriptSerializer json = new JavaScriptSerializer();
    /// <summary>
    /// A trailing slash is stripped so that paths beginning with "/" join without producing "//".
    /// </summary>
    public EvleriaClient(string url) { this.url = url.TrimEnd('/'); }
    public string Url { get { return url; } }

    public Dictionary<string, object> Call(string method, string path, object body, string token) {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url + path);
        req.Method = method;
        // With no proxy, the request goes straight to the named server instead of through a system
        // proxy.
        req.Proxy = null;
        // Eight seconds for the connection and eight for each read or write. Longer stalls end as
        // a WebException.
        req.Timeout = 8000;
        req.ReadWriteTimeout = 8000;
        if (token != null) req.Headers["X-Evleria-Token"] = token;
        try {
            // Inside the try, because sending the body is where a refused connection shows first.
            if (body != null) {
                byte[] data = Encoding.UTF8.GetBytes(json.Serialize(body));
                req.ContentType = "application/json";
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            }
            // An empty or "null" body comes back as an empty dictionary, never null.
            using (HttpWebResponse r = (HttpWebResponse)req.GetResponse())
            using (StreamReader sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                return json.Deserialize<Dictionary<string, object>>(sr.ReadToEnd()) ??
                       new Dictionary<string, object>();
        } catch (WebException we) {
            HttpWebResponse r = we.Response as HttpWebResponse;
            // A WebException with no HTTP response means nothing answered: refused, timed out or
            // unresolved.
            if (r == null) throw new EvleriaDown();
            string text;
            using (StreamReader sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) text = sr.ReadToEnd();
            Dictionary<string, object> reply = null;
            try { reply = json.Deserialize<Dictionary<string, object>>(text); } catch { }
            object c;
            // The server's own "code" is used when present, otherwise the status code. A bare 404
            // becomes "http404".
            throw new EvleriaError(reply != null && reply.TryGetValue("code", out c)
                                       ? Convert.ToString(c) : "http" + (int)r.StatusCode, (int)r.StatusCode);
        }
    }

    public bool Alive() {
        // Any failure, including an HTTP error status, counts as not alive.
        try { Call("GET", "/api/health", null, null); return true; } catch { return false; }
    }
}

/// <summary>The server gave no answer at all.</summary>
internal class EvleriaDown : Exception {}
internal class EvleriaError : Exception {
    public readonly string Code;
    public readonly int Status;
    public EvleriaError(string code, int status) : base(code) { Code = code; Status = status; }
}

/// <summary>Puts the script hooks the game needs into its folder.</summary>
internal static class Prereqs {
    // v3.6.0 from the project's own releases page: 1,022,600 bytes.
    public const string ShvdnUrl  = "https://github.com/scripthookvdotnet/scripthookvdotnet/releases/download/v3.6.0/ScriptHookVDotNet.zip";
    /// <summary>
    /// Checked exactly against the length of the downloaded file.
    /// </summary>
    public const long   ShvdnSize = 1022600L;

    // ScriptHookV has no stable asset to fetch automatically; the user
    // downloads it from this page.
    public const string ShvPage   = "https://www.dev-c.com/gtav/scripthookv/";

    static readonly string[] ShvdnFiles = { "ScriptHookVDotNet.asi", "ScriptHookVDotNet2.dll", "ScriptHookVDotNet3.dll" };
    static readonly string[] ShvFiles   = { "ScriptHookV.dll", "dinput8.dll" };

    public static void InstallShvdn(string gameDir, string backupDir) {
        // The flag is OR-ed in, so any protocols already enabled stay enabled.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        // A new GUID on each call gives each download its own file. The finally block deletes it
        // whatever the outcome.
        string zip = Path.Combine(Path.GetTempPath(), "evleria-shvdn-" + Guid.NewGuid().ToString("N") + ".zip");
        try {
            try { using (WebClient wc = new WebClient()) { wc.Headers[HttpRequestHeader.UserAgent] = "VelveVia"; wc.DownloadFile(ShvdnUrl, zip); } }
            catch (WebException) { throw new InstallError("prereqNet", L.S("p.net")); }
            // Anything but the size the project put on its own release page is
            // somebody in the middle, a truncation, or the wrong asset.
            if (new FileInfo(zip).Length != ShvdnSize) throw new InstallError("prereqBad", L.S("p.bad", "ScriptHookVDotNet"));
            // SHVDN must be at least 3.6, judged from ScriptHookVDotNet3.dll.
            CopyFromZip(zip, gameDir, backupDir, ShvdnFiles, "ScriptHookVDotNet3.dll", Checks.MinShvdn.Major, Checks.MinShvdn.Minor);
        } finally { try { File.Delete(zip); } catch (Exception) { } }
    }

    public static void InstallShv(string zip, string gameDir, string backupDir) {
        // No version check applies here: ScriptHookV is accepted on the names alone.
        CopyFromZip(zip, gameDir, backupDir, ShvFiles, null, 0, 0);
    }

    /// <summary>
    /// A ScriptHookV archive the user has downloaded, put there deliberately.
    /// Picked by name, by date and by proving the archive contains the file
    /// that matters; anything else left in Downloads is never offered.
    /// </summary>
    public static string FindShvZip(DateTime sinceUtc) {
        try {
            string dl = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            if (!Directory.Exists(dl)) return null;
            // Archives are picked by name, then filtered. Anything containing "SDK" is skipped, as
            // is anything older than sinceUtc, anything outside 50,000 to 30,000,000 bytes, and
            // anything without ScriptHookV.dll inside. The newest of the rest wins.
            return new DirectoryInfo(dl).GetFiles("ScriptHookV_*.zip")
                .Where(f => f.Name.IndexOf("SDK", StringComparison.OrdinalIgnoreCase) < 0
                         && f.LastWriteTimeUtc >= sinceUtc && f.Length > 50000 && f.Length < 30000000
                         && Readable(f.FullName))
                .OrderByDescending(f => f.LastWriteTimeUtc).Select(f => f.FullName).FirstOrDefault();
        } catch (Exception) { return null; }
    }

    static bool Readable(string zip) {
        // A file that cannot be opened as a zip counts as not readable.
        try { using (ZipArchive za = ZipFile.OpenRead(zip)) return za.Entries.Any(e => string.Equals(e.Name, "ScriptHookV.dll", StringComparison.OrdinalIgnoreCase)); }
        catch (Exception) { return false; }
    }

    static void CopyFromZip(string zip, string gameDir, string backupDir, string[] names, string versionFile, int major, int minor) {
        string staging = Path.Combine(Path.GetTempPath(), "evleria-prereq-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(staging);
        try {
            List<string> done = new List<string>();
            using (ZipArchive za = ZipFile.OpenRead(zip)) {
                foreach (string name in names) {
                    // Exact names anywhere in the archive; ScriptHookV archives
                    // nest them in ScriptHookV_<build>\bin\.
                    ZipArchiveEntry e = za.Entries.Where(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))
                                                   .OrderBy(x => x.FullName.Length).FirstOrDefault();
                    // When the same name appears more than once, the entry with the shortest full
                    // path (the least nested one) is used.
                    if (e == null) {
                        // Version 2 is a library nothing references any more; its
                        // absence is normal, not evidence of anything.
                        if (name == "ScriptHookVDotNet2.dll") continue;
                        throw new InstallError("prereqBad", L.S("p.bad", name));
                    }
                    // An empty entry, or one this large, is not the file it claims to be.
                    if (e.Length <= 0 || e.Length > 50 * 1024 * 1024) throw new InstallError("prereqBad", L.S("p.bad", name));
                    // The target path is built from the fixed name, never from the entry's path,
                    // so every file lands directly in staging.
                    e.ExtractToFile(Path.Combine(staging, name), true);   // path traversal entries never arrive here
                    done.Add(name);
                }
            }
            // Prove what it is before it replaces anything.
            if (versionFile != null) {
                FileVersionInfo v = FileVersionInfo.GetVersionInfo(Path.Combine(staging, versionFile));
                // With major 3 and minor 6: 3.5 fails, while 3.6 and 4.0 pass.
                if (v.FileMajorPart < major || (v.FileMajorPart == major && v.FileMinorPart < minor))
                    throw new InstallError("prereqBad", L.S("p.bad", versionFile + " " + v.FileVersion));
            }
            // One timestamp is shared by all files in this call, so they are backed up together in
            // one folder.
            string stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            foreach (string name in done) {
                string target = Path.Combine(gameDir, name);
                // A backup is made only when a file would be overwritten.
                if (File.Exists(target)) {
                    string d = Path.Combine(backupDir, stamp);
                    Directory.CreateDirectory(d);
                    File.Copy(target, Path.Combine(d, name), true);
                }
                // Same volume, then one rename: an interrupted copy never leaves a half-written dinput8.dll behind.
                string tmp = target + ".evleria-tmp";
                File.Copy(Path.Combine(staging, name), tmp, true);
                if (File.Exists(target)) File.Delete(target);
                File.Move(tmp, target);
            }
        } finally { try { Directory.Delete(staging, true); } catch (Exception) { } }
    }
}

/// <summary>
/// Menyoo's own 'Vehicle Horn Boost' option, and nothing else in its ini.
/// The test below proves that this is Menyoo's key, on Menyoo's line, once.
/// Everything else in the file, including its spelling and layout, is untouched.
/// </summary>
internal static class MenyooBoost {
    const string Key = "vehicle_horn_boost";
    /// <summary>
    /// Multiline makes ^ and $ work per line. $ stops before "\n", so a "\r" is captured in group 3
    /// and kept.
    /// </summary>
    static readonly Regex Line = new Regex(@"^([ \t]*vehicle_horn_boost[ \t]*=[ \t]*)(true|false)([ \t]*\r?)$",
                                           RegexOptions.Multiline);

    public static string IniPath(string dir) { return Path.Combine(dir, "menyooStuff", "menyooConfig.ini"); }

    /// <summary>Write by write-then-replace, so a crash leaves either the old file or the new one.</summary>
    static void Swap(string ini, byte[] data) {
        string tmp = ini + ".evleria-tmp";
        File.WriteAllBytes(tmp, data);
        // File.Replace needs the ini to exist already. Both callers have just read it.
        File.Replace(tmp, ini, null);
    }

    /// <summary>Whether applying would change a thing on disk: the option is present and off.</summary>
    public static bool WouldChange(string dir) {
        try {
            string ini = IniPath(dir), asi = Path.Combine(dir, "Menyoo.asi");
            if (!File.Exists(ini) || !File.Exists(asi)) return false;
            // The key text must appear in the Menyoo.asi bytes before the ini is trusted to have
            // the option.
            if (Encoding.ASCII.GetString(File.ReadAllBytes(asi)).IndexOf(Key, StringComparison.Ordinal) < 0) return false;
            MatchCollection ms = Line.Matches(Encoding.UTF8.GetString(File.ReadAllBytes(ini)));
            // Changes only when there is exactly one matching line and it reads "false". These are
            // the same conditions TurnOn uses.
            return ms.Count == 1 && ms[0].Groups[2].Value == "false";
        } catch { return false; }
    }

    /// <summary>
    /// Turn the option on. Returns a localisation key for what happened and sets
    /// <paramref name="wasOff"/> exactly when it turned a false into a true.
    /// </summary>
    public static string TurnOn(string dir, string backupFolder, out bool wasOff) {
        wasOff = false;
        string ini = IniPath(dir), asi = Path.Combine(dir, "Menyoo.asi");
        if (!File.Exists(ini) || !File.Exists(asi)) return "m.menyooNone";                  // not our business
        if (Encoding.ASCII.GetString(File.ReadAllBytes(asi)).IndexOf(Key, StringComparison.Ordinal) < 0)
            return "m.menyooUnknown";                                    // a Menyoo that predates the option
        string text = Encoding.UTF8.GetString(File.ReadAllBytes(ini));
        MatchCollection ms = Line.Matches(text);
        if (ms.Count != 1) return "m.menyooUnknown";         // zero is a Menyoo that does not have it, two is not a file we can read
        if (ms[0].Groups[2].Value == "true") return "m.menyooAlready";   // leave it as it is either way

        Directory.CreateDirectory(backupFolder);
        // The backup is taken before the edit, and a second run overwrites the earlier copy.
        File.Copy(ini, Path.Combine(backupFolder, "menyooConfig.ini"), true);

        Match m = ms[0];
        // Only the value is replaced. Spacing, case of the rest and line endings stay byte for
        // byte.
        string edited = text.Substring(0, m.Groups[2].Index) + "true" + text.Substring(m.Groups[2].Index + m.Groups[2].Length);
        Swap(ini, Encoding.UTF8.GetBytes(edited));
        wasOff = true;
        return "m.menyooOn";
    }

    /// <summary>Put the file back, and only if it still says what the installer left it saying.</summary>
    public static void Restore(string dir) {
        string ini = IniPath(dir);
        if (!File.Exists(ini)) return;
        string text = Encoding.UTF8.GetString(File.ReadAllBytes(ini));
        MatchCollection ms = Line.Matches(text);
        // Restore gives no result. Whenever the line is not a single "true", it simply does
        // nothing.
        if (ms.Count != 1 || ms[0].Groups[2].Value != "true") return;    // the user turned it away, or has since edited the file by hand
        Group g = ms[0].Groups[2];
        // The mirror of TurnOn: only the value text is swapped.
        Swap(ini, Encoding.UTF8.GetBytes(text.Substring(0, g.Index) + "false" + text.Substring(g.Index + g.Length)));
    }
}

internal class JournalEntry {
    public string path;
    public bool existed;
    public string saved;    // where the previous version went, when there was one
}

internal class Journal {
    public string op;
    public string gameDir;
    public List<JournalEntry> entries = new List<JournalEntry>();
}

}
