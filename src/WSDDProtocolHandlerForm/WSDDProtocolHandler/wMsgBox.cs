/*
 * Small fixed dialog that reports the outcome of an action. Null arguments fall back to defaults,
 * and when no message is given, the text is chosen from the action code.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WSDDProtocolHandler
{
  /// <summary>
  /// Oznámení o výsledku činnosti komunikátoru (instalace, odinstalace).
  /// </summary>
  public class wMsgBox : Form
  {
    public wMsgBox(string cinost, string nadpis, string zprava, string btText, Icon ikona)
    {
      Text = nadpis ?? "RalraVel WSDD";
      Icon = ikona ?? Properties.Resources.favicon;
      ClientSize = new Size(360, 110);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      StartPosition = FormStartPosition.CenterScreen;
      if (zprava == null)
      {
        // String == compares values. An unknown code such as X gives "Činnost X byla provedena."
        if (cinost == Program.FNC_INSTALL)
          zprava = "Komunikátor byl nainstalován jako obsluha protokolu wsdd:.";
        else if (cinost == Program.FNC_UNINSTALL)
          zprava = "Komunikátor byl odinstalován, protokol wsdd: již neobsluhuje.";
        else
          zprava = "Činnost " + cinost + " byla provedena.";
      }
      var lbZprava = new Label() { Text = zprava, Location = new Point(10, 10), Size = new Size(340, 55) };
      // Setting DialogResult on the button closes the dialog without a handler, and AcceptButton
      // lets Enter do the same.
      var btOk = new Button() { Text = btText ?? "OK", DialogResult = DialogResult.OK, Location = new Point(270, 75), Size = new Size(80, 25) };
      AcceptButton = btOk;
      Controls.AddRange(new Control[] { lbZprava, btOk });
    }
  }
}
