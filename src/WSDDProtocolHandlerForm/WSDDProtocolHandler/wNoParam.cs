/*
 * Start window used when no parameters are given: two buttons run Program's install or uninstall
 * action and report the result in a wMsgBox.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace WSDDProtocolHandler
{
  /// <summary>
  /// Okno spuštění bez parametrů: instalace a odinstalace protokolu wsdd:.
  /// </summary>
  public class wNoParam : Form
  {
    public wNoParam()
    {
      Text = "RalraVel WSDD";
      Icon = Properties.Resources.favicon;
      ClientSize = new Size(360, 90);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      StartPosition = FormStartPosition.CenterScreen;
      var lbInfo = new Label() { Text = "Komunikátor spisovky obsluhuje odkazy wsdd:.", Location = new Point(10, 10), Size = new Size(340, 25) };
      var btInstalovat = new Button() { Text = "Instalovat", Location = new Point(10, 50), Size = new Size(160, 28) };
      var btOdinstalovat = new Button() { Text = "Odinstalovat", Location = new Point(190, 50), Size = new Size(160, 28) };
      btInstalovat.Click += (s, e) => Proved(Program.FNC_INSTALL, Program.autoInstall);
      btOdinstalovat.Click += (s, e) => Proved(Program.FNC_UNINSTALL, Program.autoUninstall);
      Controls.AddRange(new Control[] { lbInfo, btInstalovat, btOdinstalovat });
    }

    /// <summary>
    /// The success box appears only if the action returns normally. Any exception skips it and goes
    /// to wEx.ShowDialog instead, and this window stays open for another attempt.
    /// </summary>
    private void Proved(string cinost, Action akce)
    {
      try
      {
        akce();
        using (var wmb = new wMsgBox(cinost, null, null, null, null))
          wmb.ShowDialog(this);
      }
      catch (Exception ex)
      {
        wEx.ShowDialog(this, ex);
      }
    }
  }
}
