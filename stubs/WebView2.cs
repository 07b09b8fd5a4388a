// Stand-in for the Microsoft Edge WebView2 control, used only off Windows, where there is no Edge
// runtime. It holds just the members that Desktop.cs uses and renders nothing: the control paints the
// address of its page. Scripts run in the machine's Node.js through page-context.cjs, in one process a
// control that ends with it. Document-created scripts are kept but not run, as there is no document.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core {
  public class CoreWebView2EnvironmentOptions {}

  public class CoreWebView2Environment {
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options) {
      Directory.CreateDirectory(userDataFolder);
      return Task.FromResult(new CoreWebView2Environment());
    }
  }

  public class CoreWebView2Settings {
    public bool AreHostObjectsAllowed { get; set; } = true;
    public bool IsWebMessageEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool IsPinchZoomEnabled { get; set; } = true;
    public bool IsSwipeNavigationEnabled { get; set; } = true;
  }

  public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
    internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
    public string Source { get; }
    public string WebMessageAsJson { get; }
  }

  public class CoreWebView2NavigationStartingEventArgs : EventArgs {
    internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
    public string Uri { get; }
    public bool Cancel { get; set; }
  }

  public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
    internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
    public string Uri { get; }
    public bool Handled { get; set; }
  }

  public class WebView2RuntimeNotFoundException : Exception {
    public WebView2RuntimeNotFoundException(string message, Exception inner) : base(message, inner) {}
  }

  public class CoreWebView2 {
    readonly WinForms.WebView2 view;
    readonly List<string> documentScripts = new List<string>();
    internal CoreWebView2(WinForms.WebView2 control) { view = control; }
    public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    // The page raises WebMessageReceived and NewWindowRequested; with no page here, only a test does.
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

    public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string script) {
      documentScripts.Add(script);
      return Task.FromResult(documentScripts.Count.ToString());
    }

    public void Navigate(string uri) {
      CoreWebView2NavigationStartingEventArgs e = new CoreWebView2NavigationStartingEventArgs(uri);
      NavigationStarting?.Invoke(this, e);
      if (!e.Cancel) view.TakePage(uri);
    }

    public void PostWebMessageAsString(string text) {
      view.ExecuteScriptAsync("chrome.webview.dispatchEvent(new MessageEvent('message',{data:" + new JavaScriptSerializer().Serialize(text) + "}))");
    }
  }
}

namespace Microsoft.Web.WebView2.WinForms {
  public class WebView2 : Control {
    Process node;
    StreamWriter scripts;
    Task<string> lastScript = Task.FromResult("null");
    readonly object order = new object();
    string page = "";
    public CoreWebView2 CoreWebView2 { get; private set; }
    public double ZoomFactor { get; set; } = 1.0;

    // Taking a page also sets the address that the page's fetch resolves against.
    internal void TakePage(string address) {
      page = address;
      Invalidate();
      ExecuteScriptAsync("location=" + new JavaScriptSerializer().Serialize(address));
    }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
      ProcessStartInfo start = new ProcessStartInfo("node", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "page-context.cjs") + "\"") {
        UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
      // Node.js is this stand-in's runtime, so without it the runtime is missing.
      try { node = Process.Start(start); }
      catch (Win32Exception e) { throw new WebView2RuntimeNotFoundException("Node.js was not found.", e); }
      scripts = new StreamWriter(node.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
      CoreWebView2 = new CoreWebView2(this);
      return Task.CompletedTask;
    }

    // Scripts run one after another in the order they are given, each answered by one line.
    public Task<string> ExecuteScriptAsync(string script) {
      string line = new JavaScriptSerializer().Serialize(script);
      lock (order) {
        if (node == null) return Task.FromResult("null");
        return lastScript = lastScript.ContinueWith(previous => { scripts.WriteLine(line); return node.StandardOutput.ReadLine() ?? "null"; });
      }
    }

    protected override void OnPaint(PaintEventArgs e) {
      base.OnPaint(e);
      TextRenderer.DrawText(e.Graphics, page, Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    protected override void Dispose(bool disposing) {
      if (disposing && node != null) {
        if (!node.HasExited) node.Kill();
        node.Dispose();
      }
      base.Dispose(disposing);
    }
  }
}
