// Stand-in for iTextSharp 5 (iTextSharp.text): only the members that wsddph calls, built on PDFsharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PdfSharp.Fonts;

namespace iTextSharp.text
{
  /// <summary>Obdélník v bodech PDF (levý dolní a pravý horní roh).</summary>
  public class Rectangle
  {
    public Rectangle(float llx, float lly, float urx, float ury)
    {
      Left = llx;
      Bottom = lly;
      Right = urx;
      Top = ury;
    }

    public float Left { get; private set; }
    public float Bottom { get; private set; }
    public float Right { get; private set; }
    public float Top { get; private set; }
    public float Width { get { return Right - Left; } }
    public float Height { get { return Top - Bottom; } }
  }

  /// <summary>Obrázek (PNG, JPEG) pro vzhled podpisu.</summary>
  public class Image
  {
    internal byte[] Data { get; private set; }

    public static Image GetInstance(byte[] data)
    {
      return new Image { Data = data };
    }
  }

  public class Font
  {
    internal Font(string family)
    {
      Family = family;
      Size = 12;
    }

    internal string Family { get; private set; }
    public float Size { get; set; }
  }

  /// <summary>Registr písem TrueType: rodina písma podle tabulky name souboru; slouží i jako zdroj písem pro PDFsharp.</summary>
  public static class FontFactory
  {
    private static readonly Dictionary<string, byte[]> pisma = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

    public static bool IsRegistered(string fontname)
    {
      lock (pisma) return pisma.ContainsKey(fontname);
    }

    public static void Register(string path)
    {
      var data = File.ReadAllBytes(path);
      lock (pisma) pisma[RodinaPisma(data)] = data;
    }

    public static Font GetFont(string fontname, string encoding, bool embedded)
    {
      return new Font(fontname);
    }

    /// <summary>Nastaví PDFsharpu tento registr jako zdroj písem.</summary>
    internal static void ZajistiResolver()
    {
      if (GlobalFontSettings.FontResolver == null)
        GlobalFontSettings.FontResolver = new Resolver();
    }

    /// <summary>Rodina písma (name ID 1) z tabulky 'name' souboru TrueType.</summary>
    private static string RodinaPisma(byte[] d)
    {
      int pocetTabulek = U16(d, 4);
      for (int i = 0; i < pocetTabulek; i++)
      {
        int zaznam = 12 + 16 * i;
        if (Encoding.ASCII.GetString(d, zaznam, 4) != "name") continue;
        int tab = (int)((U16(d, zaznam + 8) << 16) | U16(d, zaznam + 10));
        int pocet = U16(d, tab + 2), retezce = tab + U16(d, tab + 4);
        for (int j = 0; j < pocet; j++)
        {
          int r = tab + 6 + 12 * j;
          if (U16(d, r + 6) != 1) continue;
          int platforma = U16(d, r), delka = U16(d, r + 8), od = retezce + U16(d, r + 10);
          return platforma == 3 || platforma == 0 ? Encoding.BigEndianUnicode.GetString(d, od, delka) : Encoding.ASCII.GetString(d, od, delka);
        }
      }
      throw new ArgumentException("Soubor není písmo TrueType s názvem rodiny.");
    }

    private static int U16(byte[] d, int i)
    {
      return (d[i] << 8) | d[i + 1];
    }

    /// <summary>Zaregistrovaná písma pro PDFsharp; neznámá rodina dostane záložní písmo balíčku PDFsharp.</summary>
    private class Resolver : IFontResolver
    {
      public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
      {
        return new FontResolverInfo(IsRegistered(familyName) ? familyName : "SegoeWP");
      }

      public byte[] GetFont(string faceName)
      {
        lock (pisma)
          return pisma.ContainsKey(faceName) ? pisma[faceName] : PdfSharp.WPFonts.FontDataHelper.SegoeWP;
      }
    }
  }
}
