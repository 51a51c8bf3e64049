// Stand-in for iTextSharp 5 (iTextSharp.text.pdf.security): only the members that wsddph calls.
// The PDF is written by PDFsharp, the detached CMS (adbe.pkcs7.detached) is built by BouncyCastle.
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509.Store;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace iTextSharp.text.pdf.security
{
  public enum CryptoStandard
  {
    CMS
  }

  public interface IExternalSignature
  {
    string GetHashAlgorithm();
    string GetEncryptionAlgorithm();
    byte[] Sign(byte[] message);
  }

  /// <summary>Podpis soukromým klíčem certifikátu z úložiště Windows (RSA).</summary>
  public class X509Certificate2Signature : IExternalSignature
  {
    private X509Certificate2 certificate;
    private string hashAlgorithm;

    public X509Certificate2Signature(X509Certificate2 certificate, string hashAlgorithm)
    {
      if (!certificate.HasPrivateKey)
        throw new ArgumentException("Certifikát nemá soukromý klíč.");
      this.certificate = certificate;
      // The hash name is only upper-cased, whereas iTextSharp normalizes it through its digest
      // table, for example SHA256 to SHA-256.
      this.hashAlgorithm = hashAlgorithm.ToUpperInvariant();
    }

    public string GetHashAlgorithm()
    {
      return hashAlgorithm;
    }

    public string GetEncryptionAlgorithm()
    {
      // Always reports RSA, and Sign casts the key to RSACryptoServiceProvider. iTextSharp also
      // accepts DSA keys.
      return "RSA";
    }

    public byte[] Sign(byte[] message)
    {
      var rsa = (RSACryptoServiceProvider)certificate.PrivateKey;
      return rsa.SignData(message, hashAlgorithm.Replace("-", ""));
    }
  }

  public static class MakeSignature
  {
    private const int VelikostPodpisu = 8192;
    private const string ByteRangeMisto = "[0 0000000000 0000000000 0000000000]";

    /// <summary>
    /// Podepíše dokument stamperu: podpisové pole se vzhledem, slovník podpisu a oddělený CMS přes ByteRange; výsledek zapíše do výstupu stamperu.
    /// </summary>
    public static void SignDetached(PdfSignatureAppearance sap, IExternalSignature externalSignature, Org.BouncyCastle.X509.X509Certificate[] chain,
      object crlList, object ocspClient, object tsaClient, int estimatedSize, CryptoStandard sigtype)
    {
      // crlList, ocspClient, tsaClient, estimatedSize and sigtype are ignored: no CRL, OCSP answer
      // or timestamp is embedded, and the reserved Contents space is always 8192 bytes. iTextSharp
      // uses these arguments and sizes the space from estimatedSize.
      FontFactory.ZajistiResolver();
      var doc = sap.Stamper.Reader.Dokument;
      var jmeno = chain[0].SubjectDN.GetValueList(X509Name.CN)[0].ToString();
      var pole = Pole(doc, sap);

      var obd = pole.Elements.GetArray("/Rect");
      double sirka = Math.Abs(obd.Elements.GetReal(2) - obd.Elements.GetReal(0)), vyska = Math.Abs(obd.Elements.GetReal(3) - obd.Elements.GetReal(1));
      if (sirka > 0 && vyska > 0)
      {
        var form = new XForm(doc, new XRect(0, 0, sirka, vyska));
        using (var gfx = XGraphics.FromForm(form))
          Kresli(gfx, sap, sirka, vyska, jmeno);
        var xobjekt = (PdfObject)typeof(XForm).GetProperty("PdfForm", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        if (PdfInternals.GetReference(xobjekt) == null) doc.Internals.AddObject(xobjekt);
        var ap = new PdfDictionary(doc);
        ap.Elements.SetReference("/N", xobjekt);
        pole.Elements["/AP"] = ap;
      }

      var podpis = new PdfDictionary(doc);
      doc.Internals.AddObject(podpis);
      podpis.Elements["/Type"] = new PdfName("/Sig");
      podpis.Elements["/Filter"] = new PdfName("/Adobe.PPKLite");
      podpis.Elements["/SubFilter"] = new PdfName("/adbe.pkcs7.detached");
      podpis.Elements["/Name"] = new PdfString(jmeno, PdfStringEncoding.Unicode);
      // /M carries no time-zone suffix here, whereas iTextSharp appends the local offset.
      podpis.Elements["/M"] = new PdfString("D:" + DateTime.Now.ToString("yyyyMMddHHmmss"));
      if (sap.Reason != null) podpis.Elements["/Reason"] = new PdfString(sap.Reason, PdfStringEncoding.Unicode);
      if (sap.Location != null) podpis.Elements["/Location"] = new PdfString(sap.Location, PdfStringEncoding.Unicode);
      podpis.Elements["/ByteRange"] = new PdfLiteral(ByteRangeMisto);
      var obsahMisto = "<" + new string('0', 2 * VelikostPodpisu) + ">";
      podpis.Elements["/Contents"] = new PdfLiteral(obsahMisto);
      pole.Elements.SetReference("/V", podpis);

      byte[] pdf;
      using (var ms = new MemoryStream())
      {
        doc.Save(ms, false);
        pdf = ms.ToArray();
      }
      var latin1 = Encoding.GetEncoding(28591);
      var text = latin1.GetString(pdf);
      int obsahOd = text.LastIndexOf(obsahMisto, StringComparison.Ordinal), obsahDo = obsahOd + obsahMisto.Length;
      var byteRange = string.Format("[0 {0} {1} {2}]", obsahOd, obsahDo, pdf.Length - obsahDo).PadRight(ByteRangeMisto.Length);
      latin1.GetBytes(byteRange).CopyTo(pdf, text.LastIndexOf(ByteRangeMisto, StringComparison.Ordinal));

      var data = new byte[obsahOd + pdf.Length - obsahDo];
      Array.Copy(pdf, 0, data, 0, obsahOd);
      Array.Copy(pdf, obsahDo, data, obsahOd, pdf.Length - obsahDo);
      var cms = Cms(data, externalSignature, chain);
      if (cms.Length > VelikostPodpisu)
        throw new InvalidOperationException("Podpis je větší než místo pro něj vyhrazené.");
      latin1.GetBytes(BitConverter.ToString(cms).Replace("-", "")).CopyTo(pdf, obsahOd + 1);

      sap.Stamper.Vystup.Write(pdf, 0, pdf.Length);
      sap.Stamper.Zapsano = true;
    }

    /// <summary>Existující podpisové pole, nebo nové pole na stránce s obdélníkem z <see cref="PdfSignatureAppearance"/>.</summary>
    private static PdfDictionary Pole(PdfDocument doc, PdfSignatureAppearance sap)
    {
      var katalog = doc.Internals.Catalog;
      var acroForm = katalog.Elements.GetDictionary("/AcroForm");
      if (acroForm == null)
      {
        acroForm = new PdfDictionary(doc);
        doc.Internals.AddObject(acroForm);
        katalog.Elements.SetReference("/AcroForm", acroForm);
      }
      acroForm.Elements["/SigFlags"] = new PdfInteger(3);

      if (sap.ExistujiciPole)
      {
        PdfDictionary existujici;
        if (!new AcroFields(doc).Fields.TryGetValue(sap.JmenoPole, out existujici))
          throw new ArgumentException("Podpisové pole " + sap.JmenoPole + " v dokumentu není.");
        return existujici;
      }

      var pole = new PdfDictionary(doc);
      doc.Internals.AddObject(pole);
      var stranka = doc.Pages[sap.Stranka - 1];
      pole.Elements["/FT"] = new PdfName("/Sig");
      pole.Elements["/T"] = new PdfString(sap.JmenoPole);
      pole.Elements["/Type"] = new PdfName("/Annot");
      pole.Elements["/Subtype"] = new PdfName("/Widget");
      pole.Elements["/F"] = new PdfInteger(4);
      pole.Elements["/Rect"] = new PdfArray(doc, new PdfReal(sap.Obdelnik.Left), new PdfReal(sap.Obdelnik.Bottom), new PdfReal(sap.Obdelnik.Right), new PdfReal(sap.Obdelnik.Top));
      pole.Elements.SetReference("/P", stranka);

      var anotace = stranka.Elements.GetArray("/Annots");
      if (anotace == null)
      {
        anotace = new PdfArray(doc);
        stranka.Elements["/Annots"] = anotace;
      }
      anotace.Elements.Add(PdfInternals.GetReference(pole));
      var pole2 = acroForm.Elements.GetArray("/Fields");
      if (pole2 == null)
      {
        pole2 = new PdfArray(doc);
        acroForm.Elements["/Fields"] = pole2;
      }
      pole2.Elements.Add(PdfInternals.GetReference(pole));
      return pole;
    }

    /// <summary>Vzhled podpisu: obrázek vlevo, vedle jméno (NAME_AND_DESCRIPTION) a popis.</summary>
    private static void Kresli(XGraphics gfx, PdfSignatureAppearance sap, double sirka, double vyska, string jmeno)
    {
      double x = 1;
      if (sap.Image != null)
      {
        var obr = XImage.FromStream(new MemoryStream(sap.Image.Data));
        double meritko = sap.ImageScale > 0 ? sap.ImageScale : vyska / obr.PointHeight;
        gfx.DrawImage(obr, x, 1, obr.PointWidth * meritko, obr.PointHeight * meritko);
        x += obr.PointWidth * meritko + 2;
      }
      var rodina = sap.Layer2Font != null ? sap.Layer2Font.Family : "Helvetica";
      var font = new XFont(rodina, sap.Layer2Font != null ? sap.Layer2Font.Size : Math.Min(7, vyska / 5));
      if (sap.SignatureRenderingMode == PdfSignatureAppearance.RenderingMode.NAME_AND_DESCRIPTION)
      {
        gfx.DrawString(jmeno, new XFont(rodina, Math.Min(12, vyska / 3)), XBrushes.Black, new XRect(x, 0, (sirka - x) / 2, vyska), XStringFormats.CenterLeft);
        x += (sirka - x) / 2;
      }
      var popis = sap.Layer2Text;
      if (popis == null)
      {
        popis = "Digitálně podepsal " + jmeno + "\nDatum: " + DateTime.Now.ToString("G");
        if (sap.Reason != null) popis += "\nDůvod: " + sap.Reason;
        if (sap.Location != null) popis += "\nMísto: " + sap.Location;
      }
      double y = 1;
      foreach (var radek in popis.Replace("\r", "").Split('\n'))
      {
        gfx.DrawString(radek, font, XBrushes.Black, new XPoint(x, y), XStringFormats.TopLeft);
        y += font.GetHeight();
      }
    }

    /// <summary>Oddělený CMS SignedData nad daty, hodnota podpisu z externalSignature, certifikát chain[0].</summary>
    private static byte[] Cms(byte[] data, IExternalSignature externalSignature, Org.BouncyCastle.X509.X509Certificate[] chain)
    {
      var algoritmus = externalSignature.GetHashAlgorithm().Replace("-", "") + "WITH" + externalSignature.GetEncryptionAlgorithm();
      var generator = new CmsSignedDataGenerator();
      generator.AddSignerInfoGenerator(new SignerInfoGeneratorBuilder().Build(new ExterniPodpis(externalSignature, algoritmus), chain[0]));
      generator.AddCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(chain)));
      return generator.Generate(new CmsProcessableByteArray(data), false).GetEncoded();
    }

    /// <summary>Podpis pro BouncyCastle, jehož hodnotu spočítá IExternalSignature.</summary>
    private class ExterniPodpis : ISignatureFactory, IStreamCalculator, IBlockResult
    {
      private IExternalSignature podpis;
      private MemoryStream data = new MemoryStream();

      public ExterniPodpis(IExternalSignature podpis, string algoritmus)
      {
        this.podpis = podpis;
        AlgorithmDetails = new DefaultSignatureAlgorithmIdentifierFinder().Find(algoritmus);
      }

      public object AlgorithmDetails { get; private set; }

      public IStreamCalculator CreateCalculator()
      {
        data = new MemoryStream();
        return this;
      }

      public Stream Stream
      {
        get { return data; }
      }

      public object GetResult()
      {
        return this;
      }

      public byte[] Collect()
      {
        return podpis.Sign(data.ToArray());
      }

      public int Collect(byte[] destination, int offset)
      {
        var vysledek = Collect();
        vysledek.CopyTo(destination, offset);
        return vysledek.Length;
      }
    }
  }
}
