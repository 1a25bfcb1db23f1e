using System;
using System.IO;

namespace Evleria.Gta5Installer {
  // The engine without a window. Every line it prints starts with a fixed word, so a script can
  // read it; failures are "ERROR <code>" as Program.Main reports them.
  internal static class Cli {
    public static int Run(Options o) {
      var engine = new Engine(o);
      if (engine.Recover()) Console.WriteLine("RECOVERED");
      try {
        switch (o.Cli) {
        case "install":
          if (o.Dir == null) break;
          engine.Step = (k, st) => Console.WriteLine("STEP " + k + " " + st);
          engine.ShowCode = c => Console.WriteLine("CODE " + c);
          engine.Install(o.Dir, () => false);
          if (engine.MenyooNote != "") Console.WriteLine(engine.MenyooNote);
          Console.WriteLine("OK");
          return 0;
        case "remove":
          RemoveResult r = engine.Uninstall(o.Dir);
          foreach (string s in r.Removed) Console.WriteLine("REMOVED " + s);
          foreach (string s in r.Restored) Console.WriteLine("RESTORED " + s);
          foreach (string s in r.Kept) Console.WriteLine("KEPT " + s);
          if (r.UnpairFailed) Console.WriteLine("UNPAIRFAILED");
          Console.WriteLine("OK");
          return 0;
        case "status":
          Console.WriteLine(engine.Status(o.Dir));
          return 0;
        case "shv":
          if (o.Dir == null || o.Zip == null) break;
          // The same backup folder as the window's "Install what is missing".
          Prereqs.InstallShv(o.Zip, o.Dir, Path.Combine(o.State, "prereq-backups"));
          Console.WriteLine("OK");
          return 0;
        }
      } catch (InstallError e) {
        Console.WriteLine("ERROR " + e.Code);
        Console.WriteLine(e.Message);
        return 1;
      }
      Console.WriteLine("ERROR usage");
      return 2;
    }
  }
}
