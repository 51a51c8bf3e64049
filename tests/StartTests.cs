/*
 * Covers certificate selection for invoices and PDFs, the error window for a failed connection,
 * per-user configuration persistence and ISDOC XML signing. Over verifies the first XML-DSig
 * Signature element of a document and is also used by PodpisTests.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Windows.Forms;
using System.Xml;
using RalraVel.IsdocPodpis;
using WSDDProtocolHandler;
using Xunit;

namespace Tests
{
  public class StartTests
  {
    [Theory]
    [InlineData("wsdd:ss", true)]
    [InlineData("wsdd:sspdf", false)]
    public void VyberCertifikatuUloziOtiskUzivateli(string odkaz, bool faktury)
    {
      Gui.NastavCert(null, null);
      var cert = Gui.Certifikat();
      var t = Gui.Spust(odkaz);
      var okno = Gui.Cekej<wSetCertFa>();
      Assert.Contains("CN=WSDD Test", Gui.Texty(okno));
      // The selection is made on the window's thread, picking the item whose thumbprint matches
      // the test certificate.
      okno.BeginInvoke((Action)(() =>
      {
        var lb = Gui.Prvky(okno).OfType<ListBox>().Single();
        lb.SelectedItem = lb.Items.Cast<X509Certificate2>().First(c => c.Thumbprint == cert.Thumbprint);
      }));
      Gui.Klikni(okno, "Vybrat");
      Gui.Dokonci(t);

      var u = Config.Load().AUConfig();
      Assert.Equal(cert.Thumbprint, faktury ? u.CertFakt : u.CertPdf);
      Assert.Null(faktury ? u.CertPdf : u.CertFakt);
      Assert.True(wSetCertFa.NactiCert(cert.Thumbprint).HasPrivateKey);
      // An unknown thumbprint yields null rather than an exception.
      Assert.Null(wSetCertFa.NactiCert("00"));
    }

    [Fact]
    public void ChybaKomunikaceUkazeWExSVnitrniVyjimkou()
    {
      // The link targets localhost port 1; the test expects the connection to fail and the message
      // to name the full /Kom/WSDD address along with the inner WebException.
      var t = Gui.Spust("wsdd:l,http://localhost:1/app,login,sid");
      var ex = Gui.Cekej<wEx>();
      var text = Gui.Texty(ex);
      Assert.Contains("Při komunikaci došlo k chybě http://localhost:1/app/Kom/WSDD.", text);
      Assert.Contains("System.Net.WebException", text);
      Gui.Klikni(ex, "OK");
      Gui.Dokonci(t);
    }

    [Fact]
    public void ConfigDrziNastaveniKazdehoUzivatele()
    {
      var c = new Config();
      c.DocStore = "server=x";
      c.UzivCfg.Add(new UsrConfig() { WinUziv = "jiny", CertFakt = "AA" });
      c.AUConfig().CertPdf = "BB";
      c.Save();

      var n = Config.Load();
      Assert.Equal("server=x", n.DocStore);
      Assert.Equal("BB", n.AUConfig().CertPdf);
      Assert.Equal("AA", n.UzivCfg.Single(u => u.WinUziv == "jiny").CertFakt);
      // Calling AUConfig again must find the existing entry for the current user instead of adding
      // one, so the count stays at two.
      n.AUConfig();
      Assert.Equal(2, n.UzivCfg.Count);
      // Saves an empty configuration so these values do not reach other tests.
      new Config().Save();
    }

    [Fact]
    public void PodpisIsdocSeOveriAPoZmeneNe()
    {
      var doc = new XmlDocument() { PreserveWhitespace = true };
      doc.Load(System.IO.Path.Combine(Spisovka.Koren(), "stubs", "sample-data", "faktury", "5", "isdoc.xml"));
      var podepsany = new IsdocSigningUtils().Sign(doc, Gui.Certifikat());
      Assert.True(Over(podepsany));
      // Changing the invoice ID after signing must break verification.
      podepsany.GetElementsByTagName("ID")[0].InnerText = "FA6";
      Assert.False(Over(podepsany));

      // A certificate rebuilt from raw data has no private key, so signing throws
      // CryptographicException.
      var bezKlice = new X509Certificate2(Gui.Certifikat().RawData);
      Assert.Throws<CryptographicException>(() => new IsdocSigningUtils().Sign(doc, bezKlice));
    }

    public static bool Over(XmlDocument doc)
    {
      var s = new SignedXml(doc);
      s.LoadXml((XmlElement)doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0]);
      return s.CheckSignature();
    }
  }
}
