using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The local service stand-in for all tests, in a profile folder of their own, with its log kept.
// It is started as the program's runtime would start it, and ended by its process id.
public sealed class Service : IDisposable {
  internal static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
  internal readonly ConcurrentQueue<string> Log = new ConcurrentQueue<string>();
  readonly Process process;

  public Service() {
    Environment.SetEnvironmentVariable("LOCALAPPDATA", Harness.Fresh());
    // Windows that tests close save no placement, but for the layout test's own.
    Environment.SetEnvironmentVariable("BRIRIRIO_TEMPORARY_LAYOUT", "1");
    process = Process.Start(new ProcessStartInfo(Path.Combine(Bin, "runtime/node.exe"), "app/member/online-client.cjs") {
      WorkingDirectory = Bin, UseShellExecute = false, RedirectStandardOutput = true });
    process.OutputDataReceived += (s, e) => { if (e.Data != null) Log.Enqueue(e.Data); };
    process.BeginOutputReadLine();
    Harness.Until(() => File.Exists(Path.Combine(Harness.Profile, "instance.json"))).Wait();
  }

  public void Dispose() {
    process.Kill();
    process.Dispose();
    Directory.Delete(Harness.Root, true);
  }
}

[CollectionDefinition("desktop")]
public class DesktopCollection : ICollectionFixture<Service> {}

static class Harness {
  const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
  static readonly SynchronizationContext ui = StartUi();

  internal static string Profile => Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA"), "BriririoCloudClient");

  internal static readonly string Root = Path.Combine(Path.GetTempPath(), "desktop-tests-" + Guid.NewGuid().ToString("N"));

  internal static string Fresh() {
    string folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
    Directory.CreateDirectory(folder);
    return folder;
  }

  // WinForms wants one thread with a message loop; every test body runs on it.
  static SynchronizationContext StartUi() {
    SynchronizationContext context = null;
    using (ManualResetEventSlim ready = new ManualResetEventSlim()) {
      Thread thread = new Thread(() => {
        context = new WindowsFormsSynchronizationContext();
        SynchronizationContext.SetSynchronizationContext(context);
        ready.Set();
        Application.Run();
      }) { IsBackground = true };
      thread.SetApartmentState(ApartmentState.STA);
      thread.Start();
      ready.Wait();
    }
    return context;
  }

  internal static void OnUi(Func<Task> body) {
    TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
    ui.Post(async delegate {
      try { await body(); done.SetResult(true); } catch (Exception e) { done.SetException(e); }
    }, null);
    if (!done.Task.Wait(TimeSpan.FromSeconds(60))) throw new TimeoutException();
  }

  internal static async Task Until(Func<bool> probe) {
    for (int i = 0; i < 400 && !probe(); i++) await Task.Delay(50);
    Assert.True(probe());
  }

  // Ends the services that the program itself started, by their process ids.
  internal static void EndStarted() {
    foreach (string folder in Directory.GetDirectories("/proc")) {
      int id;
      try {
        if (int.TryParse(Path.GetFileName(folder), out id) && File.ReadAllText(Path.Combine(folder, "cmdline")).Contains(Path.Combine(Service.Bin, "app/member/online-client.cjs")))
          Process.GetProcessById(id).Kill();
      } catch (IOException) {}
    }
  }

  // A window that a test leaves is ended without the exit panel and without its heartbeat.
  internal static void End(Desktop window) {
    Get<System.Windows.Forms.Timer>(window, "heartbeat").Stop();
    window.Dispose();
  }

  internal static Desktop New(bool main, string kind = "main") {
    return (Desktop)Activator.CreateInstance(typeof(Desktop), All, null, new object[] { main, kind, null }, null);
  }

  // Opens a main window as Main does: Entry finds the service, and Open takes its address.
  internal static async Task<Desktop> OpenMain() {
    Desktop window = New(true);
    window.Show();
    await (Task)Call(window, "Open", await (Task<string>)Call(null, "Entry"));
    return window;
  }

  // Closes the window as its user does, with the caption's close button, and takes a choice of the
  // exit panel: 0 to the tray, 1 pause and exit, 2 stay.
  internal static async Task Choose(Desktop window, int choice) {
    Get<Button>(window, "closeControl").PerformClick();
    ExitPanel panel = null;
    await Until(() => (panel = window.OwnedForms.OfType<ExitPanel>().FirstOrDefault()) != null);
    panel.Controls.OfType<Button>().ElementAt(choice).PerformClick();
  }

  internal static CoreWebView2 Core(Desktop window) {
    return Get<WebView2>(window, "view").CoreWebView2;
  }

  internal static object Call(object target, string name, params object[] arguments) {
    return typeof(Desktop).GetMethod(name, All).Invoke(target, arguments);
  }

  internal static T Get<T>(object target, string name) {
    return (T)target.GetType().GetField(name, All).GetValue(target);
  }

  // Raises a web view event as the page would, with event arguments that only the page makes.
  internal static T Raise<T>(object core, string name, params object[] arguments) {
    T e = (T)Activator.CreateInstance(typeof(T), All, null, arguments, null);
    ((Delegate)core.GetType().GetField(name, All).GetValue(core))?.DynamicInvoke(core, e);
    return e;
  }
}
