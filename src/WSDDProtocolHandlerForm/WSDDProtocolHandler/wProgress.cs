/*
 * Fixed progress dialog with no control box. Callers set Hlaseni and Progress and poll ChceZrusit,
 * because the Zrušit button only raises that flag and never closes the window.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WSDDProtocolHandler
{
  /// <summary>
  /// Průběh komunikace se spisovkou s možností zrušení.
  /// </summary>
  public class wProgress : Form
  {
    private Label lbHlaseni;
    private ProgressBar pbProgress;

    /// <summary>Uživatel stiskl Zrušit</summary>
    public bool ChceZrusit { get; private set; }

    public string Hlaseni
    {
      get { return lbHlaseni.Text; }
      set { lbHlaseni.Text = value; }
    }

    public int Progress
    {
      get { return pbProgress.Value; }
      // The bar's range is 0 to 100, and ProgressBar.Value throws ArgumentOutOfRangeException for
      // anything outside it.
      set { pbProgress.Value = value; }
    }

    public wProgress()
    {
      Text = "Komunikace se spisovkou";
      ClientSize = new Size(400, 100);
      FormBorderStyle = FormBorderStyle.FixedDialog;
      // Without a control box there is no close button, so Zrušit is the only way for the user to
      // ask for a stop.
      ControlBox = false;
      StartPosition = FormStartPosition.CenterScreen;
      lbHlaseni = new Label() { Location = new Point(10, 10), Size = new Size(380, 30) };
      pbProgress = new ProgressBar() { Location = new Point(10, 42), Size = new Size(380, 18), Minimum = 0, Maximum = 100 };
      var btZrusit = new Button() { Text = "Zrušit", Location = new Point(310, 68), Size = new Size(80, 25) };
      btZrusit.Click += (s, e) => ChceZrusit = true;
      Controls.AddRange(new Control[] { lbHlaseni, pbProgress, btZrusit });
    }
  }
}
