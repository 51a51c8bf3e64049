/*
 * Tool window that lists document values as a tree. Nacti clears the tree and refills it through
 * Pridej, which recurses into each value's Hodnoty; a double-click copies a text value to the
 * clipboard.
 */
using System.Drawing;
using System.Windows.Forms;
using RalraVel.Data;

namespace WSDDProtocolHandler
{
  /// <summary>
  /// Hodnoty dokumentu / značky šablony: skupiny s hodnotami k převzetí do dokumentu (dvojklik zkopíruje text).
  /// </summary>
  public class wPoleSablony : Form
  {
    private TreeView tvHodnoty;

    public wPoleSablony()
    {
      Text = "Hodnoty dokumentu";
      ClientSize = new Size(360, 420);
      ShowInTaskbar = false;
      tvHodnoty = new TreeView() { Dock = DockStyle.Fill };
      tvHodnoty.NodeMouseDoubleClick += (s, e) =>
      {
        var hod = e.Node.Tag as HodnotaDokumentu;
        // Group nodes, image values and empty texts are ignored. This also avoids
        // Clipboard.SetText, which throws on an empty string.
        if (hod != null && hod.Img == null && !string.IsNullOrEmpty(hod.Text))
          Clipboard.SetText(hod.Text);
      };
      Controls.Add(tvHodnoty);
    }

    public void Nacti(HodnotaDokumentu[] hodnoty)
    {
      tvHodnoty.Nodes.Clear();
      Pridej(tvHodnoty.Nodes, hodnoty);
      tvHodnoty.ExpandAll();
    }

    private void Pridej(TreeNodeCollection uzly, HodnotaDokumentu[] hodnoty)
    {
      // A null child array ends the recursion for that branch.
      if (hodnoty == null) return;
      foreach (var hod in hodnoty)
      {
        string text;
        // Label examples: a group shows only its Nazev; an image shows "Logo: [obrázek x]"; any
        // other value shows "Nazev: Text".
        if (hod.Typ == HodnotaDokumentu.Typy.Skupina)
          text = hod.Nazev;
        else if (hod.Img != null)
          text = hod.Nazev + ": [obrázek " + hod.Text + "]";
        else
          text = hod.Nazev + ": " + hod.Text;
        var uzel = uzly.Add(text);
        uzel.Tag = hod;
        Pridej(uzel.Nodes, hod.Hodnoty);
      }
    }
  }
}
