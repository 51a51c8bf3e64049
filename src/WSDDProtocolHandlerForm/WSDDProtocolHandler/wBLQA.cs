/*
 * Shows a modal dialog with the collision text, one button per option of a CopyMoveIssue and an
 * optional abort button, then writes the chosen index back into the issue's VybranaMoznost.
 */
using System.Drawing;
using System.Windows.Forms;
using RalraVel.D2.Doc;

namespace WSDDProtocolHandler
{
  /// <summary>
  /// Dotaz na řešení kolize při nahrávání adresáře (jedno tlačítko na možnost, případně přerušení).
  /// </summary>
  public class wBLQA : Form
  {
    private wBLQA(CopyMoveIssue issue, string btPrerusit)
    {
      Text = "Kolize při nahrávání";
      FormBorderStyle = FormBorderStyle.FixedDialog;
      StartPosition = FormStartPosition.CenterScreen;
      var pnl = new FlowLayoutPanel() { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft };
      Controls.Add(new Label() { Text = issue.Text, Dock = DockStyle.Fill, Padding = new Padding(10) });
      Controls.Add(pnl);
      // Preset to -1 so that closing the window without pressing a button counts as abort, the
      // same value the abort button sets.
      issue.VybranaMoznost = -1;
      if (btPrerusit != null)
        pnl.Controls.Add(Tlacitko(btPrerusit, () => issue.VybranaMoznost = -1));
      // The panel flows right to left, and the abort button is added first, so it sits rightmost.
      // The reverse loop then places option 0 leftmost.
      for (int i = issue.Moznosti.Length - 1; i >= 0; i--)
      {
        int moznost = i;
        pnl.Controls.Add(Tlacitko(issue.Moznosti[i], () => issue.VybranaMoznost = moznost));
      }
      // Each button gets 130 pixels, with a minimum width of 420: three options plus abort give
      // max(420, 520) = 520.
      ClientSize = new Size(System.Math.Max(420, 130 * (pnl.Controls.Count)), 130);
    }

    private Button Tlacitko(string text, System.Action akce)
    {
      var bt = new Button() { Text = text, AutoSize = true, MinimumSize = new Size(110, 28) };
      bt.Click += (s, e) =>
      {
        akce();
        DialogResult = DialogResult.OK;
      };
      return bt;
    }

    public static void Show(IWin32Window owner, CopyMoveIssue issue, string btPrerusit)
    {
      using (var w = new wBLQA(issue, btPrerusit))
        w.ShowDialog(owner);
    }
  }
}
