/*
 * Tests the main window's shell around the web view: caption buttons and hit testing, which
 * caption messages are taken, where each window kind may navigate, which new-window requests open
 * owned windows, the tray round trip and the saved placement. Windows are built through Harness by
 * reflection and ended in finally blocks.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Xunit;

[Collection("desktop")]
public class WindowTests {
  [Fact]
  public void CaptionButtonsSitAtTheRightEdgeAndTheRailAndHitTestFollowTheLayout() {
    Harness.OnUi(async () => {
      Desktop window = Harness.New(true);
      window.Show();
      try {
        window.ClientSize = new Size(820, 600);
        Button close = Harness.Get<Button>(window, "closeControl"), max = Harness.Get<Button>(window, "maxControl"), min = Harness.Get<Button>(window, "minControl");
        // The buttons pack leftward from the right edge: close ends at the client width of 820,
        // maximize ends where close starts, and minimize ends where maximize starts.
        Assert.Equal(new[] { 820, close.Left, max.Left }, new[] { close.Right, max.Right, min.Right });
        Assert.Equal(54, Harness.Call(window, "RailWidth"));
        window.ClientSize = new Size(821, 600);
        // One more pixel, 821 against 820, widens the rail from 54 to 186.
        Assert.Equal(186, Harness.Call(window, "RailWidth"));
        Harness.Call(window, "CaptionState", new object[] { new[] { "en", "Desk", "Work" } });
        Func<Point, int> hit = p => {
          Point s = window.PointToScreen(p);
          // 0x84 is the Windows non-client hit-test message. Its lParam packs the screen point
          // with Y in the high 16 bits and X in the low 16, and the answer comes back in Result.
          object[] message = { Message.Create(window.Handle, 0x84, IntPtr.Zero, (IntPtr)((s.Y << 16) | s.X)) };
          Harness.Call(window, "WndProc", message);
          return ((Message)message[0]).Result.ToInt32();
        };
        Control crumb = Harness.Get<LinkLabel>(window, "taskCrumb");
        // Expected are the standard hit-test codes: close 20, minimize 8, maximize 9, client 1 for
        // the crumb so it stays clickable, and caption 2 for the empty point at (460, 20).
        Assert.Equal(new[] { 20, 8, 9, 1, 2 }, new Control[] { close, min, max, crumb, null }.Select(c => hit(c == null ? new Point(460, 20) : new Point(c.Left + c.Width / 2, c.Top + c.Height / 2))));
      } finally { Harness.End(window); }
    });
  }

  [Fact]
  public void CaptionTakesOnlyAThreePartMessageFromTheServiceOrigin() {
    Harness.OnUi(async () => {
      Desktop window = await Harness.OpenMain();
      try {
        Button close = Harness.Get<Button>(window, "closeControl");
        LinkLabel crumb = Harness.Get<LinkLabel>(window, "taskCrumb");
        Action<string, string> send = (source, json) => Harness.Raise<CoreWebView2WebMessageReceivedEventArgs>(Harness.Core(window), "WebMessageReceived", source, json);
        // A message from another origin and a two-part message are both ignored, so the close
        // button keeps its default name and the crumb stays hidden.
        send("https://elsewhere.example/desk", "[\"en\",\"Desk\",\"Work\"]");
        send(Desktop.Origin + "/desk", "[\"en\",\"Desk\"]");
        Assert.True(close.AccessibleName == "关闭" && !crumb.Visible);
        send(Desktop.Origin + "/desk", "[\"en\",\"Desk\",\"Work\"]");
        Assert.Equal(new[] { "Close", "Maximize", "Minimize" }, new[] { "closeControl", "maxControl", "minControl" }.Select(n => Harness.Get<Button>(window, n).AccessibleName));
        Assert.True(crumb.Visible && crumb.Text == "Desk");
      } finally { Harness.End(window); }
    });
  }

  [Fact]
  public void WebViewIsLockedDownAndEachWindowStaysOnItsAddresses() {
    Harness.OnUi(async () => {
      Desktop main = await Harness.OpenMain(), records = Harness.New(false, "records"), work = Harness.New(false, "work");
      string desk = Desktop.Origin + "/desk?inspect=1&task=7";
      try {
        foreach (var window in new[] { Tuple.Create(records, desk), Tuple.Create(work, "https://example.com/watch") }) {
          window.Item1.Show();
          await (Task)Harness.Call(window.Item1, "Open", window.Item2);
        }
        Func<Desktop, string, bool> cancelled = (window, uri) => Harness.Raise<CoreWebView2NavigationStartingEventArgs>(Harness.Core(window), "NavigationStarting", uri).Cancel;
        // Allowed: main on the service's desk page, records on its own records address, work on
        // another https address of its site. Refused: main off the service origin, records on the
        // plain desk page, work on plain http.
        Assert.False(cancelled(main, Desktop.Origin + "/desk") || cancelled(records, desk) || cancelled(work, "https://example.com/other"));
        Assert.True(cancelled(main, "https://example.com/") && cancelled(records, Desktop.Origin + "/desk") && cancelled(work, "http://example.com/other"));
        CoreWebView2Settings s = Harness.Core(main).Settings;
        Assert.False(s.IsStatusBarEnabled || s.AreDefaultContextMenusEnabled || s.AreDevToolsEnabled || s.AreBrowserAcceleratorKeysEnabled || s.IsZoomControlEnabled || s.IsPinchZoomEnabled);
      } finally {
        Harness.End(main); records.Dispose(); work.Dispose();
      }
    });
  }

  [Fact]
  public void MainWindowOpensRecordsAndProfileWindowsAndDropsPlainHttp() {
    Harness.OnUi(async () => {
      Desktop main = await Harness.OpenMain();
      try {
        foreach (string uri in new[] { Desktop.Origin + "/desk?inspect=1&task=7", "https://space.example.com/42", "http://example.com/x" })
          Assert.True(Harness.Raise<CoreWebView2NewWindowRequestedEventArgs>(Harness.Core(main), "NewWindowRequested", uri).Handled);
        // All three requests are marked handled, but only the records and profile addresses open
        // owned windows; the plain http one opens nothing.
        Assert.Equal(new[] { "任务与作品明细", "个人主页" }, main.OwnedForms.Select(f => f.Text));
      } finally {
        foreach (Form child in main.OwnedForms) child.Dispose();
        Harness.End(main);
      }
    });
  }

  [Fact]
  public void RecordsAddressesAndWindowKindsFollowTheirRules() {
    Desktop.Origin = "http://127.0.0.1:4000";
    Func<string, bool> records = u => (bool)Harness.Call(null, "IsRecords", new Uri(u.StartsWith("/") ? Desktop.Origin + u : u));
    // A records address is the desk path with inspect=1 plus either a positive task number or a
    // GUID in shared; task 0, inspect 10, a non-GUID shared value and port 4001 all fail.
    Assert.True(records("/desk?inspect=1&task=12") && records("/desk?shared=" + Guid.NewGuid() + "&inspect=1"));
    Assert.False(records("/desk?inspect=1&task=0") || records("/desk?inspect=1") || records("/desk?inspect=10&task=3") ||
      records("/desks?inspect=1&task=3") || records("/desk?inspect=1&shared=abc") || records("http://127.0.0.1:4001/desk?inspect=1&task=3"));
    string[] kinds = new[] { "https://space.example.com/1", "https://example.com/User/1", "https://example.com/channel/1", "https://example.com/@someone",
      "https://example.com/@someone/video/1", "https://example.com/watch?v=1" }.Select(u => (string)Harness.Call(null, "WindowKind", new Uri(u))).ToArray();
    // A space subdomain, a User or channel path and a bare @name are profiles; an @name video path
    // and a watch page are works.
    Assert.Equal(new[] { "profile", "profile", "profile", "profile", "work", "work" }, kinds);
  }

  [Fact]
  public void TrayChoiceHidesTheWindowAndTheTrayDoubleClickBringsItBack() {
    Harness.OnUi(async () => {
      Desktop window = await Harness.OpenMain();
      NotifyIcon tray = Harness.Get<NotifyIcon>(window, "tray");
      try {
        await Harness.Choose(window, 0);
        await Harness.Until(() => !window.Visible);
        Assert.True(tray.Visible);
        // OnDoubleClick is protected, so it is called by reflection to raise the tray icon's
        // double click.
        typeof(NotifyIcon).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tray, new object[] { EventArgs.Empty });
        Assert.True(window.Visible && !tray.Visible);
      } finally {
        tray.Visible = false;
        Harness.End(window);
      }
    });
  }

  [Fact]
  public void PlacementComesBackClampedAndIsNotSavedMinimizedOrSwitchedOff() {
    const string path = @"Software\Briririo\Cloud\WindowLayout\profile";
    Harness.OnUi(async () => {
      Environment.SetEnvironmentVariable("BRIRIRIO_TEMPORARY_LAYOUT", null);
      Rectangle work = Screen.PrimaryScreen.WorkingArea, placed = new Rectangle(work.X + 100, work.Y + 80, 700, 500);
      Func<Tuple<Rectangle, FormWindowState>> restored = () => {
        using (Desktop window = Harness.New(false, "profile")) {
          Harness.Call(window, "RestoreLayout", Screen.PrimaryScreen);
          return Tuple.Create(window.Bounds, window.WindowState);
        }
      };
      try {
        using (Desktop window = Harness.New(false, "profile")) {
          window.Bounds = placed;
          Harness.Call(window, "SaveLayout");
          Assert.Equal(Tuple.Create(placed, FormWindowState.Normal), restored());
          window.Bounds = new Rectangle(work.X, work.Y, 900, 600);
          window.WindowState = FormWindowState.Minimized;
          // A minimized save is dropped, and with saving switched off the next save is dropped
          // too, so the first placement comes back.
          Harness.Call(window, "SaveLayout");
          window.WindowState = FormWindowState.Normal;
          Environment.SetEnvironmentVariable("BRIRIRIO_TEMPORARY_LAYOUT", "1");
          Harness.Call(window, "SaveLayout");
          Assert.Equal(placed, restored().Item1);
        }
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path))
          foreach (var value in new[] { Tuple.Create("Width", 100), Tuple.Create("Height", 100), Tuple.Create("Left", 9000), Tuple.Create("Top", -300), Tuple.Create("Maximized", 1) })
            key.SetValue(value.Item1, value.Item2);
        // Worked case: 100 by 100 is raised to the 480 by 350 minimum, left 9000 is pulled in
        // until the right edge meets the working area's right, top -300 is clamped to its top, and
        // Maximized 1 restores maximized.
        Assert.Equal(Tuple.Create(new Rectangle(work.Right - 480, work.Y, 480, 350), FormWindowState.Maximized), restored());
      } finally {
        Registry.CurrentUser.DeleteSubKeyTree(path, false);
        Environment.SetEnvironmentVariable("BRIRIRIO_TEMPORARY_LAYOUT", "1");
      }
      await Task.CompletedTask;
    });
  }
}
