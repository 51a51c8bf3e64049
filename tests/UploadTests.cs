/*
 * Tests folder upload through wsdd:upload_fldr. Each test instance starts its own server and a
 * source tree Vyber holding a.txt, a hidden .skryty and one file in each of sub1 and sub2. Nahraj
 * drives the folder picker, Odpovez answers conflict questions, and results are read from
 * uploady/9/Vyber in the server's data. The tests cover a full upload, each conflict answer on a
 * second upload, aborting, and cancelling the picker.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WSDDProtocolHandler;
using Xunit;

namespace Tests
{
  public class UploadTests : IDisposable
  {
    private readonly Spisovka s = new Spisovka();
    /// <summary>
    /// A unique temp parent keeps the source folder name fixed as Vyber, since that name appears in
    /// the target path and in the conflict questions.
    /// </summary>
    private readonly string zdroj = Path.Combine(Path.GetTempPath(), "wsdd-up-" + Guid.NewGuid().ToString("N"), "Vyber");

    public UploadTests()
    {
      Directory.CreateDirectory(Path.Combine(zdroj, "sub1"));
      Directory.CreateDirectory(Path.Combine(zdroj, "sub2"));
      File.WriteAllText(Path.Combine(zdroj, "a.txt"), "A");
      File.WriteAllText(Path.Combine(zdroj, ".skryty"), "H");
      File.WriteAllText(Path.Combine(zdroj, "sub1", "b.txt"), "B");
      File.WriteAllText(Path.Combine(zdroj, "sub2", "c.txt"), "C");
    }

    public void Dispose()
    {
      s.Dispose();
    }

    private string Cil(params string[] cesta)
    {
      // Builds a path inside the server data under upload 9's Vyber folder.
      return s.Soubor(new[] { "uploady", "9", "Vyber" }.Concat(cesta).ToArray());
    }

    /// <summary>Spustí odkaz wsdd:upload_fldr a v dialogu složek vybere zdroj (nebo dá Cancel).</summary>
    private Thread Nahraj(bool vybrat = true)
    {
      var t = Gui.Spust(s.Odkaz("wsdd:upload_fldr"));
      var dlg = Gui.CekejNa("Browse For Folder");
      if (vybrat)
        dlg.Invoke((Action)(() =>
        {
          var strom = Gui.Prvky(dlg).OfType<TreeView>().Single();
          // The dialog object is reached through the tree view's non-public parentDialog field, so
          // SelectedPath can be set while the window is open.
          var dialog = (FolderBrowserDialog)strom.GetType().GetField("parentDialog", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(strom);
          dialog.SelectedPath = zdroj;
        }));
      Gui.Klikni(dlg, vybrat ? "OK" : "Cancel");
      return t;
    }

    /// <summary>Odpoví na kolize v pořadí, v jakém přicházejí: odpověď podle začátku dotazu.</summary>
    private void Odpovez(params string[] dotazOdpoved)
    {
      // Runs once per question-answer pair, so it waits for exactly that many question windows.
      for (int i = 0; i < dotazOdpoved.Length; i += 2)
      {
        var w = Gui.Cekej<wBLQA>();
        var text = Gui.Texty(w);
        // Matches each window to the first pair whose question text it contains, so the answers do
        // not depend on arrival order; a window containing "Složka Vyber/sub1 " gets Sloučit.
        var j = Enumerable.Range(0, dotazOdpoved.Length / 2).First(k => text.Contains(dotazOdpoved[2 * k]));
        Gui.Klikni(w, dotazOdpoved[2 * j + 1]);
        // Waiting for the close keeps the next pass from picking up the same window.
        Gui.CekejZavreni(w);
      }
    }

    [Fact]
    public void AdresarSeNahrajeCelyBezSkrytych()
    {
      Gui.Dokonci(Nahraj());
      Assert.Equal("A", File.ReadAllText(Cil("a.txt")));
      Assert.Equal("B", File.ReadAllText(Cil("sub1", "b.txt")));
      Assert.Equal("C", File.ReadAllText(Cil("sub2", "c.txt")));
      // The dot file must not be uploaded.
      Assert.False(File.Exists(Cil(".skryty")));
      Assert.True(s.Prijal("UfKonec"));
    }

    [Fact]
    public void KolizeSeResiPodleOdpovedi()
    {
      Gui.Dokonci(Nahraj());
      File.WriteAllText(Path.Combine(zdroj, "a.txt"), "A2");
      File.WriteAllText(Path.Combine(zdroj, "sub1", "b.txt"), "B2");
      File.WriteAllText(Path.Combine(zdroj, "sub2", "c.txt"), "C2");

      var t = Nahraj();
      // Answers five questions. The results below show b.txt overwritten, the old c.txt kept in
      // the skipped sub2, and the new a.txt stored as "a (2).txt" next to the old one.
      Odpovez("Složka Vyber/sub1 ", "Sloučit", "Složka Vyber/sub2 ", "Přeskočit", "Dokument Vyber/a.txt", "Ponechat obě",
        "Dokument Vyber/sub1/b.txt", "Přepsat", "Dokument Vyber/sub2/c.txt", "Přepsat");
      Gui.Dokonci(t);

      Assert.Equal("A", File.ReadAllText(Cil("a.txt")));
      Assert.Equal("A2", File.ReadAllText(Cil("a (2).txt")));
      Assert.Equal("B2", File.ReadAllText(Cil("sub1", "b.txt")));
      Assert.Equal("C", File.ReadAllText(Cil("sub2", "c.txt")));
    }

    [Fact]
    public void PreruseniAZrusenyVyberNicNezapisi()
    {
      Gui.Dokonci(Nahraj());
      File.WriteAllText(Path.Combine(zdroj, "a.txt"), "A2");
      var t = Nahraj();
      // Aborting at the first folder question must leave a.txt unchanged.
      Odpovez("Složka", "Přerušit kopírování");
      Gui.Dokonci(t);
      Assert.Equal("A", File.ReadAllText(Cil("a.txt")));

      int pred = s.Server.Zaznam.Count;
      Gui.Dokonci(Nahraj(false));
      // A cancelled picker sends only the UfKonec record.
      Assert.Equal(new[] { "UfKonec uzivatel" }, s.Server.Zaznam.Skip(pred));
    }
  }
}
