/*
 * Modal error dialog for an exception. It lists one line per exception in the InnerException
 * chain, outermost first, giving the message and full type name. A blank line and the full
 * ToString text follow, in a read-only, scrollable, unwrapped text box with an OK button.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace WSDDProtocolHandler
{
  /// <summary>
  /// Zobrazení chyby včetně vnitřních výjimek.
  /// </summary>
  public class wEx : Form
  {
    private wEx(Exception ex)
    {
      Text = "Chyba komunikátoru";
      ClientSize = new Size(520, 260);
      StartPosition = FormStartPosition.CenterScreen;
      var sb = new StringBuilder();
      for (var e = ex; e != null; e = e.InnerException)
        sb.AppendLine(e.Message + " (" + e.GetType().FullName + ")");
      sb.AppendLine().Append(ex.ToString());
      var tbChyba = new TextBox() { Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both, Text = sb.ToString(), Location = new Point(10, 10), Size = new Size(500, 205) };
      var btOk = new Button() { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(430, 225), Size = new Size(80, 25) };
      // Enter closes the dialog through OK.
      AcceptButton = btOk;
      Controls.AddRange(new Control[] { tbChyba, btOk });
      ActiveControl = btOk;
    }

    public static void ShowDialog(IWin32Window owner, Exception ex)
    {
      // A form shown with ShowDialog is not disposed on close, so the using block releases it.
      using (var w = new wEx(ex))
        w.ShowDialog(owner);
    }
  }
}
