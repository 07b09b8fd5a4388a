/*
 * Drives the exit panel through each choice in English at scale 1, clicking its buttons as a user
 * would and checking which outcome flag it closes with. A pause result held back by a
 * TaskCompletionSource shows the disabled wait, the failure path and the retry.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[Collection("desktop")]
public class ExitPanelTests {
  static ExitPanel Panel(Func<Task<bool>> pause) {
    ExitPanel panel = new ExitPanel(Desktop.BrandIcon, "en", pause, 1f);
    panel.Show();
    return panel;
  }

  /// <summary>
  /// Buttons are found by the start of their English text, so changing those texts breaks these
  /// lookups.
  /// </summary>
  static Button Choice(ExitPanel panel, string text) {
    return panel.Controls.OfType<Button>().Single(b => b.Text.StartsWith(text));
  }

  [Fact]
  public void EachChoiceClosesWithItsOutcomeAndAFailedPauseStaysOpen() {
    Harness.OnUi(async () => {
      ExitPanel tray = Panel(() => Task.FromResult(true));
      Choice(tray, "Minimize").PerformClick();
      Assert.True(tray.IsDisposed && tray.ToTray && !tray.ExitReady);

      foreach (Action<ExitPanel> leave in new Action<ExitPanel>[] { p => Choice(p, "Stay").PerformClick(), p => p.Close() }) {
        ExitPanel stay = Panel(() => Task.FromResult(true));
        leave(stay);
        Assert.True(stay.IsDisposed && !stay.ToTray && !stay.ExitReady);
      }

      TaskCompletionSource<bool> pausing = new TaskCompletionSource<bool>();
      ExitPanel exit = Panel(() => pausing.Task);
      Choice(exit, "Pause").PerformClick();
      Assert.All(exit.Controls.OfType<Button>(), b => Assert.False(b.Enabled));
      pausing.SetResult(false);
      await Harness.Until(() => Choice(exit, "Stay").Enabled);
      Assert.True(exit.Visible && !exit.ExitReady);
      Assert.Contains(exit.Controls.OfType<Label>(), l => l.Visible && l.Text.StartsWith("Pausing failed"));

      // The pause delegate reads this variable each time it is called, so the second click awaits
      // the new source and not the one already answered false.
      pausing = new TaskCompletionSource<bool>();
      Choice(exit, "Pause").PerformClick();
      pausing.SetResult(true);
      await Harness.Until(() => exit.IsDisposed);
      Assert.True(exit.ExitReady && !exit.ToTray);
    });
  }
}
