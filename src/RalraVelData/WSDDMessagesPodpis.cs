/*
 * Defines serializable request and response pairs, grouped by region, for document hashes,
 * template download, returning a signed PDF, invoice download and return, and EPR groups and
 * filings. Requests carry the Login plus the id of the object they concern. Responses derive from
 * WSDDRespBase, whose Err text wWsddPh.ShowWhenError inspects, so a response with an empty Err
 * counts as success. Responses that add no properties of their own only report success or an
 * error.
 */
using System;

namespace RalraVel.Data
{
  #region  // VratHash
  /// <summary>
  /// Asks for the hash of the current version of the document event UdalostDAId. The constructor
  /// takes it as udDaId.
  /// </summary>
  [Serializable]
  public class WSDDVratHashReq
  {
    public string Login { get; set; }
    public int UdalostDAId { get; set; }
    public WSDDVratHashReq()
    {
    }
    public WSDDVratHashReq(string login, int udDaId)
    {
      Login = login;
      UdalostDAId = udDaId;
    }
  }
  [Serializable]
  public class WSDDVratHashResp : WSDDRespBase
  {
    /// <summary>
    /// Hash aktuální verze dokumentu
    /// </summary>
    public string Hash { get; set; }
    /// <summary>
    /// Kdo naposledy vrátil verzi dokumentu
    /// </summary>
    public string JmenoUzivZmeny { get; set; }
  }
  #endregion
  #region  // StazeniSab
  /// <summary>
  /// Template download: the response brings the bytes with VerzeId, IdDocStore, Nazev and Pripona,
  /// plus Znacky, a HodnotaDokumentu array of the kind wPoleSablony.Nacti displays as a tree.
  /// </summary>
  [Serializable]
  public class WSDDStazeniSabReq
  {
    public string Login { get; set; }
    public int UdalostDAId { get; set; }
    public bool MaDirectDocStore { get; set; }
    public WSDDStazeniSabReq()
    {
    }
    public WSDDStazeniSabReq(string login, int udDaId, bool maDirectDocStore)
    {
      Login = login;
      UdalostDAId = udDaId;
      MaDirectDocStore = maDirectDocStore;
    }
  }
  [Serializable]
  public class WSDDStazeniSabResp : WSDDRespBase
  {
    public int VerzeId { get; set; }
    public byte[] Dokument { get; set; }
    public int IdDocStore { get; set; }
    public string Nazev { get; set; }
    public string Pripona { get; set; }
    /// <summary>
    /// Značky šablony
    /// </summary>
    public HodnotaDokumentu[] Znacky { get; set; }
  }
  #endregion
  #region  // Podepsano (pdf dokumentu)
  /// <summary>
  /// Sends the signed PDF bytes back together with DocHash for the event UdalostDAId. The matching
  /// response adds nothing beyond WSDDRespBase.
  /// </summary>
  [Serializable]
  public class WSDDPodepsanoReq
  {
    public string Login { get; set; }
    public int UdalostDAId { get; set; }
    public byte[] Dokument { get; set; }
    public string DocHash { get; set; }
    public WSDDPodepsanoReq()
    {
    }
    public WSDDPodepsanoReq(string login, int udDaId, byte[] dokument, string docHash)
    {
      Login = login;
      UdalostDAId = udDaId;
      Dokument = dokument;
      DocHash = docHash;
    }
  }
  [Serializable]
  public class WSDDPodepsanoResp : WSDDRespBase
  {
  }
  #endregion
  #region  // Faktury
  /// <summary>
  /// Invoice download by IdFa returns three byte arrays, PdfCz, PdfJaz and XmlIsdoc, each paired
  /// with its own IdDocStore property.
  /// </summary>
  [Serializable]
  public class WSDDStazeniFaReq
  {
    public string Login { get; set; }
    public int IdFa { get; set; }
    public bool MaDirectDocStore { get; set; }
    public WSDDStazeniFaReq()
    {
    }
    public WSDDStazeniFaReq(string login, int idFa, bool maDirectDocStore)
    {
      Login = login;
      IdFa = idFa;
      MaDirectDocStore = maDirectDocStore;
    }
  }
  [Serializable]
  public class WSDDStazeniFaResp : WSDDRespBase
  {
    public byte[] PdfCz { get; set; }
    public byte[] PdfJaz { get; set; }
    public byte[] XmlIsdoc { get; set; }
    public int IdDocStore { get; set; }
    public int IdDocStoreJaz { get; set; }
    public int IdDocStoreIsdoc { get; set; }
  }
  /// <summary>
  /// Invoice return sends the same three arrays back. The constructor takes three byte[] arguments
  /// in a row, so swapping them compiles unnoticed.
  /// </summary>
  [Serializable]
  public class WSDDVraceniFaReq
  {
    public string Login { get; set; }
    public int IdFa { get; set; }
    public byte[] PdfCz { get; set; }
    public byte[] PdfJaz { get; set; }
    public byte[] XmlIsdoc { get; set; }
    public bool MaDirectDocStore { get; set; }
    public WSDDVraceniFaReq()
    {
    }
    public WSDDVraceniFaReq(string login, int idFa, byte[] pdfCz, byte[] pdfJaz, byte[] xmlIsdoc, bool maDirectDocStore)
    {
      Login = login;
      IdFa = idFa;
      PdfCz = pdfCz;
      PdfJaz = pdfJaz;
      XmlIsdoc = xmlIsdoc;
      MaDirectDocStore = maDirectDocStore;
    }
  }
  [Serializable]
  public class WSDDVraceniFaResp : WSDDRespBase
  {
  }
  #endregion
  #region  // EPR
  /// <summary>
  /// Cert is a plain string; this class enforces no format for it.
  /// </summary>
  [Serializable]
  public class WSDDEprSignSettReq
  {
    public string Login { get; set; }
    public string Cert { get; set; }
    public WSDDEprSignSettReq()
    {
    }
    public WSDDEprSignSettReq(string login, string cert)
    {
      Login = login;
      Cert = cert;
    }
  }
  [Serializable]
  public class WSDDEprSignSettResp : WSDDRespBase
  {
  }
  /// <summary>
  /// Fetching group IdSkup returns Podani, one WSDDEprRadek per filing, carrying IdPodani, IdDS,
  /// CisloSpisu, NazevSpisu and a WSDDEprStav state.
  /// </summary>
  [Serializable]
  public class WSDDEprVratSkupinuReq
  {
    public string Login { get; set; }
    public int IdSkup { get; set; }
    public WSDDEprVratSkupinuReq()
    {
    }
    public WSDDEprVratSkupinuReq(string login, int idSkup)
    {
      Login = login;
      IdSkup = idSkup;
    }
  }
  [Serializable]
  public class WSDDEprVratSkupinuResp : WSDDRespBase
  {
    public WSDDEprRadek[] Podani { get; set; }
  }
  /// <summary>
  /// Jedno podání skupiny EPR
  /// </summary>
  [Serializable]
  public class WSDDEprRadek
  {
    public int IdPodani { get; set; }
    public int IdDS { get; set; }
    public string CisloSpisu { get; set; }
    public string NazevSpisu { get; set; }
    public WSDDEprStav Stav { get; set; }
  }
  /// <summary>
  /// Fetches one filing's PDF by IdDocStore, not by IdPodani.
  /// </summary>
  [Serializable]
  public class WSDDEprVratPodaniReq
  {
    public string Login { get; set; }
    public int IdDocStore { get; set; }
    public WSDDEprVratPodaniReq()
    {
    }
    public WSDDEprVratPodaniReq(string login, int idDocStore)
    {
      Login = login;
      IdDocStore = idDocStore;
    }
  }
  [Serializable]
  public class WSDDEprVratPodaniResp : WSDDRespBase
  {
    public byte[] Pdf { get; set; }
  }
  /// <summary>
  /// The constructor order differs from most requests here: both ids come first, Login third and
  /// the pdf bytes last.
  /// </summary>
  [Serializable]
  public class WSDDEprUlozPodaniReq
  {
    public int IdPodani { get; set; }
    public int IdDS { get; set; }
    public string Login { get; set; }
    public bool MaDirectDocStore { get; set; }
    public byte[] Pdf { get; set; }
    public WSDDEprUlozPodaniReq()
    {
    }
    public WSDDEprUlozPodaniReq(int idPodani, int idDS, string login, bool maDirectDocStore, byte[] pdf)
    {
      IdPodani = idPodani;
      IdDS = idDS;
      Login = login;
      MaDirectDocStore = maDirectDocStore;
      Pdf = pdf;
    }
  }
  [Serializable]
  public class WSDDEprUlozPodaniResp : WSDDRespBase
  {
  }
  /// <summary>
  /// The constructor takes idSkup before login, the reverse of WSDDEprVratSkupinuReq, so arguments
  /// must not be passed by habit.
  /// </summary>
  [Serializable]
  public class WSDDEprHotovaSkupReq
  {
    public int IdSkup { get; set; }
    public string Login { get; set; }
    public WSDDEprHotovaSkupReq()
    {
    }
    public WSDDEprHotovaSkupReq(int idSkup, string login)
    {
      IdSkup = idSkup;
      Login = login;
    }
  }
  [Serializable]
  public class WSDDEprHotovaSkupResp : WSDDRespBase
  {
  }
  #endregion
}
