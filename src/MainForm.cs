/*
 * A step-by-step wizard window that installs, updates, repairs or removes mod files in a game
 * folder, and checks the folder's prerequisites along the way. Every page is rebuilt from scratch:
 * Page clears the content panel and resets the footer buttons, then a Show method lays out labels
 * and cards from top to bottom with AddText, Row, OpenCard and CloseCard, which share the host and
 * y cursor. Installs, removals and prerequisite installs run on background threads and report back
 * through BeginInvoke. The volatile working, filesStage and closing flags link those threads to
 * the close handler and to the 2-second watch timer, which re-runs the current page's onWatch.
 * Start chooses the first page, and Shots renders each page off screen into PNG files.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Evleria.Gta5Installer {
  class MainForm : Form {
    /// <summary>
    /// W and H are the client size in 96-DPI units, and Side is the page's left and right margin;
    /// every coordinate passes through Px before use. For example, at 144 DPI scale is 1.5, so the
    /// window becomes 1320 by 960 pixels and the margin 60.
    /// </summary>
    const int W = 880, H = 640, Side = 40;
    readonly Options opt;
    readonly Engine engine;
    /// <summary>
    /// Ratio of the screen's horizontal DPI to 96, read once in the constructor and used by Px.
    /// </summary>
    readonly float scale;

    readonly Font fTitle, fHead, fBody, fSmall, fStrong, fCode;

    readonly Panel head = new Panel();
    readonly Panel footer = new Panel();
    readonly Panel content = new Panel();
    readonly FlatButton primary = new FlatButton();
    readonly FlatButton secondary = new FlatButton();
    readonly FlatButton back = new FlatButton();
    readonly Label footNote = new Label();
    readonly Image logo;

    /// <summary>
    /// Set by the FormClosing handler and read by worker threads, hence volatile. Workers drop
    /// their results when it is set, and the install loop's cancel callback returns it.
    /// </summary>
    volatile bool closing = false;
    /// <summary>
    /// True while any background job runs; timer ticks skip onWatch and the fix buttons stay
    /// disabled until it clears.
    /// </summary>
    volatile bool working = false;
    /// <summary>
    /// Key of the current page; PaintHead looks it up in StepKeys, so pages such as "manage" or
    /// "remove" draw no step tracker.
    /// </summary>
    string step = "welcome";
    string dir;
    /// <summary>
    /// Selects the titles and button texts on the summary and done pages; ShowWelcome resets it to
    /// "install" and ShowManage sets "repair" or "update".
    /// </summary>
    string mode = "install";
    /// <summary>
    /// Shown once as a warning banner by the next Page call, which then clears it.
    /// </summary>
    string notice;
    InstalledInfo inst;
    /// <summary>
    /// Candidate game folders in display order; opt.Dir and folders chosen through Browse are put
    /// at the front when not already listed, compared without case.
    /// </summary>
    List<string> found = new List<string>();
    /// <summary>
    /// Callback of the current page, run by the timer every 2 seconds when no job is running.
    /// </summary>
    Action onWatch;
    /// <summary>
    /// Status text of the last prerequisite job; prereqBad marks it as a failure so DrawChecks
    /// colors it as an error.
    /// </summary>
    string prereqNote;
    bool prereqBad;
    /// <summary>
    /// Waiting window opened by FixMissing: until waitShvUntil, DrawChecks looks for a zip
    /// downloaded since one minute before waitShvSince.
    /// </summary>
    DateTime waitShvSince = DateTime.MinValue;
    DateTime waitShvUntil = DateTime.MinValue;

    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();

    /// <summary>
    /// Called before any form is created, as Shots does, so DPI is read in real pixels; any
    /// exception from the call is swallowed.
    /// </summary>
    public static void SharpOnHighDpi() {
      try { SetProcessDPIAware(); } catch {}
    }

    /// <summary>
    /// Converts a 96-DPI length to device pixels with rounding. At 120 DPI scale is 1.25, so Px(40)
    /// is 50 and Px(116) is 145.
    /// </summary>
    int Px(int n) { return (int)Math.Round(n * scale); }

    public MainForm(Options o) {
      opt = o;
      engine = new Engine(o);
      // A Graphics for the whole screen (window handle zero) is used only to read DpiX and is
      // disposed at once.
      using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) {
        scale = g.DpiX / 96f;
      }
      Text = L.S("title");
      // Размер задаётся в ПИКСЕЛЯХ устройства: при DPI 120 раскладка иначе становится на 25 % шире окна.
      AutoScaleMode = AutoScaleMode.None;
      ClientSize = new Size(Px(W), Px(H));
      FormBorderStyle = FormBorderStyle.FixedSingle;
      MaximizeBox = false;
      StartPosition = FormStartPosition.CenterScreen;
      BackColor = Theme.Bg; ForeColor = Theme.Text;
      DoubleBuffered = true;
      // Fonts are sized in points, which already scale with DPI, so only pixel positions go
      // through Px.
      fTitle = new Font("Segoe UI Semibold", 20f);
      fHead = new Font("Segoe UI Semibold", 11f);
      fBody = new Font("Segoe UI", 10f);
      fSmall = new Font("Segoe UI", 9f);
      fStrong = new Font("Segoe UI Semibold", 10f);
      fCode = new Font("Segoe UI Semibold", 32f);
      Font = fBody;
      // On failure the form keeps the default icon.
      try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
      try {
        // Any failure reading the embedded logo leaves logo null, and PaintHead then skips drawing
        // it.
        using (Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("EvleriaLogo.png")) {
          // A copy, because an image read from a stream needs that stream for as long as it lives.
          using (Image i = Image.FromStream(s)) logo = new Bitmap(i);
        }
      } catch { logo = null; }

      // The three bands stack without a gap: header 116, content 452 and footer 72 add up to H,
      // which is 640.
      head.SetBounds(0, 0, Px(W), Px(116));
      head.BackColor = Theme.Sunken;
      head.Paint += PaintHead;
      EnableDouble(head);
      footer.SetBounds(0, Px(568), Px(W), Px(72));
      footer.BackColor = Theme.Sunken;
      footer.Paint += delegate(object s, PaintEventArgs e) {
        using (Pen p = new Pen(Theme.Border)) e.Graphics.DrawLine(p, 0, 0, footer.Width, 0);
      };
      content.SetBounds(0, Px(116), Px(W), Px(452));
      content.BackColor = Theme.Bg;
      content.AutoScroll = true;
      EnableDouble(content);
      Controls.Add(content);
      Controls.Add(head);
      Controls.Add(footer);
      // Footer row at scale 1: back spans 28 to 138, footNote 150 to 520, secondary 520 to 670 and
      // primary 682 to 852, leaving a 28-pixel right margin like the left one.
      int fy = Px(16); int fh = Px(40);
      back.SetBounds(Px(28), fy, Px(110), fh);
      secondary.SetBounds(Px(520), fy, Px(150), fh);
      primary.SetBounds(Px(682), fy, Px(170), fh);
      primary.Look = FlatButton.Kind.Primary;
      footNote.SetBounds(Px(150), fy, Px(370), fh);
      footNote.ForeColor = Theme.Text3; footNote.Font = fSmall;
      footNote.BackColor = Theme.Sunken; footNote.TextAlign = ContentAlignment.MiddleLeft;
      footer.Controls.Add(back); footer.Controls.Add(secondary); footer.Controls.Add(primary);
      footer.Controls.Add(footNote);
      // Ticks are skipped while a job runs, so page callbacks never redraw during work that
      // changes the folder.
      watch.Interval = 2000;
      watch.Tick += delegate { if (onWatch != null && !working) onWatch(); };
      FormClosing += delegate(object s, FormClosingEventArgs e) {
        // Closing is refused while a removal or a prerequisite install runs, and while an install
        // is in the backup, files or finish steps. Before those steps, closing just sets the flag,
        // and the install loop polls it through the cancel callback.
        if (working && (step != "progress" || filesStage)) { e.Cancel = true; return; }
        closing = true;
      };
      // Start runs only once the form is loading, so its pages are built into a window that
      // already exists.
      Load += delegate { Start(); };
    }

    /// <summary>
    /// DoubleBuffered is a protected property of Control, so it is set through reflection on plain
    /// panels to cut flicker when the header and content repaint.
    /// </summary>
    static void EnableDouble(Control c) {
      typeof(Control).GetProperty("DoubleBuffered",
        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
        .SetValue(c, true, null);
    }

    /// <summary>
    /// A Windows Forms timer raises Tick on the UI thread, so onWatch callbacks may touch controls
    /// directly.
    /// </summary>
    readonly System.Windows.Forms.Timer watch = new System.Windows.Forms.Timer();
    /// <summary>
    /// Recovery runs first, and a true result queues a notice banner for the first page; its
    /// exceptions are ignored. Next the folder list is built, and a detected installation decides
    /// between the manage page and the welcome page, with dir set to the installed folder or the
    /// first candidate.
    /// </summary>
    void Start() {
      watch.Start();
      try {
        if (engine.Recover()) notice = L.S("rec.done");
      } catch {}
      found = GameFinder.Find();
      // Paths are compared without case, so a differently cased opt.Dir is not listed twice.
      if (opt.Dir != null && !found.Any(f => string.Equals(f, opt.Dir, StringComparison.OrdinalIgnoreCase))) {
        found.Insert(0, opt.Dir);
      }
      inst = FindInstalled();
      if (inst != null) dir = inst.GameDir;
      else dir = found.FirstOrDefault();
      if (inst != null) ShowManage(); else ShowWelcome();
    }

    /// <summary>
    /// Tries opt.Dir first, then each found folder in list order, and returns the first non-null
    /// result of engine.Detect. Any exception ends the search with null.
    /// </summary>
    InstalledInfo FindInstalled() {
      try {
        InstalledInfo i = engine.Detect(opt.Dir);
        if (i != null) return i;
        foreach (string f in found) { i = engine.Detect(f); if (i != null) return i; }
      } catch {}
      return null;
    }

    /// <summary>
    /// Draws a 3-pixel gradient strip, the logo and name, a version badge anchored to the right
    /// edge, the step tracker and a bottom border line.
    /// </summary>
    void PaintHead(object sender, PaintEventArgs e) {
      Graphics g = e.Graphics;
      g.SmoothingMode = SmoothingMode.AntiAlias;
      g.InterpolationMode = InterpolationMode.HighQualityBicubic;
      using (LinearGradientBrush lb = new LinearGradientBrush(new Rectangle(0,0,head.Width,Px(3)), Theme.Blue, Theme.Violet, 0f))
        g.FillRectangle(lb, 0, 0, head.Width, Px(3));
      if (logo != null) g.DrawImage(logo, Px(28), Px(16), Px(38), Px(38));
      TextRenderer.DrawText(g, "Evleria", fHead, new Point(Px(74), Px(14)), Theme.Text, TextFormatFlags.NoPadding);
      TextRenderer.DrawText(g, "GTA V Legacy", fSmall, new Point(Px(74), Px(36)), Theme.Text2, TextFormatFlags.NoPadding);

      string ver = "v" + Program.Version;
      Size vs = TextRenderer.MeasureText(ver, fSmall);
      // The badge ends Px(28) from the right edge and is the text width plus Px(16) wide. For
      // example, with 40-pixel text at scale 1 in an 880-pixel header, it starts at 796 and is 56
      // wide.
      RectangleF badge = new RectangleF(head.Width - Px(28) - vs.Width - Px(16), Px(22), vs.Width + Px(16), Px(26));
      using (GraphicsPath path = Theme.Round(badge, Px(13))) {
        using (SolidBrush b = new SolidBrush(Color.FromArgb(36, 111, 109, 255)))
          g.FillPath(b, path);
        using (Pen p = new Pen(Color.FromArgb(128, 111, 109, 255))) g.DrawPath(p, path);
      }
      TextRenderer.DrawText(g, ver, fSmall, Rectangle.Round(badge), Theme.BrandText,
        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

      // cur is -1 for pages missing from StepKeys, and then the tracker is left out.
      int cur = Array.IndexOf(StepKeys, step);
      if (cur >= 0) {
        // Each step gets an equal share of the width: (880 - 56) / 5 = 164 pixels at scale 1. The
        // label starts 30 pixels after the dot and is trimmed with an ellipsis to total minus 34.
        int x = Px(28), y = Px(72), total = (head.Width - Px(56)) / StepKeys.Length;
        for (int i = 0; i < StepKeys.Length; i++) {
          // Earlier steps show a check mark in the ok color, the current one is filled in the
          // brand color, and later ones show their number.
          bool on = i == cur, done = i < cur;
          Rectangle d = new Rectangle(x, y, Px(24), Px(24));
          using (SolidBrush b = new SolidBrush(on ? Theme.Brand : done ? Color.FromArgb(40, 61, 220, 151) : Theme.Raised))
            g.FillEllipse(b, d);
          if (!on) using (Pen p = new Pen(done ? Theme.Ok : Theme.BorderStrong)) g.DrawEllipse(p, d);
          TextRenderer.DrawText(g, done ? "\u2713" : (i + 1).ToString(), fSmall, d,
            on ? Color.White : done ? Theme.Ok : Theme.Text3,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
          TextRenderer.DrawText(g, L.S("st." + StepKeys[i]), fSmall, new Rectangle(x + Px(30), y, total - Px(34), Px(24)),
            on ? Theme.Text : done ? Theme.Text2 : Theme.Text3, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
          x += total;
        }
      }
      using (Pen p = new Pen(Theme.Border)) g.DrawLine(p, 0, head.Height - 1, head.Width, head.Height - 1);
    }

    /// <summary>
    /// Every page starts here: step is set, the old controls are disposed, scrolling returns to the
    /// top, the cursor goes to Px(24) on the page, and the header is redrawn for the new step. A
    /// pending notice is shown as the first banner.
    /// </summary>
    void Page(string stepKey) {
      step = stepKey;
      // onWatch and redrawChecks are reset so that neither a timer tick nor a finished job redraws
      // a page that has already been replaced.
      onWatch = null; redrawChecks = null;
      content.SuspendLayout();
      // The list is copied first, because disposing a child removes it from the collection being
      // enumerated.
      foreach (Control c in content.Controls.Cast<Control>().ToArray()) c.Dispose();
      content.Controls.Clear();
      content.AutoScrollPosition = new Point(0, 0);
      content.ResumeLayout();
      host = content; y = Px(24);
      head.Invalidate();
      // All footer buttons are hidden and re-enabled here; a page shows only the buttons it passes
      // to SetButton.
      back.Visible = secondary.Visible = primary.Visible = false;
      back.Enabled = secondary.Enabled = primary.Enabled = true;
      footNote.Text = "";
      // Wiring null drops the previous page's handlers, so a stale action cannot run on the new
      // page.
      Wire(back, null); Wire(secondary, null); Wire(primary, null);
      // DrawRemove switches primary to the Danger look, so every page restores the default looks.
      primary.Look = FlatButton.Kind.Primary;
      secondary.Look = FlatButton.Kind.Ghost;
      if (notice != null) { Banner(notice, Theme.Warn); notice = null; }
    }

    /// <summary>
    /// Holds at most one handler per button. Wire removes the stored handler before adding a new
    /// one, so repeated SetButton calls never stack handlers and a click runs exactly one action.
    /// </summary>
    readonly Dictionary<Button, EventHandler> wired = new Dictionary<Button, EventHandler>();
    void Wire(Button b, Action a) {
      EventHandler old;
      if (wired.TryGetValue(b, out old)) { b.Click -= old; wired.Remove(b); }
      if (a == null) return;
      EventHandler h = delegate { a(); };
      wired[b] = h;
      b.Click += h;
    }

    /// <summary>
    /// Shows the button with its text and action; ShowFolder passes enabled false so Next waits for
    /// DrawChecks to enable it.
    /// </summary>
    void SetButton(FlatButton b, string text, Action a, bool enabled = true) {
      b.Text = text; b.Visible = true; b.Enabled = enabled;
      Wire(b, a);
    }

    // -------- вёрстка --------

    Control host;   // куда идёт кладка: общая страница или карточка
    /// <summary>
    /// Vertical cursor in pixels inside host. Each Add method places its control at y and then
    /// advances it.
    /// </summary>
    int y;

    /// <summary>
    /// Inside a card this is the card width minus Px(Side), with text starting at Px(20); on the
    /// page it is the width between both margins. At scale 1 the page width is 880 - 80 = 800, a
    /// card is 800 wide and its inner text is 760.
    /// </summary>
    int WidthIn { get { return host != content ? host.Width - Px(Side) : Px(W) - Px(Side) * 2; } }
    int LeftIn { get { return host != content ? Px(20) : Px(Side); } }

    /// <summary>
    /// Measures the wrapped height at WidthIn, adds a fixed-size label and moves y by that height
    /// plus 3 plus gapAfter. For example, a 38-pixel text with gap 8 at scale 1 moves y by 49.
    /// NoPrefix and UseMnemonic false make '&amp;' show as written, and title text is placed 5
    /// pixels further left.
    /// </summary>
    Label AddText(string text, Font font, Color color, int gapAfter = 8) {
      int w = WidthIn;
      Size s = TextRenderer.MeasureText(text, font, new Size(w, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
      Label l = new Label { Text = text, Font = font, ForeColor = color, BackColor = host.BackColor,
        UseMnemonic = false };
      l.AutoSize = false;
      l.SetBounds(LeftIn - (font == fTitle ? Px(5) : 0), y, w, s.Height + Px(3));
      host.Controls.Add(l);
      y += s.Height + Px(3) + Px(gapAfter);
      return l;
    }

    /// <summary>
    /// Adds a card across the content width with a 10-pixel placeholder height that CloseCard
    /// replaces. Cards always go straight onto content, and cardTop holds a single value, so each
    /// card must be closed before the next opens.
    /// </summary>
    Card OpenCard(Nullable<Color> edge = null) {
      Card c = new Card();
      if (edge != null) c.Edge = edge.Value;
      c.SetBounds(Px(Side), y, Px(W) - Px(Side) * 2, Px(10));
      content.Controls.Add(c);
      // From here until CloseCard, AddText and Row add to the card, and y counts from the card's
      // top.
      host = c; cardTop = y; y = Px(16);
      return c;
    }
    /// <summary>
    /// Page y at which the open card starts, used by CloseCard to resume the page cursor.
    /// </summary>
    int cardTop;

    /// <summary>
    /// Sets the card height from the inner cursor and moves the page cursor below it. For example,
    /// a card opened at y 100 whose inner y ends at 120 becomes 128 high, and the page continues at
    /// 100 + 128 + 14 = 242.
    /// </summary>
    void CloseCard(int gapAfter = 14) {
      Control c = host;
      c.Height = y + Px(8);
      y = cardTop + c.Height + Px(gapAfter);
      host = content;
    }

    /// <summary>
    /// A single-text card whose text takes the edge color only for Warn and Bad; any other edge
    /// keeps the normal text color.
    /// </summary>
    void Banner(string text, Color edge) {
      OpenCard(edge);
      // The Warn and Bad cases are told apart by comparing Color values, so other edge colors fall
      // through to Theme.Text.
      AddText(text, fBody, edge == Theme.Warn ? Theme.Warn : edge == Theme.Bad ? Theme.Bad : Theme.Text, 4);
      CloseCard();
    }

    /// <summary>
    /// Lays out a sign in a 22-pixel column, the text 30 pixels in from LeftIn and an optional
    /// detail line below it in the small font. Heights are measured with word wrap at the reduced
    /// width, and each row ends with a 5-pixel gap.
    /// </summary>
    void Row(string sign, Color signColor, string text, string detail = null, Nullable<Color> textColor = null) {
      Label s = new Label { Text = sign, Font = fStrong, ForeColor = signColor, BackColor = host.BackColor,
        TextAlign = ContentAlignment.TopCenter, UseMnemonic = false };
      s.SetBounds(LeftIn, y, Px(22), Px(22));
      host.Controls.Add(s);
      int w = WidthIn - Px(30);
      Size ts = TextRenderer.MeasureText(text, fBody, new Size(w, 0), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
      Label t = new Label { Text = text, Font = fBody, ForeColor = textColor ?? Theme.Text, BackColor = host.BackColor,
        UseMnemonic = false };
      t.SetBounds(LeftIn + Px(30), y, w, ts.Height + Px(3));
      host.Controls.Add(t);
      y += ts.Height + Px(4);
      if (detail != null) {
        Size ds = TextRenderer.MeasureText(detail, fSmall, new Size(w, 0),
          TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        Label d = new Label { Text = detail, Font = fSmall, ForeColor = Theme.Text2, BackColor = host.BackColor,
          UseMnemonic = false };
        d.SetBounds(LeftIn + Px(30), y, w, ds.Height + Px(3));
        host.Controls.Add(d);
        y += ds.Height + Px(4);
      }
      y += Px(5);
    }

    /// <summary>
    /// Shortens a path to fit the given width by replacing middle folders with an ellipsis.
    /// ModifyString writes the result into the string's own buffer, so a fresh copy is passed, and
    /// the written text ends at a NUL character, which is cut off. A null path gives an empty
    /// string.
    /// </summary>
    string ShortPath(string path, Font font, int width) {
      string s = string.Copy(path ?? "");
      TextRenderer.MeasureText(s, font, new Size(width, 0),
        TextFormatFlags.PathEllipsis | TextFormatFlags.ModifyString | TextFormatFlags.NoPrefix);
      int cut = s.IndexOf('\0');
      return cut >= 0 ? s.Substring(0, cut) : s;
    }

    /// <summary>
    /// Order of the header tracker; any page key not listed here draws no tracker.
    /// </summary>
    static readonly string[] StepKeys = { "welcome", "folder", "summary", "progress", "done" };

    // -------- экраны --------

    void ShowWelcome() {
      // Next leads to the folder page and the secondary button closes the window. The foot note
      // appears only when Program.HasSignature is false.
      Page("welcome");
      mode = "install";
      AddText(L.S("w.title"), fTitle, Theme.Text, 2);
      AddText(L.S("w.version", Program.Version), fSmall, Theme.BrandText, 10);
      AddText(L.S("w.lead"), fBody, Theme.Text2, 18);
      OpenCard();
      Row("\u2713", Theme.Ok, L.S("w.a1"), L.S("w.a1d"));
      Row("\u2713", Theme.Ok, L.S("w.a2"), L.S("w.a2d"));
      Row("\u2713", Theme.Ok, L.S("w.a3"), L.S("w.a3d"));
      CloseCard();
      if (!Program.HasSignature()) footNote.Text = L.S("unsigned");
      SetButton(primary, L.S("b.next"), ShowFolder);
      SetButton(secondary, L.S("b.close"), Close);
    }

    /// <summary>
    /// Compares the installed version with Program.Version. cmp stays -1 when the installed version
    /// is unknown or either string fails to parse, so that case is offered as an update. Equal
    /// versions give repair mode, and an installed version newer than this one stays in update mode
    /// with its own description. For example, "1.7.3" against "1.8.0" gives -1.
    /// </summary>
    void ShowManage() {
      Page("manage");
      bool known = inst.VersionKnown;
      int cmp = -1;
      Version iv, bv;
      if (known && Version.TryParse(inst.Version, out iv) && Version.TryParse(Program.Version, out bv)) cmp = iv.CompareTo(bv);

      AddText(L.S("m.title"), fTitle, Theme.Text, 10);
      OpenCard();
      Row("\u2713", Theme.Ok, L.S("m.version", known ? inst.Version : L.S("m.unknownVersion")));
      Row("\u2022", Theme.Text3, L.S("m.folder", ShortPath(inst.GameDir, fBody, WidthIn - Px(110))),
        null, Theme.Text2);
      if (!inst.HasManifest) Row("!", Theme.Warn, L.S("m.noManifest"), null, Theme.Warn);
      CloseCard();

      // dir is fixed to the installed folder, and ShowFolder locks both folder pickers while inst
      // is set.
      dir = inst.GameDir;
      string primKey = cmp == 0 ? "b.repair" : "b.update";
      mode = cmp == 0 ? "repair" : "update";
      OpenCard();
      Row("\u21BB", Theme.BrandText, L.S(primKey),
        cmp == 0 ? L.S("m.repairD") : cmp > 0 ? L.S("m.newerD", Program.Version) : L.S("m.updateD", Program.Version));
      Row("\u2715", Theme.Bad, L.S("b.remove"), L.S("m.removeD"));
      CloseCard();

      SetButton(primary, L.S(primKey), ShowFolder);
      SetButton(secondary, L.S("b.remove"), ShowRemove);
      SetButton(back, L.S("b.close"), Close);
    }

    /// <summary>
    /// Shows the chosen folder with a picker and a browse button, then a checks panel that
    /// DrawChecks fills now and on every tick through onWatch. The pick list opens only when
    /// nothing is installed and more than one folder was found, and Next stays disabled until
    /// DrawChecks allows it.
    /// </summary>
    void ShowFolder() {
      Page("folder");
      AddText(L.S("f.title"), fTitle, Theme.Text, 2);
      AddText(L.S("f.lead"), fBody, Theme.Text2, 12);

      bool lockedToFound = inst != null;
      pick = new FlatButton { Field = true, Text = dir ?? "", Font = fBody };
      pick.SetBounds(Px(Side), y, Px(640), Px(36));
      pick.Enabled = !lockedToFound && found.Count > 1;
      pick.Click += delegate { ChooseFolder(); };
      content.Controls.Add(pick);
      FlatButton browse = new FlatButton { Text = L.S("b.browse") };
      browse.SetBounds(Px(690), y, Px(150), Px(36));
      browse.Enabled = !lockedToFound;
      browse.Click += delegate { Browse(); };
      content.Controls.Add(browse);
      y += Px(44);

      if (!lockedToFound)
        AddText(found.Count == 0 ? L.S("f.found0") : found.Count == 1 ? L.S("f.found1") : L.S("f.foundN", found.Count),
          fSmall, Theme.Text3, 12);

      Panel checks = new Panel { BackColor = Theme.Bg };
      // The panel first takes the rest of the visible content height; DrawChecks then sets it to
      // the height of its card.
      checks.SetBounds(0, y, Px(W), content.Height - y);
      content.Controls.Add(checks);

      Action redraw = delegate { DrawChecks(checks); };
      redrawChecks = redraw;
      onWatch = redraw;

      SetButton(back, L.S("b.back"), delegate {
        if (inst != null) ShowManage(); else ShowWelcome();
      });
      SetButton(primary, L.S("b.next"), ShowSummary, false);
      redraw();
    }

    FlatButton pick;
    Action redrawChecks;

    /// <summary>
    /// Changes the target folder and re-runs the checks for it, if the folder page is still the one
    /// showing.
    /// </summary>
    void UseFolder(string path) {
      dir = path; pick.Text = path ?? ""; pick.Invalidate();
      if (redrawChecks != null) redrawChecks();
    }

    void ChooseFolder() {
      // The menu is built on every click from the current found list, and each item captures its
      // own copy of the path.
      ContextMenuStrip menu = new ContextMenuStrip {
        BackColor = Theme.Raised, ForeColor = Theme.Text, ShowImageMargin = false, Font = fBody
      };
      foreach (string f in found) {
        string p = f;
        menu.Items.Add(new ToolStripMenuItem(p, null, delegate { UseFolder(p); }) {
          ForeColor = Theme.Text, BackColor = Theme.Raised
        });
      }
      // Disposed once it has closed and the clicked item has run.
      menu.Closed += delegate { BeginInvoke((Action)menu.Dispose); };
      menu.Show(pick, new Point(0, pick.Height));
    }

    /// <summary>
    /// A folder chosen here goes to the front of found when it is new, compared without case. The
    /// pick list becomes usable once two or more folders are known.
    /// </summary>
    void Browse() {
      using (FolderBrowserDialog dlg = new FolderBrowserDialog {
        Description = "GTA V Legacy (GTA5.exe)", ShowNewFolderButton = false
      }) {
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        if (!found.Any(f => string.Equals(f, dlg.SelectedPath, StringComparison.OrdinalIgnoreCase)))
          found.Insert(0, dlg.SelectedPath);
        pick.Enabled = found.Count > 1;
        UseFolder(dlg.SelectedPath);
      }
    }

    /// <summary>
    /// Signature of the last drawn check state. DrawChecks skips redrawing when it is unchanged,
    /// and setting it to null forces a full redraw.
    /// </summary>
    string lastChecks;
    /// <summary>
    /// Runs on the UI thread from the timer and after jobs. While the waiting window is open, no
    /// job runs and the game is closed, a matching zip found for a still-missing component starts
    /// its install and returns at once, and RunPrereq redraws later. Otherwise the folder is
    /// inspected, the remote check runs, and the card is rebuilt only when the signature has
    /// changed.
    /// </summary>
    void DrawChecks(Panel area) {
      CheckResult r = Checks.Inspect(dir);
      bool gameClosed = Checks.RunningGame().Length == 0;
      if (!working && dir != null && waitShvUntil > DateTime.UtcNow && gameClosed) {
        if (!r.ScriptHookV || r.ShvOld || !r.AsiLoader) {
          string zip = Prereqs.FindShvZip(waitShvSince.AddMinutes(-1));
          if (zip != null) {
            waitShvUntil = DateTime.MinValue;
            RunPrereq(delegate { Prereqs.InstallShv(zip, dir, PrereqBackup()); return L.S("p.done"); });
            return;
          }
        }
      }
      // Alive is called on every run, before the signature comparison.
      bool live = new EvleriaClient(opt.Url).Alive();
      // Null entries such as an unset prereqNote join as empty text, so the signature changes when
      // any check, the note, its failure flag or the job state changes.
      string sig = string.Join("|", dir ?? "", string.Join(",", r.Missing), gameClosed, live, prereqNote, prereqBad, working);
      bool strayed = false; string strayDir = null;
      // When no installation was detected but the manifest in opt.State names a different existing
      // folder that still holds a detected install, a warning is shown and Next is blocked.
      if (inst == null && dir != null) {
        Manifest m = Manifest.Load(opt.State);
        if (m != null && !string.Equals(m.gameDir, dir, StringComparison.OrdinalIgnoreCase)
            && Directory.Exists(m.gameDir) && engine.Detect(m.gameDir) != null) {
          strayed = true; strayDir = m.gameDir;
        }
      }
      // The area is empty only on its first draw, so that draw always happens.
      if (sig == lastChecks && area.Controls.Count > 0) return;
      lastChecks = sig;

      foreach (Control c in area.Controls.Cast<Control>().ToArray()) c.Dispose();
      // The page cursor is saved and restored around building this card, so drawing during a timer
      // tick leaves the page layout state unchanged.
      Control oldHost = host; int oldY = y;
      Card card = new Card();
      card.SetBounds(Px(Side), 0, Px(W) - Px(Side) * 2, Px(10));
      area.Controls.Add(card);
      host = card; y = Px(14);

      Action<bool, string> row = delegate(bool ok, string text) {
        Row(ok ? "\u2713" : "\u2715", ok ? Theme.Ok : Theme.Bad, text, null, ok ? Theme.Text : Theme.Bad);
      };

      // An Enhanced game fails with its own message; otherwise the game row passes only for
      // IsLegacy, and only a legacy game gets the component rows.
      if (r.Enhanced) row(false, L.S("c.enhanced"));
      else row(r.IsLegacy, r.IsLegacy ? L.S("c.game") : L.S("c.noGame"));
      if (r.IsLegacy) {
        row(r.ScriptHookV && !r.ShvOld,
          r.ShvOld ? L.S("c.shvOld", r.ShvBuild, r.GameBuild) : L.S("c.shv"));
        row(r.AsiLoader, L.S("c.asi"));
        row(r.Shvdn, r.ShvdnOld ? L.S("c.shvdnOld", r.ShvdnVersion) : L.S("c.shvdn"));
      }
      row(gameClosed, gameClosed ? L.S("c.closed") : L.S("c.open"));
      row(live, live ? L.S("c.evleria") : L.S("c.noEvleria"));

      // Repair buttons appear only for a legacy game that is not ready, and work only with the
      // game closed and no job running. The zip button uses the same condition FixMissing uses for
      // needShv.
      if (r.IsLegacy && !r.Ready) {
        AddText(L.S("missing"), fSmall, Theme.Text2, 6);
        if (prereqNote != null) AddText(prereqNote, fSmall, prereqBad ? Theme.Bad : Theme.BrandText, 6);
        FlatButton fix = new FlatButton { Text = L.S("b.fix"), Look = FlatButton.Kind.Primary,
          Enabled = !working && gameClosed };
        fix.SetBounds(LeftIn, y, Px(240), Px(36));
        fix.Click += delegate { FixMissing(); };
        host.Controls.Add(fix);
        if (!r.ScriptHookV || r.ShvOld || !r.AsiLoader) {
          FlatButton zip = new FlatButton { Text = L.S("b.zip"),
            Enabled = !working && gameClosed };
          zip.SetBounds(LeftIn + Px(250), y, Px(230), Px(36));
          zip.Click += delegate { PickShvZip(); };
          host.Controls.Add(zip);
        }
        y += Px(44);
      }
      else if (prereqNote != null && !prereqBad) AddText(prereqNote, fSmall, Theme.Ok, 2);

      if (strayed) AddText(L.S("elsewhere", strayDir), fSmall, Theme.Warn, 2);

      // The area height follows the card, so the content panel's scroll range covers it.
      card.Height = y + Px(6);
      host = oldHost; y = oldY;
      area.Height = card.Height + Px(8);
      // Next requires all prerequisites, a closed game, a reachable Evleria, and no installation
      // recorded for another folder.
      primary.Enabled = r.Ready && gameClosed && live && !strayed;
    }

    /// <summary>
    /// Prerequisite backups go into a subfolder of the state folder.
    /// </summary>
    string PrereqBackup() { return Path.Combine(opt.State, "prereq-backups"); }

    /// <summary>
    /// Set by Run once the engine reports that backup, files or finish is running; the close
    /// handler then refuses to close.
    /// </summary>
    volatile bool filesStage = false;
    /// <summary>
    /// Sets the working state and a progress note on the UI thread, redraws, then runs the job on a
    /// background thread. An InstallError message is shown as given, IO and access errors get the
    /// e.write text, and other errors get p.fail with the message. If the form is closing, the
    /// result is dropped; otherwise the UI thread clears working, stores the note and redraws the
    /// page if it is still showing.
    /// </summary>
    void RunPrereq(Func<string> job) {
      working = true; prereqBad = false;
      prereqNote = L.S("p.working");
      lastChecks = null;
      if (redrawChecks != null) redrawChecks();
      new Thread(delegate() {
        string note; bool bad = false;
        try { note = job(); }
        catch (InstallError e) { note = e.Message; bad = true; }
        catch (Exception e) {
          note = (e is IOException || e is UnauthorizedAccessException) ? L.S("e.write")
            : L.S("p.fail", e.Message);
          bad = true;
        }
        if (closing) return;
        BeginInvoke((Action)delegate {
          working = false; prereqNote = note; prereqBad = bad;
          lastChecks = null;
          if (redrawChecks != null) redrawChecks();
        });
      }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Does nothing during a job or without a folder. A running game only sets an error note. The
    /// inspection result is captured at click time, and the job installs the missing component
    /// first. For the other component it uses a zip from the last 7 days if there is one; otherwise
    /// it opens a 30-minute waiting window and Prereqs.ShvPage in the shell and returns the waiting
    /// note, leaving DrawChecks to pick up the download.
    /// </summary>
    void FixMissing() {
      if (working || dir == null) return;
      if (Checks.RunningGame().Length > 0) { prereqNote = L.S("c.open"); prereqBad = true; lastChecks = null; if (redrawChecks != null) redrawChecks(); return; }
      string gameDir = dir;
      CheckResult r = Checks.Inspect(gameDir);
      bool needShv = !r.ScriptHookV || r.ShvOld || !r.AsiLoader;
      RunPrereq(delegate {
        if (!r.Shvdn) Prereqs.InstallShvdn(gameDir, PrereqBackup());
        if (!needShv) return L.S("p.done");
        string zip = Prereqs.FindShvZip(DateTime.UtcNow.AddDays(-7));
        if (zip != null) { Prereqs.InstallShv(zip, gameDir, PrereqBackup()); return L.S("p.done"); }
        // This BeginInvoke is queued before RunPrereq's completion callback, so the waiting window
        // is already set when the redraw after the job runs. A failure to open the page is
        // ignored.
        BeginInvoke((Action)delegate {
          waitShvSince = DateTime.UtcNow;
          waitShvUntil = DateTime.UtcNow.AddMinutes(30);
          try { System.Diagnostics.Process.Start(Prereqs.ShvPage); } catch (Exception) {}
        });
        return L.S("p.shvWait");
      });
    }

    /// <summary>
    /// Installs from a zip the user picks by hand. The folder is copied before the job starts, so
    /// later folder changes do not affect it.
    /// </summary>
    void PickShvZip() {
      if (working || dir == null) return;
      using (OpenFileDialog dlg = new OpenFileDialog {
        Filter = "Script Hook V (ScriptHookV_*.zip)|ScriptHookV_*.zip|Zip (*.zip)|*.zip", Title = "Script Hook V"
      }) {
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        string zip = dlg.FileName;
        string gameDir = dir;
        RunPrereq(delegate { Prereqs.InstallShv(zip, gameDir, PrereqBackup()); return L.S("p.done"); });
      }
    }

    /// <summary>
    /// An InstallError while planning replaces the page with the error page. The check signature is
    /// cleared, so the folder page draws in full on return.
    /// </summary>
    void ShowSummary() {
      Page("summary");
      lastChecks = null;
      InstallPlan plan;
      try { plan = engine.PlanInstall(dir); }
      catch (InstallError e) { ShowError(e.Message); return; }

      AddText(L.S(mode == "update" ? "s.titleUpdate" : mode == "repair" ? "s.titleRepair" : "s.title"),
        fTitle, Theme.Text, 2);
      AddText(ShortPath(dir, fSmall, WidthIn - Px(20)), fSmall, Theme.Text3, 12);

      OpenCard();
      Group("s.add", plan, "add", "+", Theme.Ok);
      Group("s.update", plan, "update", "\u21BB", Theme.BrandText);
      Group("s.replace", plan, "replace", "\u21C4", Theme.Warn);
      if (plan.Menyoo) Row("\u2022", Theme.BrandText, L.S("s.menyoo"), null, Theme.Text2);
      CloseCard();

      OpenCard();
      AddText(L.S("s.keep"), fStrong, Theme.Text, 3);
      AddText(L.S("s.keepD"), fSmall, Theme.Text2, 2);
      CloseCard();

      AddText(L.S("s.pair"), fSmall, Theme.BrandText, 2);

      string key = mode == "update" ? "b.update" : mode == "repair" ? "b.repair" : "b.install";
      SetButton(back, L.S("b.back"), ShowFolder);
      SetButton(primary, L.S(key), Run);
    }

    /// <summary>
    /// Lists the plan items of one kind under a heading, showing each name through Owned.NameKey; a
    /// kind with no items adds nothing.
    /// </summary>
    void Group(string titleKey, InstallPlan plan, string kind, string sign, Color color) {
      List<PlanItem> items = plan.Items.Where(i => i.Kind == kind).ToList();
      if (items.Count == 0) return;
      AddText(L.S(titleKey), fStrong, Theme.Text, 5);
      foreach (PlanItem it in items) Row(sign, color, L.S(Owned.NameKey(it.Rel)), null, Theme.Text2);
    }

    // -------- проведение --------

    void DrawProgressPage() {
      // Builds five step rows in a fixed order, all in the waiting state. Their labels are kept by
      // key for SetStep, and the code card stays hidden until ShowCode fills it.
      Page("progress");
      AddText(L.S("p.title"), fTitle, Theme.Text, 12);
      stepSign.Clear(); stepName.Clear();
      OpenCard();
      string[] order = { "check", "approve", "backup", "files", "finish" };
      foreach (string k in order) {
        Label sign = new Label { Text = "\u00B7", Font = fStrong, ForeColor = Theme.Text3,
          BackColor = host.BackColor,
          TextAlign = ContentAlignment.MiddleCenter };
        sign.SetBounds(LeftIn, y, Px(24), Px(26));
        Label name = new Label { Text = L.S("p." + k), Font = fBody, ForeColor = Theme.Text3,
          BackColor = host.BackColor,
          TextAlign = ContentAlignment.MiddleLeft };
        name.SetBounds(LeftIn + Px(30), y, WidthIn - Px(30), Px(26));
        host.Controls.Add(sign); host.Controls.Add(name);
        stepSign[k] = sign; stepName[k] = name;
        y += Px(30);
      }
      CloseCard();
      codeCard = OpenCard(Theme.Brand);
      AddText(L.S("p.code"), fBody, Theme.Text, 4);
      codeLabel = new Label { Text = "", Font = fCode, ForeColor = Color.White, BackColor = host.BackColor,
        TextAlign = ContentAlignment.MiddleCenter };
      codeLabel.SetBounds(LeftIn, y, WidthIn, Px(62));
      host.Controls.Add(codeLabel);
      y += Px(62);
      CloseCard();
      codeCard.Visible = false;
    }

    readonly Dictionary<string, Label> stepSign = new Dictionary<string, Label>();
    readonly Dictionary<string, Label> stepName = new Dictionary<string, Label>();
    Label codeLabel;
    Card codeCard;
    /// <summary>
    /// Last step key reported as running; the failure handlers mark this step as failed.
    /// </summary>
    string runningStep = "check";

    /// <summary>
    /// Moves itself to the UI thread when called from another thread, and ignores unknown keys.
    /// "ok", "bad" and "run" get their own signs and colors, and any other state draws the waiting
    /// dot. A passed approve step hides the code card.
    /// </summary>
    void SetStep(string k, string st) {
      if (InvokeRequired) { BeginInvoke((Action)delegate { SetStep(k, st); }); return; }
      Label sign, name;
      if (!stepSign.TryGetValue(k, out sign) || !stepName.TryGetValue(k, out name)) return;
      sign.Text = st == "ok" ? "\u2713" : st == "bad" ? "\u2715" : st == "run" ? "\u25CF" : "\u00B7";
      sign.ForeColor = st == "ok" ? Theme.Ok : st == "bad" ? Theme.Bad : st == "run" ? Theme.BrandText : Theme.Text3;
      name.ForeColor = st == "wait" ? Theme.Text3 : Theme.Text;
      name.Font = st == "run" ? fStrong : fBody;
      if (k == "approve" && st == "ok" && codeCard != null) codeCard.Visible = false;
    }

    /// <summary>
    /// Starts with a fresh progress page and cleared flags. The folder is copied for the worker,
    /// and Close stays available until the first file stage, when it is hidden. Install runs on the
    /// worker thread below, so the callbacks reach controls only through BeginInvoke or SetStep.
    /// </summary>
    void Run() {
      DrawProgressPage();
      working = true;
      filesStage = false;
      runningStep = "check";
      string target = dir;
      SetButton(secondary, L.S("b.close"), Close);
      engine.Log = delegate(string m) { };
      engine.Step = delegate(string k, string st) {
        if (st == "run") {
          runningStep = k;
          if (k == "backup" || k == "files" || k == "finish") {
            filesStage = true;
            BeginInvoke((Action)delegate { secondary.Visible = false; });
          }
        }
        SetStep(k, st);
      };
      // The code is shown split after its third character, so "482913" becomes "482 913"; it must
      // have at least three characters.
      engine.ShowCode = delegate(string c) {
        BeginInvoke((Action)delegate {
          codeLabel.Text = c.Substring(0, 3) + " " + c.Substring(3);
          codeCard.Visible = true;
        });
      };
      new Thread(delegate() {
        try {
          engine.Install(target, delegate { return closing; });
          working = false; filesStage = false;
          BeginInvoke((Action)ShowDone);
        } catch (InstallError e) {
          working = false; filesStage = false;
          // Known error codes get their own texts; any other InstallError shows its message.
          string msg = e.Code == "gameRunning" ? L.S("e.running")
            : e.Code == "noEvleria" ? L.S("e.noEvleria") : e.Message;
          if (!closing) BeginInvoke((Action)delegate { SetStep(runningStep, "bad"); ShowFailure(msg); });
        } catch (EvleriaDown) {
          working = false; filesStage = false;
          if (!closing) BeginInvoke((Action)delegate { SetStep(runningStep, "bad"); ShowFailure(L.S("e.noEvleria")); });
        } catch (Exception e) {
          working = false; filesStage = false;
          // Unexpected exceptions are reported only by their type name.
          string name = e.GetType().Name;
          if (!closing) BeginInvoke((Action)delegate { SetStep(runningStep, "bad"); ShowFailure(L.S("e.other", name)); });
        }
      }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Keeps the progress page and adds a failure banner Px(12) below the lowest visible control,
    /// ignoring the hidden code card. On an empty page this becomes Px(24) + Px(12). Retry runs Run
    /// again, which rebuilds the progress page.
    /// </summary>
    void ShowFailure(string msg) {
      if (codeCard != null) codeCard.Visible = false;
      y = content.Controls.Cast<Control>().Where(c => c != codeCard).Select(c => c.Bottom).DefaultIfEmpty(Px(24)).Max() + Px(12);
      host = content;
      Banner(msg, Theme.Bad);
      SetButton(back, L.S("b.back"), ShowFolder);
      SetButton(primary, L.S("b.retry"), Run);
      SetButton(secondary, L.S("b.close"), Close);
    }

    void ShowError(string msg) {
      // Page(step) keeps the current step key, so the header tracker stays where it was. Back
      // detects the installation again to choose between the manage and welcome pages.
      Page(step);
      AddText(L.S("p.titleFail"), fTitle, Theme.Text, 12);
      Banner(msg, Theme.Bad);
      SetButton(back, L.S("b.back"), delegate { inst = FindInstalled(); if (inst != null) ShowManage(); else ShowWelcome(); });
      SetButton(secondary, L.S("b.close"), Close);
    }

    // -------- завершение --------

    void ShowDone() {
      Page("done");
      AddText("\u2713", fCode, Theme.Ok, 2);
      AddText(L.S(mode == "update" ? "d.titleUpdate" : mode == "repair" ? "d.titleRepair" : "d.title"),
        fTitle, Theme.Text, 4);
      AddText(L.S("d.version", Program.Version), fBody, Theme.BrandText, 16);
      OpenCard();
      AddText(L.S("d.next"), fStrong, Theme.Text, 4);
      AddText(L.S("d.nextD"), fBody, Theme.Text2, 8);
      // Adds the engine's status text for the folder, plus its MenyooNote when that is not empty.
      string st = engine.Status(dir);
      AddText(st, fSmall, Theme.Text3, 2);
      if (!String.IsNullOrEmpty(engine.MenyooNote)) AddText(engine.MenyooNote, fSmall, Theme.Text3, 2);
      CloseCard();
      SetButton(primary, L.S("b.finish"), Close);
    }

    // -------- удаление --------

    void ShowRemove() {
      // Plans removal for the installed folder if one is known, or otherwise for dir; planning
      // errors go to the error page.
      RemovePlan plan;
      try { plan = engine.PlanRemove(inst != null ? inst.GameDir : dir); }
      catch (InstallError e) { ShowError(e.Message); return; }
      DrawRemove(plan);
    }

    void DrawRemove(RemovePlan plan) {
      // Adds rows only for non-empty groups. Remove names are mapped through Owned.NameKey with
      // duplicates collapsed, and restored files show only the part after the last '/', so
      // "scripts/a.dll" becomes "a.dll". The "nothing" text appears when the remove, restore,
      // changed and no-backup lists are all empty.
      Page("remove");
      AddText(L.S("r.title"), fTitle, Theme.Text, 2);
      AddText(L.S("r.lead"), fBody, Theme.Text2, 2);
      AddText(ShortPath(plan.GameDir, fSmall, WidthIn - Px(20)), fSmall, Theme.Text3, 12);

      if (plan.FolderGone) Banner(L.S("r.gone"), Theme.Warn);
      if (plan.NoManifest) Banner(L.S("r.noManifest"), Theme.Warn);

      OpenCard();
      if (plan.Remove.Count > 0)
        Row("\u2715", Theme.Bad, L.S("r.remove"),
          string.Join(", ", plan.Remove.Select(r => L.S(Owned.NameKey(r))).Distinct().ToArray()));
      if (plan.Restore.Count > 0)
        Row("\u21BA", Theme.Ok, L.S("r.restore"),
          string.Join(", ", plan.Restore.Select(f => f.rel.Substring(f.rel.LastIndexOf('/') + 1)).ToArray()));
      if (plan.MenyooBack) Row("\u21BA", Theme.Ok, L.S("r.menyoo"), null, Theme.Text2);
      if (plan.Changed.Count > 0)
        Row("!", Theme.Warn, L.S("r.changed"), string.Join(", ", plan.Changed.ToArray()), Theme.Warn);
      if (plan.NoBackup.Count > 0)
        Row("!", Theme.Warn, L.S("r.noBackup"), string.Join(", ", plan.NoBackup.ToArray()), Theme.Warn);
      if (plan.Remove.Count == 0 && plan.Restore.Count == 0 && plan.Changed.Count == 0 && plan.NoBackup.Count == 0)
        AddText(L.S("r.nothing"), fBody, Theme.Text2, 4);
      CloseCard();

      OpenCard();
      AddText(L.S("r.stay"), fStrong, Theme.Text, 3);
      AddText(L.S("r.stayD"), fSmall, Theme.Text2, 3);
      if (plan.Shared.Count > 0) AddText(L.S("r.shared", string.Join(", ", plan.Shared.ToArray())), fSmall, Theme.Text2, 3);
      if (plan.AsiKept) AddText(L.S("r.asiKept"), fSmall, Theme.Warn, 3);
      CloseCard();

      // On each tick the warning shows, and Remove is disabled, while the game runs. The callback
      // is also called once at the end so the page starts in the right state.
      Label running = AddText(L.S("c.open"), fStrong, Theme.Bad, 2);
      onWatch = delegate {
        bool gameClosed = Checks.RunningGame().Length == 0;
        running.Visible = !gameClosed;
        primary.Enabled = gameClosed;
      };

      SetButton(back, L.S("b.back"), delegate { inst = FindInstalled(); if (inst != null) ShowManage(); else ShowWelcome(); });
      primary.Look = FlatButton.Kind.Danger;
      SetButton(primary, L.S("b.remove"), DoRemove);
      onWatch();
    }

    /// <summary>
    /// Disables both buttons and runs the uninstall on a worker thread with the folder chosen at
    /// click time. A gameRunning code gets its own text, and any other failure shows the message or
    /// the exception type name.
    /// </summary>
    void DoRemove() {
      string where = inst != null ? inst.GameDir : dir;
      working = true;
      primary.Enabled = back.Enabled = false;
      new Thread(delegate() {
        try {
          RemoveResult res = engine.Uninstall(where);
          working = false;
          BeginInvoke((Action)delegate { ShowRemoved(res); });
        } catch (InstallError e) {
          working = false;
          string msg = e.Code == "gameRunning" ? L.S("e.running") : e.Message;
          BeginInvoke((Action)delegate { ShowRemoveFailed(msg); });
        } catch (Exception e) {
          working = false;
          string name = e.GetType().Name;
          BeginInvoke((Action)delegate { ShowRemoveFailed(L.S("e.other", name)); });
        }
      }) { IsBackground = true }.Start();
    }

    void ShowRemoveFailed(string msg) {
      Page("remove");
      AddText(L.S("p.titleFail"), fTitle, Theme.Text, 12);
      Banner(msg, Theme.Bad);
      // Both Back and Retry plan the removal again, so the failure page never acts on an old plan.
      SetButton(back, L.S("b.back"), ShowRemove);
      SetButton(primary, L.S("b.retry"), ShowRemove);
      SetButton(secondary, L.S("b.close"), Close);
    }

    void ShowRemoved(RemoveResult res) {
      // inst is cleared, so later pages behave as if nothing is installed. Removed and restored
      // files show only their names after the last '/'.
      Page("removed");
      inst = null;
      AddText("\u2713", fCode, Theme.Ok, 2);
      AddText(L.S("r.doneTitle"), fTitle, Theme.Text, 12);
      OpenCard();
      if (res.Removed.Count > 0)
        Row("\u2715", Theme.Text2, L.S("r.removed"),
          string.Join(", ", res.Removed.Select(r => r.Substring(r.LastIndexOf('/') + 1)).ToArray()));
      if (res.Restored.Count > 0)
        Row("\u21BA", Theme.Ok, L.S("r.restored"),
          string.Join(", ", res.Restored.Select(r => r.Substring(r.LastIndexOf('/') + 1)).ToArray()));
      if (res.Kept.Count > 0) Row("!", Theme.Warn, L.S("r.left"), string.Join(", ", res.Kept.ToArray()));
      if (res.Shared.Count > 0) Row("\u2022", Theme.Text3, L.S("r.stay"), string.Join(", ", res.Shared.ToArray()));
      Row("\u2022", Theme.Text3, L.S("r.dataKept"), null, Theme.Text2);
      if (res.UnpairFailed) Row("!", Theme.Warn, L.S("r.unpairFail"), null, Theme.Warn);
      CloseCard();
      SetButton(primary, L.S("b.finish"), Close);
    }

    // -------- снимки экранов --------

    public static void Shots(Options o) {
      MainForm.SharpOnHighDpi();
      Directory.CreateDirectory(o.ShotDir);
      MainForm f = new MainForm(o);
      f.StartPosition = FormStartPosition.Manual;
      f.Location = new Point(-4000, -4000);
      f.ShowInTaskbar = false;
      f.Show();
      f.watch.Stop();
      f.dir = o.Dir;
      f.found = o.Dir != null ? new List<string> { o.Dir } : new List<string>();
      // DoEvents lets pending layout and painting finish before capture. The report prints "CUT"
      // for any label in a card or panel that reaches more than one pixel past its parent's
      // height, and "SCROLL" when the content panel needs a scroll bar.
      Action<string> snap = delegate(string name) {
        Application.DoEvents();
        using (Bitmap bmp = new Bitmap(f.Width, f.Height)) {
          f.DrawToBitmap(bmp, new Rectangle(0, 0, bmp.Width, bmp.Height));
          bmp.Save(Path.Combine(o.ShotDir, name + ".png"), System.Drawing.Imaging.ImageFormat.Png);
        }
        foreach (Label l in f.Labels(f)) {
          if (String.IsNullOrEmpty(l.Text)) continue;
          if (l.Bottom > l.Parent.ClientSize.Height + 1 && l.Parent != f.content) Console.WriteLine("CUT " + name + " " + l.Text);
        }
        if (f.content.VerticalScroll.Visible) Console.WriteLine("SCROLL " + name);
      };

      f.ShowWelcome(); snap("1-welcome");
      f.ShowFolder(); snap("2-folder");
      f.ShowSummary(); snap("3-summary");

      f.DrawProgressPage();
      f.SetStep("check", "ok");
      f.SetStep("approve", "run");
      f.codeLabel.Text = "482 913";
      f.codeCard.Visible = true;
      snap("4-progress-code");
      f.SetStep("approve", "ok");
      f.SetStep("backup", "ok");
      f.SetStep("files", "run");
      snap("5-progress-files");
      f.SetStep("files", "bad");
      f.ShowFailure(L.S("e.write") + " " + L.S("p.undone"));
      snap("6-error");
      f.ShowDone(); snap("7-done");

      // The older sample version produces the update page; setting it equal to Program.Version
      // then produces the repair page.
      f.inst = new InstalledInfo { GameDir = o.Dir, Version = "1.7.3", VersionKnown = true, HasManifest = true };
      f.ShowManage(); snap("8-manage-update");
      f.inst.Version = Program.Version;
      f.ShowManage(); snap("9-manage-repair");

      RemovePlan plan = new RemovePlan { GameDir = o.Dir };
      plan.Remove.AddRange(new[] { "scripts/EvleriaBridge.dll", "scripts/EvleriaLogo.png",
        "scripts/EvleriaBridge.ini", "chaosmod/evleria-dispatch.token", "scripts/EvleriaBridge.log" });
      plan.Restore.Add(new FileEntry { rel = "ChaosMod.asi" });
      plan.Changed.Add("scripts/EvleriaBridge.ini");
      plan.MenyooBack = true;
      plan.Shared.AddRange(new[] { "ScriptHookV.dll", "dinput8.dll", "ScriptHookVDotNet.asi",
        "ScriptHookVDotNet3.dll", "Menyoo.asi", "chaosmod" });
      f.DrawRemove(plan); snap("10-remove");

      plan.NoManifest = true;
      plan.AsiKept = true;
      plan.Restore.Clear(); plan.Changed.Clear(); plan.MenyooBack = false;
      f.DrawRemove(plan); snap("10b-remove-nolist");

      RemoveResult res = new RemoveResult();
      res.Removed.AddRange(new[] { "scripts/EvleriaBridge.dll", "scripts/EvleriaLogo.png", "scripts/EvleriaBridge.ini" });
      res.Restored.Add("ChaosMod.asi");
      res.Kept.Add("chaosmod/evleria-dispatch.token");
      res.Shared.AddRange(new[] { "ScriptHookV.dll", "dinput8.dll", "ScriptHookVDotNet.asi",
        "ScriptHookVDotNet3.dll", "Menyoo.asi" });
      f.ShowRemoved(res); snap("11-removed");
      f.watch.Stop();
    }

    /// <summary>
    /// Walks the control tree depth-first and yields every Label at any depth.
    /// </summary>
    IEnumerable<Label> Labels(Control c) {
      foreach (Control ch in c.Controls) {
        Label l = ch as Label;
        if (l != null) yield return l;
        foreach (Label x in Labels(ch)) yield return x;
      }
    }
  }
}
