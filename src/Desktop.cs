/*
 * Hosts a web workbench inside WebView2 windows. Main creates the primary window, and once it is
 * shown, OnlineEntry asks CloudInstance to prove a loopback service listed in a profile file,
 * starting a bundled Node process and polling when no proof succeeds; a successful proof sets the
 * shared Origin. Open then starts the host heartbeat, configures WebView2 and navigates, while
 * Lock and OpenWindow confine navigation and spawn child windows whose kind picks their title,
 * sizing and registry placement key. The primary window draws its own caption row, answers
 * non-client hit tests in WndProc and takes localized labels from page messages. Closing the
 * primary window goes through an exit panel that can pause page jobs first or send the window to
 * the tray.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Web.Script.Serialization;

// Native frame around the WebView2 navigation surface; the caption row is drawn by the form itself.
internal class Desktop : Form {
  /// <summary>
  /// Docked to fill. LayoutFrame's top Padding leaves the caption row above it in the primary
  /// window.
  /// </summary>
  readonly WebView2 view = new WebView2 { Dock = DockStyle.Fill };
  /// <summary>
  /// Shared by every window as the form icon, the exit panel icon and the painted caption icon.
  /// </summary>
  internal static readonly Icon BrandIcon = new Icon(typeof(Desktop).Assembly.GetManifestResourceStream("Briririo.Brand"), 48, 48);
  /// <summary>
  /// Authority (scheme, host, port) of the verified loopback service, set only by a successful
  /// CloudInstance proof. Lock, IsRecords, CaptionMessage and HostPulse all compare against it, so
  /// no URL matches while it is still null.
  /// </summary>
  internal static string Origin;
  /// <summary>
  /// Shown only after the user picks the tray in the exit panel; double-clicking it restores the
  /// window.
  /// </summary>
  readonly NotifyIcon tray = new NotifyIcon {
    Text = "寻索工作台",
    Icon = new Icon(typeof(Desktop).Assembly.GetManifestResourceStream("Briririo.Brand"), SystemInformation.SmallIconSize)
  };
  /// <summary>
  /// True only for the window built in Main. It gates the custom frame, heartbeat, tray, web
  /// messages and saved-display choice.
  /// </summary>
  readonly bool main;
  /// <summary>
  /// Random per window, so the service can tell this host's open and closed pulses apart from other
  /// hosts.
  /// </summary>
  readonly string hostId = Guid.NewGuid().ToString("N");
  /// <summary>
  /// Ticks every 20 seconds to send an open pulse; it is started in Open and stopped before the
  /// final close.
  /// </summary>
  readonly System.Windows.Forms.Timer heartbeat = new System.Windows.Forms.Timer { Interval = 20000 };
  /// <summary>
  /// The fragment of the entry address, without '#'. It is sent as the workspace token, and while
  /// empty HostPulse does nothing.
  /// </summary>
  string entryToken;
  /// <summary>
  /// Last expired state seen, so "session-expired" is posted once per change from not expired to
  /// expired, not on every tick.
  /// </summary>
  bool reportedExpired;
  /// <summary>
  /// Set just before the final Close so ClosingDesk lets that close through.
  /// </summary>
  bool closingAllowed;
  /// <summary>
  /// Keeps a second exit panel from opening while one is shown; further close requests are still
  /// cancelled.
  /// </summary>
  bool choosingClose;
  /// <summary>
  /// One registry key per window kind, so all windows of the same kind share one saved placement.
  /// </summary>
  readonly string geometryKey;
  readonly bool records;
  [DllImport("user32.dll")] static extern bool IsZoomed(IntPtr hwnd);
  [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam);
  /// <summary>
  /// Win32 hit-test codes (HTCLIENT, HTCAPTION, HTMINBUTTON, HTMAXBUTTON, HTTOP, HTCLOSE) and
  /// system commands (SC_MINIMIZE, SC_MAXIMIZE, SC_RESTORE, SC_CLOSE). The pressed and hovered
  /// fields below store these hit codes, with 0 meaning none.
  /// </summary>
  const int ClientHit = 1, Caption = 2, MinButton = 8, MaxButton = 9, TopEdge = 12, CloseButton = 20,
            MinimizeCommand = 0xF020, MaximizeCommand = 0xF030, RestoreCommand = 0xF120, CloseCommand = 0xF060;
  readonly Color pine = Color.FromArgb(20, 58, 51);
  LinkLabel taskCrumb;
  Label workTitle;
  ToolTip frameTips;
  FrameButton minControl, maxControl, closeControl;
  /// <summary>
  /// Matches the Win32 RECT layout, so WM_NCCALCSIZE rectangles can be marshalled in and out.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  struct FrameRect { public int left, top, right, bottom; }
  int pressedCaptionButton, hoveredCaptionButton;
  /// <summary>
  /// Starts as the UI culture name and is replaced by the page's language. It is handed to the exit
  /// panel.
  /// </summary>
  string captionLanguage = CultureInfo.CurrentUICulture.Name;
  string brandLabel = "寻索工作台", maxLabel = "最大化", restoreLabel = "还原";
  /// <summary>
  /// Mirrors TRACKMOUSEEVENT: cbSize, dwFlags, hwndTrack, dwHoverTime.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  struct MouseTrack { public int size, flags; public IntPtr hwnd; public int time; }
  [DllImport("user32.dll")] static extern bool TrackMouseEvent(ref MouseTrack t);
  [DllImport("user32.dll")] static extern uint GetDpiForWindow(IntPtr hwnd);
  /// <summary>
  /// Converts 96-DPI logical pixels to this window's DPI; for example, 44 at 144 DPI gives 66.
  /// </summary>
  int Scaled(int n) { return (int)Math.Round(n * (double)GetDpiForWindow(Handle) / 96.0); }
  /// <summary>
  /// Paints its own glyph, so Text can hold the readable name used for accessibility while the
  /// icon-font glyph is what shows.
  /// </summary>
  class FrameButton : Button {
    public string Glyph;
    bool over;
    protected override void OnMouseEnter(EventArgs e) { over = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { over = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnPaint(PaintEventArgs e) {
      // Uses the hover colour while the client-area mouse is over it; HoverCaption sets BackColor
      // directly for non-client hover.
      e.Graphics.Clear(over ? FlatAppearance.MouseOverBackColor : BackColor);
      TextRenderer.DrawText(e.Graphics, Glyph, Font, ClientRectangle, ForeColor, TextFormatFlags.NoPadding |
        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
    protected override void WndProc(ref Message m) {
      // Answering WM_NCHITTEST with HTTRANSPARENT passes the hit test to the form beneath, so the
      // form's WndProc reports the caption-button codes and receives the non-client mouse
      // messages.
      if (m.Msg == 0x84) m.Result = (IntPtr)(-1);
      else base.WndProc(ref m);
    }
  }

  /// <summary>
  /// The kind is "main", "records", "profile" or "work". It selects the title, the placement key
  /// and the default size.
  /// </summary>
  Desktop(bool primary, string kind = "main", Screen target = null) {
    AutoScaleMode = AutoScaleMode.Dpi;
    AutoScaleDimensions = new SizeF(96f, 96f);
    Icon = BrandIcon;
    main = primary;
    records = kind == "records";
    geometryKey = "Software\\Briririo\\Cloud\\WindowLayout\\" + kind;
    Text = primary ? "寻索工作台" : (records ? "任务与作品明细" : (kind == "profile" ? "个人主页" : "作品详情"));
    // Manual positioning lets the Bounds set in RestoreLayout take effect.
    StartPosition = FormStartPosition.Manual;
    Controls.Add(view);
    if (main) SetupFrame();
    // Places the window on the requested screen, or on the screen under the cursor; the primary
    // window may move to its saved display instead.
    Load += delegate { RestoreLayout(target ?? Screen.FromPoint(Cursor.Position)); };
    // ResizeEnd also fires after a move, so both size and position changes are saved.
    ResizeEnd += delegate { SaveLayout(); };
    FormClosed += delegate { SaveLayout(); };
    if (primary) {
      // Restores from the tray: shows the window, un-minimizes it, focuses it and hides the tray
      // icon again.
      tray.DoubleClick += delegate { Show(); if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal; Activate(); tray.Visible = false; };
      FormClosing += ClosingDesk;
    }
    // Runs for every window, but HostPulse returns at once for non-primary windows.
    heartbeat.Tick += async delegate { await HostPulse(true); };
    FormClosed += delegate { heartbeat.Dispose(); Icon icon = tray.Icon; tray.Dispose(); icon.Dispose(); };
  }

  /// <summary>
  /// Starts from the target working area. Default ratios are 89%×90% for the primary window and
  /// 68%×80% for others, centred. For example, a secondary window on a 1920×1040 area at (0,0) gets
  /// 1306×832 at (307,104).
  /// </summary>
  void RestoreLayout(Screen target) {
    Rectangle work = target.WorkingArea;
    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(geometryKey)) {
      // Only the primary window honours the saved display. If no connected screen has that device
      // name, the target area is kept.
      if (main && key != null) {
        string preferred = key.GetValue("Display", "") as string;
        foreach (Screen s in Screen.AllScreens) if (s.DeviceName == preferred) work = s.WorkingArea;
      }
      double widthRatio = main ? 0.89 : 0.68, heightRatio = main ? 0.90 : 0.80;
      double left = (1.0 - widthRatio) / 2.0, top = (1.0 - heightRatio) / 2.0;
      if (key != null) {
        // Placement is stored as ten-thousandths of the working area, and rounded back to pixels so
        // that a saved placement returns unchanged. For example, a saved Width of 8900 on a
        // 1920-pixel-wide area gives 1709 pixels.
        widthRatio = ((int)key.GetValue("Width", (int)(widthRatio * 10000.0))) / 10000.0;
        heightRatio = ((int)key.GetValue("Height", (int)(heightRatio * 10000.0))) / 10000.0;
        left = ((int)key.GetValue("Left", (int)(left * 10000.0))) / 10000.0;
        top = ((int)key.GetValue("Top", (int)(top * 10000.0))) / 10000.0;
      }
      // Size is held between 480×350 and the working area; position is clamped so the whole window
      // stays inside that area.
      int width = Math.Min(work.Width, Math.Max(480, (int)Math.Round(work.Width * widthRatio)));
      int height = Math.Min(work.Height, Math.Max(350, (int)Math.Round(work.Height * heightRatio)));
      Bounds = new Rectangle(work.X + Math.Max(0, Math.Min(work.Width - width, (int)Math.Round(left * work.Width))),
                             work.Y + Math.Max(0, Math.Min(work.Height - height, (int)Math.Round(top * work.Height))), width, height);
      // Maximizing after Bounds is set makes Bounds the size the window restores to.
      if (key != null && ((int)key.GetValue("Maximized", 0)) == 1) WindowState = FormWindowState.Maximized;
    }
  }

  void SaveLayout() {
    // Minimized windows are never saved, and setting the temporary-layout variable to "1" leaves
    // the stored placement untouched.
    if (WindowState == FormWindowState.Minimized || Environment.GetEnvironmentVariable("BRIRIRIO_TEMPORARY_LAYOUT") == "1") return;
    // When maximized, RestoreBounds records the normal size rather than the full screen.
    Rectangle bounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
    // The display holding most of the window is stored by device name for RestoreLayout.
    Screen screen = Screen.FromRectangle(bounds);
    Rectangle work = screen.WorkingArea;
    if (bounds.Width <= 0 || bounds.Height <= 0) return;
    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(geometryKey)) {
      key.SetValue("Display", screen.DeviceName);
      key.SetValue("Maximized", WindowState == FormWindowState.Maximized ? 1 : 0);
      // Integer division truncates. A 1709-pixel width on a 1920-pixel area stores 8901, which
      // restores as round(1708.99) = 1709.
      key.SetValue("Width", bounds.Width * 10000 / work.Width);
      key.SetValue("Height", bounds.Height * 10000 / work.Height);
      key.SetValue("Left", (bounds.X - work.X) * 10000 / work.Width);
      key.SetValue("Top", (bounds.Y - work.Y) * 10000 / work.Height);
    }
  }

  /// <summary>
  /// Accepts only /desk on the verified origin with inspect=1 plus either a positive task number
  /// without a leading zero or a 36-character shared id. For example, "?inspect=1&amp;task=42"
  /// matches but "task=0" does not.
  /// </summary>
  static bool IsRecords(Uri u) {
    return u.GetLeftPart(UriPartial.Authority) == Origin && u.AbsolutePath == "/desk" &&
      Regex.IsMatch(u.Query, @"[?&]inspect=1(&|$)") && Regex.IsMatch(u.Query, @"[?&](task=[1-9][0-9]*|shared=[0-9a-fA-F-]{36})(&|$)");
  }

  static string WindowKind(Uri url) {
    string path = url.AbsolutePath.ToLowerInvariant();
    return url.Host.StartsWith("space.") || path.Contains("/user/") || path.Contains("/profile/") || path.Contains("/channel/") || (path.StartsWith("/@") && !path.Contains("/video/")) ? "profile" : "work";
  }

  static async Task<string> Entry() {
    return await OnlineEntry();
  }

  /// <summary>
  /// Reuses a service that already passes the proof. Otherwise it starts the bundled Node client
  /// with no console and rechecks every 200 ms, up to 100 times (about 20 seconds), before
  /// throwing.
  /// </summary>
  static async Task<string> OnlineEntry() {
    string f = Path.Combine(ProfileDir(), "instance.json");
    string raw = await CloudInstance(f);
    if (raw != null) return raw;
    string app = AppDomain.CurrentDomain.BaseDirectory;
    string node = Path.Combine(app, @"runtime\node.exe"), host = Path.Combine(app, @"app\member\online-client.cjs");
    Process process = null;
    try {
      // The script path is quoted so install folders containing spaces still work.
      ProcessStartInfo start = new ProcessStartInfo(node, "\"" + host + "\"") {
        WorkingDirectory = app, UseShellExecute = false, CreateNoWindow = true };
      process = Process.Start(start);
      for (int i = 0; i < 100; i++) {
        await Task.Delay(200);
        raw = await CloudInstance(f);
        if (raw != null) return raw;
      }
    } finally { if (process != null) process.Dispose(); }
    throw new IOException("工作台未能启动");
  }

  /// <summary>Runs one challenge proof against the loopback service named by its owner marker.</summary>
  static async Task<string> CloudInstance(string file) {
    try {
      if (!File.Exists(file)) return null;
      Dictionary<string, string> owner = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(File.ReadAllText(file));
      string raw;
      Uri service;
      if (owner == null || !owner.TryGetValue("url", out raw) || !Uri.TryCreate(raw, UriKind.Absolute, out service) ||
          service.Scheme != "http" || service.Host != "127.0.0.1" || service.Port < 1024 || service.UserInfo != "" ||
          service.AbsolutePath != "/" || service.Query != "" || !Regex.IsMatch(service.Fragment, "^#[0-9a-f]{64}$")) return null;
      // A fresh challenge per call keeps an earlier reply from proving the service again.
      string challenge = Guid.NewGuid().ToString("N");
      string origin = service.GetLeftPart(UriPartial.Authority);
      // Only the authority plus a fixed path is requested, so the fragment key never goes over the
      // connection.
      HttpWebRequest request = (HttpWebRequest)WebRequest.Create(origin + "/instance-proof");
      // Skipping proxies and redirects keeps the answer coming from the loopback port itself.
      request.Proxy = null; request.AllowAutoRedirect = false;
      request.Headers["X-Briririo-Challenge"] = challenge;
      // After 900 ms the token aborts the request, which surfaces as a WebException and yields
      // null.
      using (CancellationTokenSource cancel = new CancellationTokenSource(900))
      using (cancel.Token.Register(request.Abort)) using (WebResponse response = await request.GetResponseAsync())
      using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
        // Reading up to 65 characters exposes replies longer than 64, so only a reply of exactly
        // 64 characters passes.
        char[] characters = new char[65];
        int read = await reader.ReadBlockAsync(characters, 0, characters.Length);
        if (read != 64) return null;
        string text = new string(characters, 0, read);
        // The key is the UTF-8 text of the 64 hex characters, not their decoded bytes. The
        // expected reply is the lowercase hex HMAC-SHA256 of a fixed prefix followed by the
        // challenge.
        using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(service.Fragment.Substring(1)))) {
          string expected = BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes("https://workbench.example/" + challenge))).Replace("-", "").ToLowerInvariant();
          if (!string.Equals(text, expected, StringComparison.Ordinal)) return null;
        }
        // The returned address keeps its fragment, which Open later takes as the workspace token.
        Origin = origin;
        return raw;
      }
    } catch (WebException) {
    } catch (IOException) {
    } catch (ArgumentException) {}
    // Missing files, bad JSON, network failures and failed proofs all return null, so the caller
    // falls back to polling.
    return null;
  }

  [STAThread]
  static void Main() {
    Application.EnableVisualStyles();
    Desktop window = new Desktop(true);
    // Opening starts only once the window is visible, so startup errors can be shown over it.
    // Closing the window after an error ends the message loop.
    window.Shown += async delegate {
      try { await window.Open(await Entry()); }
      catch (WebView2RuntimeNotFoundException) {
        MessageBox.Show(window, "请安装 Microsoft Edge WebView2 运行时后重新打开。", "无法启动寻索");
        window.Close();
      }
      catch (Exception) { MessageBox.Show(window, "请检查工作台安装文件是否完整，并重新打开软件。", "无法启动寻索"); window.Close(); }
    };
    using (Mutex mutex = new Mutex(false, "Local\\BriririoCloudDesktop"))
      Application.Run(window);
  }

  async void ClosingDesk(object sender, FormClosingEventArgs e) {
    // Only user closes of the primary window with a ready WebView2 are intercepted; other close
    // reasons pass straight through.
    if (closingAllowed || e.CloseReason != CloseReason.UserClosing || view.CoreWebView2 == null) return;
    // The close is cancelled at once because the handler is async. A later Close, with
    // closingAllowed set, finishes it.
    e.Cancel = true;
    if (choosingClose) return;
    choosingClose = true;
    try {
      // The panel receives PauseBeforeExit as a callback and the window's DPI as a scale factor.
      using (ExitPanel panel = new ExitPanel(BrandIcon, captionLanguage, PauseBeforeExit, GetDpiForWindow(Handle) / 96f)) {
        // Continuations run asynchronously, so the code after the await does not run inside the
        // panel's FormClosed handler.
        TaskCompletionSource<bool> dismissed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        panel.FormClosed += (s, args) => dismissed.TrySetResult(true);
        Rectangle work = Screen.FromControl(this).WorkingArea;
        panel.StartPosition = FormStartPosition.Manual;
        // Centres the panel over this window, clamped to the working area of its screen.
        panel.Location = new Point(Math.Max(work.Left, Math.Min(work.Right - panel.Width, Left + (Width - panel.Width) / 2)),
                                   Math.Max(work.Top, Math.Min(work.Bottom - panel.Height, Top + (Height - panel.Height) / 2)));
        panel.Show(this);
        // The panel is modeless, so this window is disabled while awaiting it. The finally block
        // re-enables it even if the await throws.
        Enabled = false;
        try { await dismissed.Task; }
        finally { Enabled = true; Activate(); }
        if (panel.ToTray) { tray.Visible = true; Hide(); return; }
        // If the panel closed without being ready to exit, the window stays open.
        if (!panel.ExitReady) return;
      }
      // Stopping the heartbeat before the closed pulse keeps a late tick from reporting the host
      // as open again.
      heartbeat.Stop();
      await HostPulse(false);
      closingAllowed = true;
      Close();
    } finally { choosingClose = false; }
  }

  async Task<bool> PauseBeforeExit() {
    // Asks the loaded page to pause running and queued jobs, then polls for its answer.
    string result = "null";
    // The script clears the result flag, returns true at once when not logged in, pauses every
    // running or queued job, waits in the page until the busy flag is false, then stores true or
    // false. The trailing void 0 lets ExecuteScriptAsync return without waiting for the promise.
    await view.ExecuteScriptAsync("window.desktopPaused=null; (async()=>{const post=async(k,v)=>{const r=await fetch('/api/'+k,{method:'POST',headers:{'content-type':'application/json','x-workspace-token':sessionStorage.token||''},body:JSON.stringify(v)});if(!r.ok)throw Error();return r.json()};if(!(await post('state',{})).logged)return true;let h=await post('deskHome',{});for(const job of h.jobs.filter(j=>['运行中','排队中'].includes(j.state)))await post('deskPause',{id:job.id});while((await post('deskHome',{})).busy)await new Promise(r=>setTimeout(r,300));return true})().then(v=>window.desktopPaused=v,()=>window.desktopPaused=false);void 0");
    // ExecuteScriptAsync returns JSON text, so "null" means no answer yet. Polling every 300 ms
    // for up to 500 rounds gives about 150 seconds; a timeout or "false" returns false.
    for (int i = 0; i < 500 && result == "null"; i++) {
      await Task.Delay(300);
      result = await view.ExecuteScriptAsync("window.desktopPaused");
    }
    return result == "true";
  }

  /// <summary>
  /// Posts {id, open} with the workspace token. Only the primary window sends pulses, and only
  /// after Open has set the token.
  /// </summary>
  async Task HostPulse(bool open) {
    if (!main || string.IsNullOrEmpty(entryToken)) return;
    try {
      using (WebClient client = new WebClient()) {
        client.Headers["X-Workspace-Token"] = entryToken;
        client.Headers[HttpRequestHeader.ContentType] = "application/json";
        string response = await client.UploadStringTaskAsync(new Uri(Origin + "/api/desktopHost"), "POST",
          "{\"id\":\"" + hostId + "\",\"open\":" + (open ? "true" : "false") + "}");
        // Only open pulses update the expired state, and only while the window and its WebView2
        // still exist.
        if (open && !IsDisposed && view.CoreWebView2 != null) {
          bool expired = response.Contains("\"sessionExpired\":true");
          if (expired && !reportedExpired) view.CoreWebView2.PostWebMessageAsString("session-expired");
          reportedExpired = expired;
        }
      }
    } catch (WebException) {}
  }


  /// <summary>
  /// Builds the caption row: the three buttons on the right, then a task link and a work title that
  /// stay hidden until the page sends names.
  /// </summary>
  void SetupFrame() {
    BackColor = Color.White;
    ResizeRedraw = true;
    frameTips = new ToolTip();
    minControl = MakeCaptionButton("最小化", "\uE921", MinimizeCommand, false);
    maxControl = MakeCaptionButton("最大化", "\uE922", MaximizeCommand, true);
    closeControl = MakeCaptionButton("关闭", "\uE8BB", CloseCommand, false);
    taskCrumb = new LinkLabel { AutoSize = false, TextAlign = ContentAlignment.MiddleLeft, LinkBehavior = LinkBehavior.HoverUnderline, LinkColor = Color.FromArgb(26, 104, 75), Visible = false, Font = new Font("Microsoft YaHei UI", 9), AccessibleName = "任务中心" };
    // Clicks the page's own eyebrow link, unless a dialog is open in the page.
    taskCrumb.LinkClicked += async delegate { if (view.CoreWebView2 != null) await view.ExecuteScriptAsync("if(!document.querySelector('dialog[open]'))document.querySelector('#eyebrow a')?.click()"); };
    workTitle = new Label { AutoEllipsis = true, Visible = false, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(70, 91, 80), Font = taskCrumb.Font };
    Controls.Add(taskCrumb);
    Controls.Add(workTitle);
    Resize += delegate { LayoutFrame(); };
    Shown += delegate { LayoutFrame(); };
    Disposed += delegate { frameTips.Dispose(); };
  }
  /// <summary>
  /// The name serves as text, accessible name and tooltip. The close button hovers red with a white
  /// glyph.
  /// </summary>
  FrameButton MakeCaptionButton(string name, string glyph, int command, bool maximize) {
    FrameButton b = new FrameButton { Glyph = glyph, Text = name, AccessibleName = name, TabStop = false, FlatStyle = FlatStyle.Flat };
    b.FlatAppearance.BorderSize = 0;
    b.BackColor = Color.White; b.ForeColor = Color.FromArgb(32, 53, 44);
    b.Font = new Font("Segoe MDL2 Assets", 9F);
    b.FlatAppearance.MouseOverBackColor = command == CloseCommand ? Color.Firebrick : Color.FromArgb(229, 237, 232);
    if (command == CloseCommand) { b.MouseEnter += delegate { b.ForeColor = Color.White; }; b.MouseLeave += delegate { b.ForeColor = Color.FromArgb(32, 53, 44); }; }
    // Checked at click time, so the maximize button restores when the window is already maximized.
    b.Click += delegate { SystemCommand(maximize && IsZoomed(Handle) ? RestoreCommand : command); };
    frameTips.SetToolTip(b, name);
    Controls.Add(b);
    // Keeps the button above the docked view in z-order.
    b.BringToFront();
    return b;
  }
  /// <summary>
  /// The rail is 54 logical pixels when the client is at most 820 logical pixels wide, otherwise
  /// 186. At 144 DPI, a 1200-pixel client is under 1230, so the rail is 81 pixels.
  /// </summary>
  int RailWidth() { return Scaled(ClientSize.Width <= Scaled(820) ? 54 : 186); }
  void LayoutFrame() {
    // Skipped before SetupFrame, before the handle exists and while minimized.
    if (taskCrumb == null || !IsHandleCreated || WindowState == FormWindowState.Minimized) return;
    int height = Scaled(44), buttonWidth = Scaled(46), clientWidth = ClientSize.Width;
    int desk = RailWidth() + Scaled(22);
    // Top padding pushes the fill-docked view below the 44-pixel caption row.
    Padding = new Padding(0, height, 0, 0);
    closeControl.SetBounds(clientWidth - buttonWidth, 0, buttonWidth, height);
    maxControl.SetBounds(clientWidth - 2 * buttonWidth, 0, buttonWidth, height);
    minControl.SetBounds(clientWidth - 3 * buttonWidth, 0, buttonWidth, height);
    // E923 shows the restore glyph when maximized; E922 shows maximize.
    maxControl.Glyph = IsZoomed(Handle) ? "\uE923" : "\uE922";
    string actionLabel = IsZoomed(Handle) ? restoreLabel : maxLabel;
    // Updates only on change, so resizing does not reset the tooltip every time.
    if (maxControl.AccessibleName != actionLabel) {
      maxControl.Text = maxControl.AccessibleName = actionLabel;
      maxControl.Invalidate();
      frameTips.SetToolTip(maxControl, actionLabel);
    }
    int crumb = TextRenderer.MeasureText(taskCrumb.Text, taskCrumb.Font).Width + Scaled(5);
    taskCrumb.SetBounds(desk, 0, crumb, height);
    // The title gets its measured width, but no more than the space left before the buttons with
    // an 8-pixel gap, and never below zero.
    workTitle.SetBounds(desk + crumb, 0, Math.Min(TextRenderer.MeasureText(workTitle.Text, workTitle.Font).Width + Scaled(4), Math.Max(0, clientWidth - 3 * buttonWidth - desk - crumb - Scaled(8))), height);
    // Repaints only the caption row, where the rail and divider are drawn.
    Invalidate(new Rectangle(0, 0, clientWidth, height));
  }

  void CaptionMessage(object s, CoreWebView2WebMessageReceivedEventArgs e) {
    Uri u;
    // Ignores messages from any page not on the verified origin.
    if (!Uri.TryCreate(e.Source, UriKind.Absolute, out u) || u.GetLeftPart(UriPartial.Authority) != Origin) return;
    // Malformed JSON or a non-array payload is dropped without changing the caption.
    try { CaptionState(new JavaScriptSerializer().Deserialize<string[]>(e.WebMessageAsJson)); }
    catch (ArgumentException) {}
    catch (InvalidOperationException) {}
  }

  void CaptionState(string[] text) {
    // Expects [language, desk name, work title]; any other length is ignored.
    if (text == null || text.Length != 3) return;
    string language = text[0], deskName = text[1] ?? "", work = text[2] ?? "";
    // An empty language keeps the previous captionLanguage, but the labels below still switch to
    // simplified Chinese.
    if (!string.IsNullOrEmpty(language)) captionLanguage = language;
    // "en" gives English labels, "zh-Hant" traditional Chinese, and anything else simplified
    // Chinese.
    bool english = language == "en", hant = language == "zh-Hant";
    brandLabel = english ? "Xunsuo" : (hant ? "尋索工作台" : "寻索工作台");
    maxLabel = english ? "Maximize" : "最大化";
    restoreLabel = english ? "Restore" : (hant ? "還原" : "还原");
    minControl.Text = minControl.AccessibleName = english ? "Minimize" : "最小化";
    closeControl.Text = closeControl.AccessibleName = english ? "Close" : (hant ? "關閉" : "关闭");
    frameTips.SetToolTip(minControl, minControl.AccessibleName);
    frameTips.SetToolTip(closeControl, closeControl.AccessibleName);
    taskCrumb.Text = deskName; taskCrumb.AccessibleName = deskName; workTitle.Text = "›   " + work;
    // An empty desk name hides both the task link and the work title.
    taskCrumb.Visible = workTitle.Visible = deskName.Length > 0;
    frameTips.SetToolTip(workTitle, work);
    LayoutFrame();
  }

  /// <summary>
  /// Fills the caption part of the rail and draws the icon, centred in the narrow rail or 17 pixels
  /// in on the wide one. The brand text appears only on the wide rail, with a divider from the rail
  /// to the right edge.
  /// </summary>
  protected override void OnPaint(PaintEventArgs e) {
    base.OnPaint(e);
    if (!main || taskCrumb == null) return;
    int height = Scaled(44), rail = RailWidth();
    using (SolidBrush b = new SolidBrush(pine)) e.Graphics.FillRectangle(b, 0, 0, rail, height);
    int iconSize = Scaled(26), iconX = rail == Scaled(54) ? (rail - iconSize) / 2 : Scaled(17);
    e.Graphics.DrawIcon(BrandIcon, new Rectangle(iconX, (height - iconSize) / 2, iconSize, iconSize));
    if (rail > Scaled(60)) using (Font f = new Font("Microsoft YaHei UI", 11, FontStyle.Bold))
      TextRenderer.DrawText(e.Graphics, brandLabel, f, new Rectangle(iconX + iconSize + Scaled(8), 0, rail - iconX - iconSize - Scaled(8), height), Color.White, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    using (Pen line = new Pen(Color.FromArgb(219, 229, 222))) e.Graphics.DrawLine(line, rail, height - 1, ClientSize.Width, height - 1);
  }

  /// <summary>
  /// 274 is WM_SYSCOMMAND, so Windows carries out the command; a close this way passes through
  /// FormClosing like any user close.
  /// </summary>
  void SystemCommand(int command) { SendMessage(Handle, 274, (IntPtr)command, IntPtr.Zero); }
  /// <summary>
  /// Maps a hit code to its caption button; other codes give null.
  /// </summary>
  FrameButton CaptionButton(int hit) { return hit == CloseButton ? closeControl : hit == MinButton ? minControl : hit == MaxButton ? maxControl : null; }
  /// <summary>
  /// Handles non-client hover, since the buttons pass hit tests to the form. It restores the old
  /// button and highlights the new one.
  /// </summary>
  void HoverCaption(int hit) {
    if (hit == hoveredCaptionButton) return;
    FrameButton old = CaptionButton(hoveredCaptionButton);
    if (old != null) { old.BackColor = Color.White; old.ForeColor = Color.FromArgb(32, 53, 44); }
    FrameButton now = CaptionButton(hit);
    hoveredCaptionButton = now == null ? 0 : hit;
    if (now != null) {
      now.BackColor = now.FlatAppearance.MouseOverBackColor;
      if (now == closeControl) now.ForeColor = Color.White;
      // Flags 0x12 are TME_LEAVE and TME_NONCLIENT, asking for WM_NCMOUSELEAVE so the highlight is
      // cleared when the mouse leaves.
      MouseTrack track = new MouseTrack { size = Marshal.SizeOf(typeof(MouseTrack)), flags = 0x12, hwnd = Handle };
      TrackMouseEvent(ref track);
    }
  }

  protected override void WndProc(ref Message m) {
    if (!main) { base.WndProc(ref m); return; }
    // On WM_NCCALCSIZE the default frame is kept except the top, which is reset to the window top
    // so no system title bar shows. When maximized, the left inset is added back; for example, a
    // left edge at -8 with proposed left 0 gives top -8 + 8 = 0.
    if (m.Msg == 0x83 && m.WParam != IntPtr.Zero) {
      FrameRect source = (FrameRect)Marshal.PtrToStructure(m.LParam, typeof(FrameRect));
      base.WndProc(ref m);
      FrameRect proposed = (FrameRect)Marshal.PtrToStructure(m.LParam, typeof(FrameRect));
      proposed.top = source.top + (IsZoomed(m.HWnd) ? Math.Max(0, proposed.left - source.left) : 0);
      Marshal.StructureToPtr(proposed, m.LParam, false); m.Result = IntPtr.Zero; return;
    }
    // On WM_NCHITTEST, screen coordinates are read as signed 16-bit values so negative
    // multi-monitor positions survive.
    if (taskCrumb != null && m.Msg == 0x84) {
      long raw = m.LParam.ToInt64();
      Point p = PointToClient(new Point((short)(raw & 0xFFFF), (short)((raw >> 16) & 0xFFFF)));
      // Inside the caption row the default is a draggable caption. Buttons report their own codes,
      // the visible task link stays clickable client area, and the top 4 pixels resize when not
      // maximized.
      if (ClientRectangle.Contains(p) && p.Y < Scaled(44)) {
        int hit = Caption; if (closeControl.Bounds.Contains(p)) hit = CloseButton; else if (minControl.Bounds.Contains(p)) hit = MinButton;
        else if (taskCrumb.Visible && taskCrumb.Bounds.Contains(p)) hit = ClientHit; else if (maxControl.Bounds.Contains(p)) hit = MaxButton; else if (!IsZoomed(Handle) && p.Y < Scaled(4)) hit = TopEdge;
        m.Result = (IntPtr)hit; return;
      }
    }
    // WM_NCMOUSEMOVE carries the hit code in wParam; WM_NCMOUSELEAVE clears the hover.
    if (taskCrumb != null && m.Msg == 0xA0) HoverCaption(m.WParam.ToInt32());
    if (taskCrumb != null && m.Msg == 0x2A2) HoverCaption(0);
    // WM_NCLBUTTONDOWN on a caption button is taken over. Capturing the mouse makes the release
    // arrive here instead of running the default caption-button handling.
    if (m.Msg == 0xA1 && CaptionButton(m.WParam.ToInt32()) != null ) { pressedCaptionButton = m.WParam.ToInt32(); Capture = true; m.Result = IntPtr.Zero; return; }
    // WM_LBUTTONUP gives client coordinates, and WM_NCLBUTTONUP gives screen coordinates that need
    // converting. The click fires only if the mouse is released over the same button.
    if (pressedCaptionButton != 0 && (m.Msg == 0x202 || m.Msg == 0xA2)) {
      long raw = m.LParam.ToInt64(); Point p = new Point((short)(raw & 0xFFFF), (short)((raw >> 16) & 0xFFFF));
      if (m.Msg == 0xA2) p = PointToClient(p);
      FrameButton button = CaptionButton(pressedCaptionButton); pressedCaptionButton = 0; Capture = false;
      if (button.Bounds.Contains(p)) button.PerformClick(); m.Result = IntPtr.Zero; return;
    }
    // WM_CAPTURECHANGED cancels a pending press.
    if (m.Msg == 0x215) pressedCaptionButton = 0;
    base.WndProc(ref m);
    // WM_DPICHANGED is laid out again after the default handling has resized the window.
    if (m.Msg == 0x2E0) LayoutFrame();
  }

  static string ProfileDir() {
    string local = Environment.GetEnvironmentVariable("LOCALAPPDATA");
    // Falls back to the shell folder when the variable is empty; GetFullPath turns a relative
    // value into an absolute one.
    if (string.IsNullOrEmpty(local)) local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    return Path.Combine(Path.GetFullPath(local), "BriririoCloudClient");
  }

  async Task Open(string address) {
    if (main) {
      // The first pulse and heartbeat start before WebView2 is created.
      entryToken = new Uri(address).Fragment.TrimStart('#');
      await HostPulse(true);
      heartbeat.Start();
    }
    // The primary and records windows share one profile folder, and so its cookies and storage;
    // other child windows use a separate folder.
    string profile = ProfileDir(), role = (main || records) ? "desktop-view" : "source-view";
    string directory = Path.Combine(profile, role);
    CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, directory, null);
    await view.EnsureCoreWebView2Async(environment);
    CoreWebView2 core = view.CoreWebView2;
    core.Settings.AreHostObjectsAllowed = false; core.Settings.IsWebMessageEnabled = main;
    if (main) {
      core.WebMessageReceived += CaptionMessage;
      // Marks top-level documents with a native-frame class and asks the page to send its caption
      // state.
      await core.AddScriptToExecuteOnDocumentCreatedAsync("if(window===top)document.addEventListener('DOMContentLoaded',()=>{document.documentElement.classList.add('xs-native');window.updateDeskCaption?.()},{once:true})");
    }
    CoreWebView2Settings settings = core.Settings;
    settings.IsStatusBarEnabled = false; settings.AreDefaultContextMenusEnabled = false;
    settings.AreDevToolsEnabled = false; settings.AreBrowserAcceleratorKeysEnabled = false;
    settings.IsZoomControlEnabled = false; settings.IsPinchZoomEnabled = false; settings.IsSwipeNavigationEnabled = false;
    view.ZoomFactor = 1.0;
    // Blocks F12, Ctrl+U and Ctrl+Shift+I, J and C inside the page.
    await core.AddScriptToExecuteOnDocumentCreatedAsync("document.addEventListener('keydown',e=>{const k=e.key.toLowerCase();if(k==='f12'||(e.ctrlKey&&(k==='u'||e.shiftKey&&['i','j','c'].includes(k)))){e.preventDefault();e.stopImmediatePropagation()}},true);");
    // The handlers are attached before Navigate, so the first navigation is checked as well.
    core.NavigationStarting += Lock;
    core.NewWindowRequested += OpenWindow;
    core.Navigate(address);
  }

  async void OpenWindow(object s, CoreWebView2NewWindowRequestedEventArgs e) {
    // Marked handled so WebView2 never opens its own popup. A URL that does not parse is dropped.
    e.Handled = true; Uri u;
    if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out u)) return;
    // Records URLs open a records window only when requested from the primary or a records window.
    // Other URLs must be https and open a profile or work window on this window's screen.
    bool records = (main || this.records) && IsRecords(u);
    if (!records && (u.Scheme != "https")) return;
    Desktop child = new Desktop(false, records ? "records" : WindowKind(u), Screen.FromControl(this));
    child.Show(this);
    // A child that fails to open is closed rather than left blank.
    try { await child.Open(u.AbsoluteUri); } catch { child.Close(); }
  }

  void Lock(object s, CoreWebView2NavigationStartingEventArgs e) {
    Uri u;
    // The primary window stays on the verified origin, records windows stay on records URLs, and
    // other windows stay on https. An address that does not parse is cancelled.
    if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out u) || (main ? u.GetLeftPart(UriPartial.Authority) != Origin : (records ? !IsRecords(u) : u.Scheme != "https"))) e.Cancel = true;
  }
}
