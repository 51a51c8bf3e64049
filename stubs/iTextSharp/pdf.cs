// Stand-in for iTextSharp 5 (iTextSharp.text.pdf): only the members that wsddph calls, built on PDFsharp.
using System;
using System.Collections.Generic;
using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace iTextSharp.text.pdf
{
  public class BaseFont
  {
    public const string IDENTITY_H = "Identity-H";
  }

  /// <summary>Načtený PDF dokument.</summary>
  public class PdfReader
  {
    internal PdfDocument Dokument { get; private set; }

    public PdfReader(byte[] pdf)
    {
      Dokument = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify);
    }

    public AcroFields AcroFields
    {
      get { return new AcroFields(Dokument); }
    }

    public Rectangle GetPageSize(int page)
    {
      var p = Dokument.Pages[page - 1];
      return new Rectangle(0, 0, (float)p.Width.Point, (float)p.Height.Point);
    }
  }

  /// <summary>Pole formuláře (AcroForm) podle plného jména (jména předků oddělená tečkou).</summary>
  public class AcroFields
  {
    /// <summary>
    /// Values are the raw field dictionaries, keyed by full dotted name, not iTextSharp's
    /// AcroFields.Item.
    /// </summary>
    public Dictionary<string, PdfDictionary> Fields { get; private set; }

    internal AcroFields(PdfDocument doc)
    {
      Fields = new Dictionary<string, PdfDictionary>();
      var acroForm = doc.Internals.Catalog.Elements.GetDictionary("/AcroForm");
      if (acroForm != null)
        Pridej(acroForm.Elements.GetArray("/Fields"), null);
    }

    private void Pridej(PdfArray pole, string predek)
    {
      if (pole == null) return;
      foreach (var polozka in pole.Elements)
      {
        var d = (polozka is PdfReference ? ((PdfReference)polozka).Value : polozka) as PdfDictionary;
        if (d == null) continue;
        var t = d.Elements.GetString("/T");
        if (string.IsNullOrEmpty(t)) continue;
        var jmeno = predek == null ? t : predek + "." + t;
        Fields[jmeno] = d;
        Pridej(d.Elements.GetArray("/Kids"), jmeno);
      }
    }
  }

  /// <summary>Zápis dokumentu s podpisem do výstupního proudu.</summary>
  public class PdfStamper
  {
    internal PdfReader Reader { get; private set; }
    internal Stream Vystup { get; private set; }
    internal bool Zapsano { get; set; }

    public PdfSignatureAppearance SignatureAppearance { get; private set; }

    private PdfStamper(PdfReader reader, Stream os)
    {
      Reader = reader;
      Vystup = os;
      SignatureAppearance = new PdfSignatureAppearance(this);
    }

    public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion)
    {
      return new PdfStamper(reader, os);
    }

    /// <summary>
    /// tempFile and append are ignored and PDFsharp re-saves the whole document, unlike iTextSharp,
    /// whose append true keeps the original bytes and adds an incremental update.
    /// </summary>
    public static PdfStamper CreateSignature(PdfReader reader, Stream os, char pdfVersion, string tempFile, bool append)
    {
      return new PdfStamper(reader, os);
    }

    /// <summary>Zapíše dokument, pokud ho už nezapsal podpis.</summary>
    public void Close()
    {
      if (Zapsano) return;
      Reader.Dokument.Save(Vystup, false);
      Zapsano = true;
    }
  }

  /// <summary>Vzhled a umístění podpisu.</summary>
  public class PdfSignatureAppearance
  {
    public enum RenderingMode
    {
      DESCRIPTION,
      NAME_AND_DESCRIPTION
    }

    internal PdfStamper Stamper { get; private set; }
    internal Rectangle Obdelnik { get; private set; }
    internal int Stranka { get; private set; }
    internal string JmenoPole { get; private set; }
    internal bool ExistujiciPole { get; private set; }

    public Image Image { get; set; }
    public float ImageScale { get; set; }
    public string Layer2Text { get; set; }
    public Font Layer2Font { get; set; }
    public Image SignatureGraphic { get; set; }
    public RenderingMode SignatureRenderingMode { get; set; }
    public string Reason { get; set; }
    public string Location { get; set; }

    internal PdfSignatureAppearance(PdfStamper stamper)
    {
      Stamper = stamper;
      // ImageScale starts at 1 here, meaning natural size, and a value of 0 or less fits the image
      // to the box height. iTextSharp starts at 0.
      ImageScale = 1;
    }

    /// <summary>Nové podpisové pole na stránce (od 1); obdélník 0,0,0,0 = neviditelný podpis.</summary>
    public void SetVisibleSignature(Rectangle pageRect, int page, string fieldName)
    {
      Obdelnik = pageRect;
      Stranka = page;
      JmenoPole = fieldName;
      ExistujiciPole = false;
    }

    /// <summary>Podpis do existujícího prázdného podpisového pole daného plného jména.</summary>
    public void SetVisibleSignature(string fieldName)
    {
      JmenoPole = fieldName;
      ExistujiciPole = true;
    }
  }
}
