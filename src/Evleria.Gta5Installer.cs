using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Evleria.Gta5Installer {
    internal class Transaction {
        readonly string folder, file;
        readonly Journal j;
        public Transaction(string state, string op, string gameDir) {
            folder = Path.Combine(state, "tx", DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + op);
            Directory.CreateDirectory(folder);
            file = Path.Combine(folder, "journal.json");
            j = new Journal() { op = op, gameDir = gameDir }; Write();
        }
        void Write() {
            // Writes to a temp file and swaps it in, so a crash mid-write leaves the previous
            // journal intact.
            string tmp = file + ".tmp";
            File.WriteAllText(tmp, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(j), new System.Text.UTF8Encoding(false));
            if (File.Exists(file)) {
                File.Replace(tmp, file, null);
            } else {
                File.Move(tmp, file);
            }
        }
        public void Keep(string path) {
            // Only the first record of a path counts, because it holds the state from before the
            // transaction touched it.
            if (j.entries.Any(e => string.Equals(e.path, path, StringComparison.OrdinalIgnoreCase))) return;
            var e = new JournalEntry() { path = path, existed = File.Exists(path) };
            // Saved copies are numbered by entry count, e.g. the third kept file becomes "2.keep".
            if (e.existed) { e.saved = Path.Combine(folder, j.entries.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".keep"); File.Copy(path, e.saved, true); }
            // The journal is rewritten after each copy, so a crash never leaves an entry without
            // its saved file.
            j.entries.Add(e); Write();
        }
        public void Rollback() { if (Undo(j)) TryDelete(folder); }
        /// <summary>
        /// Committing just discards the journal and its saved copies; the changed files stay.
        /// </summary>
        public void Commit() { TryDelete(folder); }
        static void TryDelete(string f) { try { Directory.Delete(f, true); } catch {} }

        // False when any entry could not be put back, so the caller keeps the journal and its saved
        // copies for the next start.
        static bool Undo(Journal jr) {
            bool ok = true;
            // Reverse order restores the earliest-recorded state last, so undo mirrors the order
            // the changes were made.
            foreach (var e in jr.entries.AsEnumerable().Reverse()) {
                try { if (File.Exists(e.path + ".evleria-tmp")) File.Delete(e.path + ".evleria-tmp");
                    // A file that existed but has no readable saved copy is left as it is, not
                    // deleted.
                    if (e.existed) { if (e.saved != null && File.Exists(e.saved)) File.Copy(e.saved, e.path, true); }
                    else if (File.Exists(e.path)) File.Delete(e.path);
                } catch { ok = false; }
            }
            return ok;
        }
        /// <summary>
        /// Called at startup for transactions left behind by a crash; returns true if at least one
        /// journal was replayed.
        /// </summary>
        public static bool Recover(string state) {
            string tx = Path.Combine(state, "tx"); if (!Directory.Exists(tx)) return false;
            bool any = false;
            foreach (var d in Directory.GetDirectories(tx)) {
                try {
                    // A forged journal must not rewrite arbitrary files.
                    var j = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Journal>(File.ReadAllText(Path.Combine(d, "journal.json")));
                    string game = Path.GetFullPath(j.gameDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, own = Path.GetFullPath(state).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                    // Keeps only entries whose target resolves under the game folder, if it holds the
                    // game, or the state folder and whose saved copy, if any, lies in this
                    // transaction's own folder; the trailing separator stops a sibling like "Game2"
                    // from matching "Game".
                    bool isGame = Checks.HoldsGame(game);
                    j.entries = j.entries.Where(e => { string px = Path.GetFullPath(e.path); return ((isGame && px.StartsWith(game, StringComparison.OrdinalIgnoreCase)) || px.StartsWith(own, StringComparison.OrdinalIgnoreCase)) && (e.saved == null || Path.GetFullPath(e.saved).StartsWith(Path.GetFullPath(d).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)); }).ToList();
                    if (!Undo(j)) continue;
                    any = true;
                }
                catch {}
                // Runs whether or not the journal parsed, so an unreadable journal is dropped
                // rather than retried on every start; one that could not be undone is kept.
                TryDelete(d);
            }
            return any;
        }
    }

    internal class PlanItem { public string Rel, Kind; }
    internal class InstallPlan {
        public List<PlanItem> Items = new List<PlanItem>();
        public bool Menyoo;
        public string Mode = "install";
    }
    internal class RemovePlan {
        public string GameDir;
        public Manifest M;
        public List<string> Remove = new List<string>(), Changed = new List<string>(), NoBackup = new List<string>(), Shared = new List<string>();
        public List<FileEntry> Restore = new List<FileEntry>();
        public bool AsiKept;
        public bool FolderGone;
        public bool NoManifest;
        public bool MenyooBack;
        public bool Empty { get { return Remove.Count == 0 && Restore.Count == 0 && Changed.Count == 0 && NoBackup.Count == 0 && M == null; } }
    }
    internal class RemoveResult {
        public List<string> Removed = new List<string>(), Restored = new List<string>(), Kept = new List<string>(), Shared = new List<string>();
        public bool UnpairFailed;
    }
    internal class InstalledInfo { public string GameDir, Version; public bool HasManifest, VersionKnown; }
}
