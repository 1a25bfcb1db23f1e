/*
 * Looks up the installer's wording in Azerbaijani or English from one static table and fills in
 * any arguments. A single shared flag picks the language. The static constructor sets it from the
 * UI culture the first time L is touched, and Use can override it afterwards. S reads the flag on
 * every call, takes column 0 or 1 of the matching pair, and formats it. No chosen string is
 * cached, so a switch shows up from the next S call on. Use may safely come before any S call,
 * because type initialization always finishes first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Evleria.Gta5Installer {
  /// <summary>
  /// The class is static, so the whole process shares exactly one language setting. It declares an
  /// explicit static constructor, so the runtime fills T and then runs that constructor just before
  /// the first access to any member of L. That access can be a call to S or to Use, and the order
  /// stays the same either way.
  /// </summary>
  internal static class L {
    /// <summary>
    /// True selects the first string of each pair (Azerbaijani) and false the second (English). It
    /// starts as false, is set once by the static constructor, and afterwards changes only through
    /// Use. S reads it on every call rather than remembering it, so each lookup follows whatever
    /// the latest setting is. For example, S("b.next") gives "Continue" in English and "Davam et"
    /// after Use("az").
    /// </summary>
    private static bool Az;

    /// <summary>
    /// Runs once per process, after T has been filled, because static field initializers run before
    /// a static constructor's body. It also finishes before the body of whichever L member is
    /// called first. So an early Use("en") runs after this culture check and is never overwritten
    /// by it, and the first S call already sees the culture-based choice.
    /// </summary>
    static L() {
      // Compares only the two-letter language part. Any Azerbaijani culture, such as az-Latn-AZ or
      // az-Cyrl-AZ, turns Azerbaijani on. Every other culture falls back to English, including the
      // invariant culture, whose code is "iv". The check uses the UI culture of whichever thread
      // first touches L, and later changes to that thread's culture do not reach this flag.
      Az = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "az";
    }

    /// <summary>
    /// Lets a caller force a language after start-up. Only the exact lowercase codes matter: "az"
    /// selects Azerbaijani and "en" selects English. Anything else, including null, "AZ" or "de",
    /// leaves the current choice as it is. An unsupported code therefore neither throws nor resets
    /// to the culture default.
    /// </summary>
    public static void Use(string lang) {
      // String == is ordinal and case-sensitive, so "en-US" or "En" match neither branch, and
      // neither does a null lang. Both branches only assign the flag. Calling Use twice with the
      // same code is harmless, and Use("az") followed by Use("en") ends in English.
      if (lang == "az") { Az = true; } else if (lang == "en") { Az = false; }
    }

    /// <summary>
    /// Returns the wording for key in the language chosen at that moment, with args filled into its
    /// placeholders. The result is a fresh string, so text already put on screen does not change
    /// after Use; callers that switch language have to fetch their labels again. A call like
    /// S("f.foundN", 3) in English gives "3 folders were found, choose one.". S("state",
    /// "connected", 5, 10) gives "Evleria: connection approved. Game: connected. Win: 5/10.".
    /// </summary>
    public static string S(string key, params object[] args) {
      // Declared ahead of the call because TryGetValue assigns it through the out argument. It
      // holds the two-string entry only when the lookup succeeds. On a miss it is null, and the
      // conditional below never indexes it.
      string[] pair;
      // Index 0 is the Azerbaijani text and index 1 the English, so every value in T must keep
      // that order and have at least two items. An unknown key is returned as is, which puts the
      // raw key on screen instead of throwing; in English, S("no.such") returns "no.such". The key
      // must not be null, because Dictionary lookups throw ArgumentNullException for it. Matching
      // uses the dictionary's default ordinal comparer, so case must agree: "B.next" misses.
      string s = T.TryGetValue(key, out pair) ? pair[Az ? 0 : 1] : key;
      // Formatting happens only when arguments are given, so a template called without them comes
      // back with its braces intact: S("w.version") returns "Version {0}". With arguments,
      // String.Format fills the placeholders, using the current culture for numbers. Extra
      // arguments are ignored, and a placeholder index beyond the arguments given raises
      // FormatException. For example, in English S("m.folder", @"C:\Games") yields "Folder:
      // C:\Games". S("p.fail", "x") yields "Did not work: x".
      return args.Length > 0 ? String.Format(s, args) : s;
    }

    /// <summary>
    /// Maps each key to its Azerbaijani and English wording. The prefixes group step names,
    /// buttons, welcome text, existing-install text, folder checks, summary, file names, progress,
    /// done, removal and error texts. Both strings of a pair get the same args, so they must use
    /// the same placeholder numbers, as c.shvOld does with {0} and {1}. A literal brace in a
    /// template formatted with arguments must be doubled. A repeated key makes the initializer's
    /// Add throw during type initialization, and every later use of L then fails with
    /// TypeInitializationException.
    /// </summary>
    private static readonly Dictionary<string, string[]> T = new Dictionary<string, string[]> {
      {"title",               new string[]{ "Evleria · GTA V Legacy quraşdırıcısı", "Evleria · GTA V Legacy installer"} },
      {"alreadyRunning",      new string[]{ "Quraşdırıcı artıq açıqdır.", "The installer is already open."} },

      {"st.welcome",          new string[]{ "Başlanğıc", "Welcome"} },
      {"st.folder",           new string[]{ "Oyun qovluğu", "Game folder"} },
      {"st.summary",          new string[]{ "Xülasə", "Summary"} },
      {"st.progress",         new string[]{ "Quraşdırma", "Installing"} },
      {"st.done",             new string[]{ "Hazır", "Done"} },

      {"b.next",              new string[]{ "Davam et", "Continue"} },
      {"b.back",              new string[]{ "Geri", "Back"} },
      {"b.close",             new string[]{ "Bağla", "Close"} },
      {"b.finish",            new string[]{ "Bitir", "Finish"} },
      {"b.browse",            new string[]{ "Başqa qovluq…", "Other folder…"} },
      {"b.install",           new string[]{ "Quraşdır", "Install"} },
      {"b.update",            new string[]{ "Yenilə", "Update"} },
      {"b.repair",            new string[]{ "Təmir et", "Repair"} },
      {"b.remove",            new string[]{ "Modu sil", "Remove the mod"} },
      {"b.retry",             new string[]{ "Yenidən cəhd et", "Try again"} },
      {"b.recheck",           new string[]{ "Yenidən yoxla", "Check again"} },
      {"b.fix",               new string[]{ "Çatmayanları quraşdır", "Install what is missing"} },
      {"b.zip",               new string[]{ "Script Hook V zip-i seç…", "Choose the Script Hook V zip…"} },

      {"w.title",             new string[]{ "Evleria GTA V Legacy", "Evleria GTA V Legacy"} },
      {"w.version",           new string[]{ "Versiya {0}", "Version {0}"} },
      {"w.lead",              new string[]{ "TikTok LIVE hədiyyələrinizi GTA V-yə bağlayır. Evleria açıq olanda oyun hədiyyələrə özü cavab verir.",
                                            "Connects your TikTok LIVE gifts to GTA V. While Evleria is open, the game answers gifts by itself."} },
      {"w.a1",                new string[]{ "Win sayğacı ekranda görünür", "The Win counter shows on screen"} },
      {"w.a1d",               new string[]{ "Hədiyyələr sayğacı artırır və ya azaldır.", "Gifts raise or lower the counter."} },
      {"w.a2",                new string[]{ "Oyun rejimləri və effektlər", "Game modes and effects"} },
      {"w.a2d",               new string[]{ "Chaos və KOTH Evleria-dan idarə olunur.", "Chaos and KOTH are run from Evleria."} },
      {"w.a3",                new string[]{ "İstənilən vaxt silinə bilər", "Can be removed at any time"} },
      {"w.a3d",               new string[]{ "Əvəz olunan faylların ehtiyatı saxlanır, başqa modlara toxunulmur.",
                                            "Replaced files are backed up and other mods are not touched."} },
      {"unsigned",            new string[]{ "Bu proqram rəqəmsal imzalı deyil, Windows xəbərdarlıq göstərə bilər.",
                                            "This program is not digitally signed, so Windows may show a warning."} },
      {"rec.done",            new string[]{ "Əvvəlki əməliyyat yarımçıq qalmışdı, fayllar əvvəlki halına qaytarıldı.",
                                            "The last run did not finish, so the files were put back as they were."} },

      {"m.title",             new string[]{ "Mod artıq quraşdırılıb", "The mod is already installed"} },
      {"m.version",           new string[]{ "Quraşdırılmış versiya: {0}", "Installed version: {0}"} },
      {"m.unknownVersion",    new string[]{ "naməlum", "unknown"} },
      {"m.folder",            new string[]{ "Qovluq: {0}", "Folder: {0}"} },
      {"m.noManifest",        new string[]{ "Bu quraşdırmanın tam siyahısı yoxdur. Yalnız Evleria-a aid olduğu sübut edilən fayllarla işləyəcək.",
                                            "This install has no full list. Only files proven to be Evleria's will be handled."} },
      {"m.updateD",           new string[]{ "Modu {0} versiyasına keçirir. Ayarlarınız və Win sayınız qalır.",
                                            "Moves the mod to version {0}. Your settings and Win count stay."} },
      {"m.repairD",           new string[]{ "Eyni versiyanın fayllarını yenidən yazır. Bir şey işləmirsə istifadə edin.",
                                            "Writes the same version's files again. Use it if something does not work."} },
      {"m.newerD",            new string[]{ "Quraşdırılan versiya bu quraşdırıcıdan yenidir. Davam etsəniz {0} versiyası yazılacaq.",
                                            "The installed version is newer than this installer. If you go on, version {0} is written."} },
      {"m.removeD",           new string[]{ "Əvvəl nə silinəcəyini göstərir, sonra təsdiq istəyir.", "First shows what goes, then asks you to confirm."} },

      {"f.title",             new string[]{ "Oyun qovluğunu seçin", "Choose the game folder"} },
      {"f.lead",              new string[]{ "GTA V Legacy-nin quraşdırıldığı qovluq.", "The folder where GTA V Legacy is installed."} },
      {"f.found0",            new string[]{ "Qovluq avtomatik tapılmadı. \"Başqa qovluq\" ilə GTA5.exe olan qovluğu seçin.",
                                            "No folder was found automatically. Use \"Other folder\" to choose the one with GTA5.exe."} },
      {"f.found1",            new string[]{ "Qovluq avtomatik tapıldı.", "The folder was found automatically."} },
      {"f.foundN",            new string[]{ "{0} qovluq tapıldı, birini seçin.", "{0} folders were found, choose one."} },
      {"f.checks",            new string[]{ "Yoxlama", "Checks"} },

      {"c.game",              new string[]{ "GTA V Legacy tapıldı", "GTA V Legacy found"} },
      {"c.noGame",            new string[]{ "Bu qovluqda GTA V Legacy yoxdur", "GTA V Legacy is not in this folder"} },
      {"c.enhanced",          new string[]{ "Bu GTA V Enhanced-dir, yalnız Legacy dəstəklənir",
                                            "This is GTA V Enhanced, only Legacy is supported"} },
      {"c.closed",            new string[]{ "Oyun bağlıdır", "The game is closed"} },
      {"c.open",              new string[]{ "Oyun açıqdır, bağlayın", "The game is open, please close it"} },
      {"c.evleria",           new string[]{ "Evleria açıqdır", "Evleria is open"} },
      {"c.noEvleria",         new string[]{ "Evleria açıq deyil, əvvəl onu açın", "Evleria is not open, please open it first"} },
      {"c.shv",               new string[]{ "Script Hook V", "Script Hook V"} },
      {"c.shvOld",            new string[]{ "Script Hook V köhnədir ({0}), oyun isə {1} versiyasıdır. Yenisini dev-c.com/gtav/scripthookv saytından quraşdırın (GTA təzə yenilənibsə, yeni Script Hook V çıxana qədər gözləmək lazım ola bilər)",
                                            "Script Hook V is too old ({0}) for the game ({1}). Install the new one from dev-c.com/gtav/scripthookv (right after a GTA update you may have to wait until a new Script Hook V is out)"} },
      {"c.asi",               new string[]{ "ASI loader", "ASI loader"} },
      {"c.shvdn",             new string[]{ "ScriptHookVDotNet 3.6 və ya yenisi", "ScriptHookVDotNet 3.6 or newer"} },
      {"c.shvdnOld",          new string[]{ "ScriptHookVDotNet köhnədir ({0}), 3.6 lazımdır", "ScriptHookVDotNet is too old ({0}), 3.6 is needed"} },

      {"elsewhere",           new string[]{ "Mod artıq başqa qovluqdadır: {0}. Əvvəl oradan silin.",
                                            "The mod is already in another folder: {0}. Remove it there first."} },
      {"missing",             new string[]{ "Çatmayanları aşağıdakı düymə ilə quraşdır: ScriptHookVDotNet-i installer özü yükləyir, Script Hook V üçün rəsmi səhifə açılır.",
                                            "Install what is missing with the button below: the installer downloads ScriptHookVDotNet itself, and opens the official page for Script Hook V."} },

      {"s.title",             new string[]{ "Quraşdırmadan əvvəl", "Before installing"} },
      {"s.titleUpdate",       new string[]{ "Yeniləmədən əvvəl", "Before updating"} },
      {"s.titleRepair",       new string[]{ "Təmirdən əvvəl", "Before repairing"} },
      {"s.add",               new string[]{ "Əlavə olunacaq", "Will be added"} },
      {"s.replace",           new string[]{ "Əvəz olunacaq (əvvəlcə ehtiyat çıxarılır)", "Will be replaced (backed up first)"} },
      {"s.update",            new string[]{ "Yenilənəcək", "Will be updated"} },
      {"s.keep",              new string[]{ "Toxunulmayacaq", "Will not be touched"} },
      {"s.keepD",             new string[]{ "GTA V faylları, save-lər, başqa modlar, Script Hook V, ScriptHookVDotNet və Chaos Mod seçimləriniz.",
                                            "GTA V's files, saves, other mods, Script Hook V, ScriptHookVDotNet and your Chaos Mod choices."} },
      {"s.pair",              new string[]{ "Növbəti addımda Evleria panelində bir kodu təsdiqləyəcəksiniz.",
                                            "Next you will approve a code in the Evleria panel."} },
      {"s.menyoo",            new string[]{ "Menyoo-da yalnız Race Boost on Horn ayarı açılacaq.",
                                            "In Menyoo, only the Race Boost on Horn setting is turned on."} },

      {"n.dll",               new string[]{ "Evleria modu", "The Evleria mod"} },
      {"n.logo",              new string[]{ "Evleria loqosu", "The Evleria logo"} },
      {"n.ini",               new string[]{ "Evleria-a bağlantı ayarı", "The connection to Evleria"} },
      {"n.token",             new string[]{ "Chaos Mod-a bağlantı açarı", "The key for the link to Chaos Mod"} },
      {"n.asi",               new string[]{ "Evleria üçün Chaos Mod faylı", "The Chaos Mod file for Evleria"} },
      {"n.log",               new string[]{ "Modun jurnalı", "The mod's log"} },
      {"n.list",              new string[]{ "Evleria-un fayl siyahısı", "Evleria's list of files"} },

      {"p.title",             new string[]{ "Quraşdırılır", "Installing"} },
      {"p.titleFail",         new string[]{ "Alınmadı", "That did not work"} },
      {"p.check",             new string[]{ "Qovluq və oyun yoxlanır", "Checking the folder and the game"} },
      {"p.approve",           new string[]{ "Evleria-da təsdiq", "Approval in Evleria"} },
      {"p.working",           new string[]{ "Quraşdırılır… ScriptHookVDotNet öz GitHub səhifəsindən yüklənir.", "Installing… ScriptHookVDotNet is downloaded from its own GitHub page."} },
      {"p.shvWait",           new string[]{ "Script Hook V-nin müəllifi onun başqası tərəfindən paylanmasına icazə vermir, ona görə onu özün yükləyirsən: açılan rəsmi səhifədə \"Download\" düyməsini bas. Zip yüklənən kimi installer onu Yükləmələr qovluğunda özü tapıb quraşdıracaq.",
                                            "Script Hook V's author does not allow others to hand it out, so you download it yourself: press \"Download\" on the official page that opened. As soon as the zip is in your Downloads folder, the installer finds and installs it by itself."} },
      {"p.done",              new string[]{ "Hazırdır: çatmayanlar quraşdırıldı.", "Done: what was missing is installed."} },
      {"p.fail",              new string[]{ "Alınmadı: {0}", "Did not work: {0}"} },
      {"p.bad",               new string[]{ "Yüklənən fayl gözlənilən deyil ({0}). Yenidən cəhd et.", "The downloaded file is not the expected one ({0}). Try again."} },
      {"p.net",               new string[]{ "Yükləmək olmadı. İnterneti yoxla və yenidən cəhd et.", "Could not download. Check the internet and try again."} },
      {"p.backup",            new string[]{ "Ehtiyat nüsxə", "Backup"} },
      {"p.files",             new string[]{ "Fayllar yazılır", "Writing the files"} },
      {"p.finish",            new string[]{ "Tamamlanır", "Finishing"} },
      {"p.code",              new string[]{ "Evleria panelində Oyunlar → GTA V səhifəsini açın və bu kodu təsdiqləyin:",
                                            "Open Games → GTA V in the Evleria panel and approve this code:"} },
      {"p.undone",            new string[]{ "Fayllar əvvəlki halına qaytarıldı.", "The files were put back as they were."} },

      {"d.title",             new string[]{ "Quraşdırıldı", "Installed"} },
      {"d.titleUpdate",       new string[]{ "Yeniləndi", "Updated"} },
      {"d.titleRepair",       new string[]{ "Təmir olundu", "Repaired"} },
      {"d.version",           new string[]{ "Quraşdırılan versiya: {0}", "Installed version: {0}"} },
      {"d.next",              new string[]{ "Növbəti addım", "Next step"} },
      {"d.nextD",             new string[]{ "GTA V Legacy-ni açın və Story Mode-a girin. Evleria açıq olsun, ekranın yuxarısında WINS görünəcək.",
                                            "Open GTA V Legacy and enter Story Mode. Keep Evleria open, and WINS shows at the top of the screen."} },

      {"r.title",             new string[]{ "Modu silmək", "Removing the mod"} },
      {"r.lead",              new string[]{ "Aşağıdakılara baxın və təsdiq edin.", "Look through this and confirm."} },
      {"r.remove",            new string[]{ "Silinəcək", "Will be deleted"} },
      {"r.restore",           new string[]{ "Əvvəlki fayl geri qaytarılacaq", "The earlier file comes back"} },
      {"r.changed",           new string[]{ "Sonradan dəyişib, toxunulmayacaq", "Changed since, will be left alone"} },
      {"r.noBackup",          new string[]{ "Əvvəlki faylın ehtiyatı tapılmadı, ona görə qalacaq", "The earlier file's backup was not found, so this stays"} },
      {"r.stay",              new string[]{ "Qalacaq", "Will stay"} },
      {"r.stayD",             new string[]{ "GTA V faylları, save-lər, başqa modlar. Evleria profilləri, ayarları və statistikası.",
                                            "GTA V's files, saves, other mods. Evleria profiles, settings and statistics."} },
      {"r.shared",            new string[]{ "Ortaq komponentlər: {0}", "Shared components: {0}"} },
      {"r.menyoo",            new string[]{ "Menyoo-da Race Boost on Horn əvvəlki kimi söndürüləcək.",
                                            "Race Boost on Horn in Menyoo is turned off again as it was."} },
      {"r.noManifest",        new string[]{ "Köhnə quraşdırmanın siyahısı yoxdur: yalnız Evleria-a aid olduğu sübut edilən fayllar silinir, əvəz olunmuş faylları geri qaytarmaq mümkün deyil.",
                                            "The old install has no list: only files proven to be Evleria's are deleted, and replaced files cannot be brought back."} },
      {"r.asiKept",           new string[]{ "ChaosMod.asi qalır: onun Evleria-a aid olduğu sübut edilmir.",
                                            "ChaosMod.asi stays: it cannot be proven to be Evleria's."} },
      {"r.gone",              new string[]{ "Oyun qovluğu artıq yoxdur, yalnız Evleria-un qeydi silinəcək.",
                                            "The game folder is gone, so only Evleria's record is removed."} },
      {"r.nothing",           new string[]{ "Silinəcək Evleria faylı tapılmadı.", "No Evleria file to delete was found."} },
      {"r.doneTitle",         new string[]{ "Mod silindi", "The mod was removed"} },
      {"r.removed",           new string[]{ "Silindi", "Deleted"} },
      {"r.restored",          new string[]{ "Geri qaytarıldı", "Brought back"} },
      {"r.left",              new string[]{ "Toxunulmadı", "Left alone"} },
      {"r.unpairFail",        new string[]{ "Evleria açıq deyildi. Paneldə mod hələ qurulmuş kimi görünə bilər, oyun faylları isə silinib.",
                                            "Evleria was not open. The panel may still show the mod as installed, but its files are gone."} },
      {"r.dataKept",          new string[]{ "Evleria profilləri, ayarları və statistikası silinmədi.",
                                            "Evleria profiles, settings and statistics were not deleted."} },

      {"e.running",           new string[]{ "GTA V və ya onun launcher-i açıqdır. Oyunu özünüz bağlayın, sonra yenidən cəhd edin.",
                                            "GTA V or its launcher is open. Please close the game yourself, then try again."} },
      {"e.noEvleria",         new string[]{ "Evleria açıq deyil. Evleria-u açın, sonra yenidən cəhd edin.",
                                            "Evleria is not open. Open Evleria, then try again."} },
      {"e.expired",           new string[]{ "Kod təsdiqlənmədi və ya rədd edildi. Heç nə dəyişmədi.",
                                            "The code was not approved, or was rejected. Nothing was changed."} },
      {"e.backup",            new string[]{ "Ehtiyat nüsxə və ya siyahı yazıla bilmədi, ona görə heç bir fayl əvəz olunmadı.",
                                            "The backup or the list could not be written, so no file was replaced."} },
      {"e.write",             new string[]{ "Bu qovluğa yazmaq olmur. Oyun və ya başqa proqram faylı tutmuş ola bilər.",
                                            "This folder cannot be written to. The game or another program may be holding a file."} },
      {"e.link",              new string[]{ "Bu qovluqda başqa yerə aparan keçid var, təhlükəsizlik üçün dayandırıldı: {0}",
                                            "This folder has a link leading elsewhere, so this was stopped for safety: {0}"} },
      {"e.pairs",             new string[]{ "Evleria-da çox təsdiq kodu gözləyir. Bir neçə dəqiqə sonra yenidən cəhd edin.",
                                            "Too many codes are waiting in Evleria. Try again in a few minutes."} },
      {"e.fork",              new string[]{ "Chaos Mod faylının yoxlaması alınmadı, heç nə dəyişmədi. Quraşdırıcını yenidən yükləyin.",
                                            "The Chaos Mod file did not pass its check, nothing was changed. Please get the installer again."} },
      {"e.other",             new string[]{ "Gözlənilməz xəta: {0}", "An unexpected error: {0}"} },
      {"e.notInstalled",      new string[]{ "Bu kompüterdə Evleria quraşdırması tapılmadı.", "No Evleria install was found on this computer."} },

      {"state",               new string[]{ "Evleria: bağlantı təsdiqlənib. Oyun: {0}. Win: {1}/{2}.",
                                            "Evleria: connection approved. Game: {0}. Win: {1}/{2}."} },
      {"state.online",        new string[]{ "qoşulub", "connected"} },
      {"state.offline",       new string[]{ "bağlıdır, GTA V açılanda qoşulacaq", "closed, connects when GTA V starts"} },

      {"m.menyooOn",          new string[]{ "Menyoo: Race Boost on Horn açıldı (yalnız bu ayar, ehtiyat çıxarılıb).",
                                            "Menyoo: Race Boost on Horn was turned on (this setting only, backed up)."} },
      {"m.menyooAlready",     new string[]{ "Menyoo: Race Boost on Horn artıq açıqdır.",
                                            "Menyoo: Race Boost on Horn was already on."} },
      {"m.menyooNone",        new string[]{ "Menyoo tapılmadı, onun ayarı dəyişmədi.",
                                            "Menyoo was not found, its setting was not changed."} },
      {"m.menyooUnknown",     new string[]{ "Menyoo-nun bu versiyasında ayar təsdiqlənmədi, fayl dəyişmədi.",
                                            "This Menyoo version did not confirm the setting, its file was not changed."} }
    };
  }
}
