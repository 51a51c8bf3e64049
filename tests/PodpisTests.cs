/*
 * Signs invoices, document PDFs and EPR submissions through wsdd: links, then checks the results
 * with pdfsig output, the ISDOC XML signature and the server's records. The invoice and document
 * tests first run UzamcenoNeprevezme, where a zamceno file in the item's folder makes the server
 * refuse the result, and then sign for real. They finish with JizPodepsany, which expects a second
 * signing to stop at an already-signed message without a new return record. Gui.NastavCert writes
 * the certificate thumbprints into the user configuration before the links run.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Xml;
using RalraVel.Data;
using WSDDProtocolHandler;
using Xunit;

namespace Tests
{
  public class PodpisTests
  {
    /// <summary>
    /// pdfsig must report the expected field name, the test certificate's common name, a valid
    /// signature and SHA-256.
    /// </summary>
    private static void OverPdf(byte[] pdf, string pole)
    {
      var info = Gui.Pdfsig(pdf);
      Assert.Contains("Signature Field Name: " + pole, info);
      Assert.Contains("Signer Certificate Common Name: WSDD Test", info);
      Assert.Contains("Signature Validation: Signature is Valid.", info);
      Assert.Contains("Signing Hash Algorithm: SHA-256", info);
    }

    /// <summary>Spisovka podepsané nepřevezme (položka uzamčená): chyba spisovky v wEx, žádné hlášení úspěchu.</summary>
    private static void UzamcenoNeprevezme(Spisovka s, string odkaz, string slozka, string chyba)
    {
      // The zamceno file makes the server reject the returned version; it is deleted afterwards so
      // the real signing that follows can succeed.
      File.WriteAllText(Path.Combine(slozka, "zamceno"), "");
      var t = Gui.Spust(odkaz);
      var ex = Gui.Cekej<wEx>();
      Assert.Contains(chyba + ", spisovka vrácenou verzi nepřevezme.", Gui.Texty(ex));
      Gui.Klikni(ex, "OK");
      Gui.Dokonci(t);
      File.Delete(Path.Combine(slozka, "zamceno"));
    }

    /// <summary>Obdélník podpisového pole (levý dolní a pravý horní roh).</summary>
    private static double[] Obdelnik(byte[] pdf, string pole)
    {
      // Reads the /Rect array of the field and rounds each of its four coordinates to one decimal,
      // so it can be compared with computed points.
      var rect = new iTextSharp.text.pdf.PdfReader(pdf).AcroFields.Fields[pole].Elements.GetArray("/Rect");
      return Enumerable.Range(0, 4).Select(i => Math.Round(rect.Elements.GetReal(i), 1)).ToArray();
    }

    /// <summary>Druhý podpis: hláška "již podepsaný" a nic se nevrací.</summary>
    private static void JizPodepsany(Spisovka s, string odkaz, string nadpis, string vraceni)
    {
      // Counts matching records before the run; the same count afterwards proves the second
      // attempt sent nothing back.
      int pred = s.Server.Zaznam.Count(z => z.StartsWith(vraceni));
      var t = Gui.Spust(odkaz);
      var msg = Gui.CekejNa(nadpis);
      Gui.Klikni(msg, "OK");
      Gui.Dokonci(t);
      Assert.Equal(pred, s.Server.Zaznam.Count(z => z.StartsWith(vraceni)));
    }

    [Fact]
    public void FakturaPodepsanaVcetneJazykoveVerzeAIsdoc()
    {
      Gui.NastavCert(Gui.Certifikat().Thumbprint, null);
      using (var s = new Spisovka())
      {
        var pdfPred = File.ReadAllBytes(s.Soubor("faktury", "5", "cz.pdf"));
        UzamcenoNeprevezme(s, s.Odkaz("wsdd:s"), s.Soubor("faktury", "5"), "Faktura 5 je uzamčená");
        // The refused attempt must leave the PDF on disk unchanged.
        Assert.Equal(pdfPred, File.ReadAllBytes(s.Soubor("faktury", "5", "cz.pdf")));
        Gui.Dokonci(Gui.Spust(s.Odkaz("wsdd:s")));
        Assert.True(s.Prijal("VraceniFa uzivatel 5"));

        var cz = File.ReadAllBytes(s.Soubor("faktury", "5", "cz.pdf"));
        OverPdf(cz, "Podpis");
        OverPdf(File.ReadAllBytes(s.Soubor("faktury", "5", "jaz.pdf")), "Podpis");
        // EuroPg computes the expected box from the original first page size and the millimetre
        // values WidthMM-60, 10, WidthMM-10 and 20. The box is then rounded the same way as
        // Obdelnik's output.
        var sz = new iTextSharp.text.pdf.PdfReader(pdfPred).GetPageSize(1);
        var pg = new EuroPg(sz.Width, sz.Height);
        var r = pg.RectFromMM(pg.WidthMM - 60, 10, pg.WidthMM - 10, 20);
        Assert.Equal(new[] { r.Left, r.Bottom, r.Right, r.Top }.Select(v => Math.Round((double)v, 1)), Obdelnik(cz, "Podpis"));

        var isdoc = new XmlDocument() { PreserveWhitespace = true };
        isdoc.Load(s.Soubor("faktury", "5", "isdoc.xml"));
        // The ISDOC file next to the PDFs must carry a signature that SignedXml verifies.
        Assert.True(StartTests.Over(isdoc));

        JizPodepsany(s, s.Odkaz("wsdd:s"), "Podpis faktury", "VraceniFa");
      }
    }

    [Fact]
    public void PdfDokumentuPodepsanJakoNovaVerze()
    {
      // Only the PDF certificate is set here; the invoice certificate is cleared.
      Gui.NastavCert(null, Gui.Certifikat().Thumbprint);
      using (var s = new Spisovka())
      {
        UzamcenoNeprevezme(s, s.Odkaz("wsdd:spdf"), s.Soubor("dokumenty", "3"), "Dokument 3 je uzamčený");
        Gui.Dokonci(Gui.Spust(s.Odkaz("wsdd:spdf")));
        Assert.True(s.Prijal("Podepsano uzivatel 3 verze 2"));
        OverPdf(File.ReadAllBytes(s.Soubor("dokumenty", "3", "Rozhodnuti.pdf")), "Podpis");
        // Signing keeps the previous PDF as verze/1.pdf while the signed file becomes version 2.
        Assert.True(File.Exists(s.Soubor("dokumenty", "3", "verze", "1.pdf")));

        JizPodepsany(s, s.Odkaz("wsdd:spdf"), "Podpis dokumentu", "Podepsano");
      }
    }

    [Fact]
    public void NastaveniCertifikatuEprPredaSpisovce()
    {
      var cert = Gui.Certifikat();
      using (var s = new Spisovka())
      {
        var t = Gui.Spust(WSDDBase.VratWSDDOdkazEprNastPodpis("http", "localhost", s.Port, WsddServer.Server.AppPath, "uzivatel", cert.Thumbprint));
        var okno = Gui.Cekej<wSetCertEpr>();
        // The list selection is read on the window's thread; the certificate passed in the link
        // must already be selected.
        Assert.Equal(cert.Thumbprint, Gui.Na(okno, () => ((X509Certificate2)Gui.Prvky(okno).OfType<ListBox>().Single().SelectedItem).Thumbprint));
        Gui.Klikni(okno, "Vybrat");
        Gui.Dokonci(t);
        Assert.Equal(cert.Thumbprint, File.ReadAllText(s.Soubor("uzivatele", "uzivatel.epr")));
      }
    }

    [Fact]
    public void EprPodepiseVsechnaPodaniSkupiny()
    {
      using (var s = new Spisovka())
      {
        var t = Gui.Spust(WSDDBase.VratWSDDOdkazEprPodepsat("http", "localhost", s.Port, WsddServer.Server.AppPath, "uzivatel", 7, Gui.Certifikat().Thumbprint));
        Gui.Cekej<wWsddPhWIcon>();
        Gui.Dokonci(t);
        foreach (var idDs in new[] { "3001", "3002" })
          OverPdf(File.ReadAllBytes(s.Soubor("epr", "7", idDs + ".pdf")), "root[0].containerpage[0].footer[0].SignatureField1[0]");
        Assert.All(File.ReadAllLines(s.Soubor("epr", "7", "podani.txt")), l => Assert.EndsWith(";Podepsano", l));
        Assert.True(File.Exists(s.Soubor("epr", "7", "hotovo")));
      }
    }

    [Fact]
    public void EprBezCertifikatuVUlozistiNepodepisuje()
    {
      using (var s = new Spisovka())
      {
        // The given thumbprint matches no certificate in the store, so the run must stop before it
        // asks the server for the group.
        var t = Gui.Spust(WSDDBase.VratWSDDOdkazEprPodepsat("http", "localhost", s.Port, WsddServer.Server.AppPath, "uzivatel", 7, "0011"));
        var ex = Gui.Cekej<wEx>();
        Assert.Contains("Vybraný certifikát není k dispizici, nelze podepisovat.", Gui.Texty(ex));
        Gui.Klikni(ex, "OK");
        Gui.Dokonci(t);
        Assert.False(s.Prijal("EprVratSkupinu"));
      }
    }
  }
}
