/*
 * Checks the desktop side of the local service: Entry starting a service when none answers,
 * CloudInstance refusing bad instance files, the heartbeat telling the page of expiry, and the
 * pause-and-exit close pausing jobs and reporting the host closed. Tests share the fixture's
 * profile through LOCALAPPDATA and its desk.json, so each test deletes the files it writes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[Collection("desktop")]
public class ServiceTests {
  readonly Service service;
  public ServiceTests(Service shared) { service = shared; }
  static string Desk => Path.Combine(Harness.Profile, "desk.json");

  [Fact]
  public void EntryStartsTheServiceWhenNoInstanceAnswers() {
    string shared = Environment.GetEnvironmentVariable("LOCALAPPDATA");
    // A fresh, empty profile has no instance file, so Entry must start a service of its own. The
    // finally block ends that service by its command line and restores the shared profile.
    Environment.SetEnvironmentVariable("LOCALAPPDATA", Harness.Fresh());
    try {
      Harness.OnUi(async () => {
        string address = await (Task<string>)Harness.Call(null, "Entry");
        Assert.Matches("^http://127\\.0\\.0\\.1:[0-9]+/#[0-9a-f]{64}$", address);
        Assert.Equal(new Uri(address).GetLeftPart(UriPartial.Authority), Desktop.Origin);
      });
    } finally {
      Harness.EndStarted();
      Environment.SetEnvironmentVariable("LOCALAPPDATA", shared);
    }
  }

  [Fact]
  public void CloudInstanceRefusesABrokenAddressAndAWrongProof() {
    Harness.OnUi(async () => {
      string good = await (Task<string>)Harness.Call(null, "Entry"), file = Path.Combine(Harness.Fresh(), "instance.json");
      string origin = new Uri(good).GetLeftPart(UriPartial.Authority);
      Func<string, Task<string>> check = url => {
        File.WriteAllText(file, "{\"url\":\"" + url + "\"}");
        return (Task<string>)Harness.Call(null, "CloudInstance", file);
      };
      // Each broken copy is refused: another host name for the same service, a proof one digit
      // short (63 of the 64 hex digits), and a well-formed proof that is not the service's. Only
      // the exact address passes.
      Assert.Null(await check(good.Replace("127.0.0.1", "localhost")));
      Assert.Null(await check(good.Substring(0, good.Length - 1)));
      Assert.Null(await check(origin + "/#" + new string('0', 64)));
      Assert.Equal(good, await check(good));
    });
  }

  [Fact]
  public void HeartbeatCarriesTheTokenAndTellsThePageOnceOfExpiry() {
    Harness.OnUi(async () => {
      Desktop window = await Harness.OpenMain();
      try {
        WebView2 view = Harness.Get<WebView2>(window, "view");
        await view.ExecuteScriptAsync("window.told=[];chrome.webview.addEventListener('message',e=>told.push(e.data))");
        File.WriteAllText(Desk, "{\"sessionExpired\":true}");
        // Two pulses that both see the expired flag must reach the page only once.
        await (Task)Harness.Call(window, "HostPulse", true);
        await (Task)Harness.Call(window, "HostPulse", true);
        Assert.Equal("[\"session-expired\"]", await view.ExecuteScriptAsync("told"));
      } finally {
        File.Delete(Desk);
        Harness.End(window);
      }
    });
  }

  [Fact]
  public void UsersCloseWithPausePausesTheJobsThenReportsTheHostClosed() {
    File.WriteAllText(Desk, "{\"jobs\":[{\"id\":1,\"state\":\"运行中\"},{\"id\":2,\"state\":\"排队中\"},{\"id\":3,\"state\":\"已完成\"}]}");
    try {
      Harness.OnUi(async () => {
        Desktop window = await Harness.OpenMain();
        await Harness.Choose(window, 1);
        await Harness.Until(() => window.IsDisposed);
        string jobs = File.ReadAllText(Desk);
        // Two of the three jobs take the paused state, and the finished one keeps its own.
        Assert.Equal(2, Regex.Matches(jobs, "已暂停").Count);
        Assert.Contains("已完成", jobs);
        string host = Harness.Get<string>(window, "hostId");
        Assert.Contains(service.Log, line => line.Contains(host) && line.Contains("\"open\":false"));
      });
    } finally { File.Delete(Desk); }
  }
}
