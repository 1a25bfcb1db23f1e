// Stand-in for Evleria's local service: the desktop app whose panel approves the installer's pairing
// code. It answers the calls the installer makes, keeps its state in memory, and stands in for the
// panel on the console: each waiting code is printed as "WAITING <code> <gameDir>", and
// "approve <code>" or "reject <code>" on standard input decides it.
// Usage: mono EvleriaService.exe [port]   (listens on 127.0.0.1, port 3000 by default)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Evleria.ServiceStandIn {
  class Pair { public string Id, Secret, Code, GameDir, State = "pending", Token; public DateTime Started = DateTime.UtcNow; }

  static class Service {
    const int MaxWaiting = 3;
    static readonly object gate = new object();
    static readonly Dictionary<string, Pair> pairs = new Dictionary<string, Pair>();
    // token -> game folder of a completed install
    static readonly Dictionary<string, string> installs = new Dictionary<string, string>();
    static readonly JavaScriptSerializer json = new JavaScriptSerializer();
    static readonly RandomNumberGenerator rng = RandomNumberGenerator.Create();
    static int wins = 0, target = 10;

    static int Main(string[] args) {
      int port = args.Length > 0 ? int.Parse(args[0]) : 3000;
      var http = new HttpListener();
      http.Prefixes.Add("http://127.0.0.1:" + port + "/");
      http.Start();
      Console.WriteLine("LISTENING http://127.0.0.1:" + port);
      new System.Threading.Thread(Panel) { IsBackground = true }.Start();
      while (true) {
        HttpListenerContext c = http.GetContext();
        try { Handle(c); } catch (Exception e) { Console.WriteLine("FAILED " + e.Message); }
        finally { c.Response.Close(); }
      }
    }

    static void Panel() {
      string line;
      while ((line = Console.ReadLine()) != null) {
        string[] w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (w.Length != 2 || (w[0] != "approve" && w[0] != "reject")) { Console.WriteLine("USAGE approve|reject <code>"); continue; }
        string code = w[1].Replace(" ", "");
        lock (gate) {
          Pair p = pairs.Values.FirstOrDefault(x => x.Code == code && x.State == "pending");
          if (p == null) { Console.WriteLine("NOCODE " + code); continue; }
          if (w[0] == "approve") { p.State = "approved"; p.Token = Hex(32); } else p.State = "rejected";
          Console.WriteLine(p.State.ToUpperInvariant() + " " + code);
        }
      }
    }

    static string Hex(int bytes) {
      var b = new byte[bytes];
      rng.GetBytes(b);
      return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
    }

    static void Reply(HttpListenerContext c, int status, object body) {
      byte[] data = Encoding.UTF8.GetBytes(json.Serialize(body));
      c.Response.StatusCode = status;
      c.Response.ContentType = "application/json";
      c.Response.OutputStream.Write(data, 0, data.Length);
    }

    static void Error(HttpListenerContext c, int status, string code) {
      Reply(c, status, new Dictionary<string, object> { { "code", code } });
    }

    static string Str(Dictionary<string, object> b, string k) {
      object v;
      return b.TryGetValue(k, out v) ? Convert.ToString(v) : null;
    }

    static void Handle(HttpListenerContext c) {
      string path = c.Request.Url.AbsolutePath;
      if (c.Request.HttpMethod == "GET" && path == "/api/health") { Reply(c, 200, new { ok = true }); return; }
      if (c.Request.HttpMethod != "POST") { Error(c, 404, "notFound"); return; }
      Dictionary<string, object> b;
      using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) {
        string text = r.ReadToEnd();
        try { b = (text.Length == 0 ? null : json.Deserialize<Dictionary<string, object>>(text)) ?? new Dictionary<string, object>(); }
        catch (ArgumentException) { Error(c, 400, "badJson"); return; }
      }
      string token = c.Request.Headers["X-Evleria-Token"];
      lock (gate) {
        Pair p = null;
        string id = Str(b, "pairId");
        // Every pairing call but start names a pairing and proves it with its secret.
        if (path.StartsWith("/api/gta/pair/") && path != "/api/gta/pair/start") {
          if (id == null || !pairs.TryGetValue(id, out p)) { Error(c, 404, "unknownPair"); return; }
          if (p.Secret != Str(b, "secret")) { Error(c, 403, "badSecret"); return; }
        }
        switch (path) {
        case "/api/gta/pair/start":
          if (string.IsNullOrEmpty(Str(b, "secret"))) { Error(c, 400, "badRequest"); return; }
          // A code waits five minutes at most, as long as the installer polls.
          if (pairs.Values.Count(x => x.State == "pending" && x.Started > DateTime.UtcNow.AddMinutes(-5)) >= MaxWaiting) { Error(c, 429, "tooManyPairs"); return; }
          // Six digits, unique among the pairings the service knows.
          string code;
          var four = new byte[4];
          do { rng.GetBytes(four); code = (BitConverter.ToUInt32(four, 0) % 900000 + 100000).ToString(); }
          while (pairs.Values.Any(x => x.Code == code));
          p = new Pair { Id = Hex(16), Secret = Str(b, "secret"), Code = code, GameDir = Str(b, "gameDir") };
          pairs[p.Id] = p;
          Console.WriteLine("WAITING " + p.Code + " " + p.GameDir);
          Reply(c, 200, new Dictionary<string, object> { { "pairId", p.Id }, { "code", p.Code } });
          return;
        case "/api/gta/pair/poll":
          if (p.State == "rejected") { pairs.Remove(p.Id); Error(c, 403, "rejected"); return; }
          Reply(c, 200, p.State == "approved"
            ? new Dictionary<string, object> { { "state", "approved" }, { "token", p.Token } }
            : new Dictionary<string, object> { { "state", "pending" } });
          return;
        case "/api/gta/pair/cancel":
          pairs.Remove(p.Id);
          Console.WriteLine("CANCELLED " + p.Code);
          Reply(c, 200, new { ok = true });
          return;
        case "/api/gta/pair/complete":
          if (p.State != "approved") { Error(c, 409, "notApproved"); return; }
          pairs.Remove(p.Id);
          installs[p.Token] = Str(b, "gameDir");
          Console.WriteLine("INSTALLED " + Str(b, "gameDir"));
          Reply(c, 200, new { ok = true });
          return;
        case "/api/gta/bridge/status":
          if (token == null || !installs.ContainsKey(token)) { Error(c, 401, "unknownToken"); return; }
          // No game runs the bridge here, so it is never online.
          Reply(c, 200, new Dictionary<string, object> { { "online", false }, { "wins", wins }, { "target", target } });
          return;
        case "/api/gta/bridge/unpair":
          string dir;
          if (token == null || !installs.TryGetValue(token, out dir)) { Error(c, 401, "unknownToken"); return; }
          installs.Remove(token);
          Console.WriteLine("UNPAIRED " + dir);
          Reply(c, 200, new { ok = true });
          return;
        }
        Error(c, 404, "notFound");
      }
    }
  }
}
