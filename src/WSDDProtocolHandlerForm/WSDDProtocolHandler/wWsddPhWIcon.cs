/*
 * Variant of the main window that also shows a tray icon, repeats each status message as a balloon
 * tip, and removes the icon when the window closes.
 */
using System;
using System.Windows.Forms;

namespace WSDDProtocolHandler
{
  /// <summary>
  /// Hlavní okno komunikátoru s ikonou v oznamovací oblasti (podepisování EPR).
  /// </summary>
  public class wWsddPhWIcon : wWsddPh
  {
    private NotifyIcon ikona;

    public wWsddPhWIcon()
    {
      ikona = new NotifyIcon() { Icon = Properties.Resources.favicon, Text = "RalraVel WSDD", Visible = true };
    }

    public override void ShowBalloon(string title, string body, int milis)
    {
      base.ShowBalloon(title, body, milis);
      Proved(() => ikona.ShowBalloonTip(milis, title, body, ToolTipIcon.Info));
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
      // The icon is hidden and disposed here; otherwise it would outlive the window in the tray.
      ikona.Visible = false;
      ikona.Dispose();
      base.OnFormClosed(e);
    }
  }
}
