/*
 * Holds the parameters of four wsdd: link actions as plain serializable classes. Every class
 * carries the server Url, the Login, the document event id UdDaId and the file name with extension
 * DocNamePrip. The open, signing and template variants add PosledniVerze, the open variant also
 * ChceHodnoty, and the PDF signing variant an integer Misto. Each class has an empty constructor
 * that leaves strings null, numbers 0 and flags false, and a second one that copies its arguments
 * one to one into the properties without any checks.
 */
using System;

namespace RalraVel.Data
{
  /// <summary>
  /// Parametry odkazu wsdd:o (otevření dokumentu) v jsv-enc.
  /// </summary>
  [Serializable]
  public class WSDDFnOtevriParams
  {
    public string Url { get; set; }
    public string Login { get; set; }
    public int UdDaId { get; set; }
    public string DocNamePrip { get; set; }
    public bool PosledniVerze { get; set; }
    public bool ChceHodnoty { get; set; }
    public WSDDFnOtevriParams()
    {
    }
    /// <summary>
    /// The two bool arguments sit next to each other, so swapping posledniVerze and chceHodnoty
    /// still compiles and silently flips both flags.
    /// </summary>
    public WSDDFnOtevriParams(string url, string login, int udDaId, string docNamePrip, bool posledniVerze, bool chceHodnoty)
    {
      Url = url;
      Login = login;
      UdDaId = udDaId;
      DocNamePrip = docNamePrip;
      PosledniVerze = posledniVerze;
      ChceHodnoty = chceHodnoty;
    }
  }

  /// <summary>
  /// Parametry odkazu wsdd:z (zobrazení kopie dokumentu) v jsv-enc.
  /// </summary>
  [Serializable]
  public class WSDDFnZobrazParams
  {
    public string Url { get; set; }
    public string Login { get; set; }
    public int UdDaId { get; set; }
    public string DocNamePrip { get; set; }
    public WSDDFnZobrazParams()
    {
    }
    /// <summary>
    /// Same fields as the open variant, without either flag.
    /// </summary>
    public WSDDFnZobrazParams(string url, string login, int udDaId, string docNamePrip)
    {
      Url = url;
      Login = login;
      UdDaId = udDaId;
      DocNamePrip = docNamePrip;
    }
  }

  /// <summary>
  /// Parametry odkazu wsdd:spdf (podpis pdf dokumentu) v jsv-enc.
  /// </summary>
  [Serializable]
  public class WSDDFnPdfPodepisParams
  {
    public string Url { get; set; }
    public string Login { get; set; }
    public int UdDaId { get; set; }
    public string DocNamePrip { get; set; }
    public bool PosledniVerze { get; set; }
    public int Misto { get; set; }
    public WSDDFnPdfPodepisParams()
    {
    }
    /// <summary>
    /// misto is stored exactly as given; no range is checked here.
    /// </summary>
    public WSDDFnPdfPodepisParams(string url, string login, int udDaId, string docNamePrip, bool posledniVerze, int misto)
    {
      Url = url;
      Login = login;
      UdDaId = udDaId;
      DocNamePrip = docNamePrip;
      PosledniVerze = posledniVerze;
      Misto = misto;
    }
  }

  /// <summary>
  /// Parametry odkazu wsdd:sab (otevření šablony) v jsv-enc.
  /// </summary>
  [Serializable]
  public class WSDDFnSablonaParams
  {
    public string Url { get; set; }
    public string Login { get; set; }
    public int UdDaId { get; set; }
    public string DocNamePrip { get; set; }
    public bool PosledniVerze { get; set; }
    public WSDDFnSablonaParams()
    {
    }
    public WSDDFnSablonaParams(string url, string login, int udDaId, string docNamePrip, bool posledniVerze)
    {
      Url = url;
      Login = login;
      UdDaId = udDaId;
      DocNamePrip = docNamePrip;
      PosledniVerze = posledniVerze;
    }
  }
}
