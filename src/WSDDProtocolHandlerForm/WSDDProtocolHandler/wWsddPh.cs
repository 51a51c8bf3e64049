/*
 * Main window that, once shown, runs Funkce.Proved on a background STA thread and then closes
 * itself. It implements IGuiThread, so the function can marshal work to the GUI through Proved,
 * put status text in the label and have server errors shown.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using RalraVel.Data;

namespace WSDDProtocolHandler
{
  /// <summary>
  /// Hlavní okno komunikátoru: po zobrazení provede funkci mimo vlákno gui a pak se zavře.
  /// </summary>
  public class wWsddPh : Form, IGuiThread
  {
    private Label lbZprava;

    public IFunkce Funkce { get; set; }

    public wWsddPh()
    {
      Text = "RalraVel WSDD";
      Icon = Properties.Resources.favicon;
      ClientSize = new Size(320, 60);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      ShowInTaskbar = false;
      StartPosition = FormStartPosition.CenterScreen;
      lbZprava = new Label() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Text = "Komunikace se spisovkou." };
      Controls.Add(lbZprava);
    }

    protected override void OnShown(EventArgs e)
    {
      base.OnShown(e);
      // Funkce must be set before the window is shown. The thread always ends by marshalling Close
      // to the GUI, and after an exception it first shows the error.
      var vlakno = new Thread(() =>
      {
        try
        {
          Funkce.Proved();
        }
        catch (Exception ex)
        {
          Proved(() => wEx.ShowDialog(this, ex));
        }
        Proved(Close);
      });
      vlakno.IsBackground = true;
      // STA is needed so the function can open windows and use the clipboard from this thread.
      vlakno.SetApartmentState(ApartmentState.STA);
      vlakno.Start();
    }

    public void Proved(Action a)
    {
      // Invoke blocks until the action has run on the GUI thread, so a dialog shown through it is
      // closed before the worker continues.
      if (InvokeRequired)
        Invoke(a);
      else
        a();
    }

    public IWin32Window Window
    {
      get { return this; }
    }

    public virtual void ShowBalloon(string title, string body, int milis)
    {
      Proved(() => lbZprava.Text = title + Environment.NewLine + body);
    }

    public bool ShowWhenError(WSDDRespBase baseResp)
    {
      // A null response counts as an error but shows nothing. An empty Err means success and
      // returns false.
      if (baseResp == null)
        return true;
      if (string.IsNullOrEmpty(baseResp.Err))
        return false;
      Proved(() => MessageBox.Show(this, baseResp.Err, "Chyba", MessageBoxButtons.OK, MessageBoxIcon.Error));
      return true;
    }
  }
}
