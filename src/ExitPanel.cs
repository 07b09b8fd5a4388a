using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

// The panel that the user's close of the main window opens: minimize to the tray, pause the jobs and
// then exit, or stay. Its texts follow the caption language as CaptionState does.
internal class ExitPanel : Form {
  internal bool ToTray { get; private set; }
  internal bool ExitReady { get; private set; }

  internal ExitPanel(Icon icon, string language, Func<Task<bool>> pause, float scale) {
    bool english = language == "en", hant = language == "zh-Hant";
    Func<int, int> s = n => (int)Math.Round(n * scale);
    Text = english ? "Close Xunsuo" : (hant ? "關閉尋索工作台" : "关闭寻索工作台");
    FormBorderStyle = FormBorderStyle.FixedDialog;
    MaximizeBox = MinimizeBox = ShowInTaskbar = false;
    Font = new Font(Font.FontFamily, 9 * scale);
    ClientSize = new Size(s(420), s(214));
    Controls.Add(new PictureBox { Image = icon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(s(20), s(20), s(48), s(48)) });
    Controls.Add(new Label { Bounds = new Rectangle(s(84), s(20), s(316), s(48)), TextAlign = ContentAlignment.MiddleLeft,
      Text = english ? "Jobs may still be running. What would you like to do?" : (hant ? "任務可能仍在執行，您想要怎麼做？" : "任务可能仍在运行，您想要怎么做？") });
    Label failed = new Label { Bounds = new Rectangle(s(84), s(70), s(316), s(22)), ForeColor = Color.Firebrick, Visible = false,
      Text = english ? "Pausing failed. Please try again." : (hant ? "暫停失敗，請重試。" : "暂停失败，请重试。") };
    Controls.Add(failed);
    Button tray = Choice(english ? "Minimize to tray" : (hant ? "最小化到系統匣" : "最小化到托盘"), s(100), s);
    Button exit = Choice(english ? "Pause running and queued jobs, then exit" : (hant ? "暫停執行中和排隊的任務後退出" : "暂停运行中和排队的任务后退出"), s(136), s);
    Button stay = Choice(english ? "Stay" : "留下", s(172), s);
    tray.Click += delegate { ToTray = true; Close(); };
    stay.Click += delegate { Close(); };
    exit.Click += async delegate {
      // The choices stay disabled while the jobs are paused, and come back only when pausing fails.
      tray.Enabled = exit.Enabled = stay.Enabled = failed.Visible = false;
      if (await pause()) { ExitReady = true; Close(); return; }
      tray.Enabled = exit.Enabled = stay.Enabled = failed.Visible = true;
    };
  }

  Button Choice(string text, int top, Func<int, int> s) {
    Button b = new Button { Text = text, Bounds = new Rectangle(s(20), top, s(380), s(30)) };
    Controls.Add(b);
    return b;
  }
}
