/*
 * Defines the serializable request and response messages of the WSDD protocol, grouped into
 * regions per step: live check, not changed, opened, download, downloaded, return, returned and
 * closed. Every request carries a login, and all but the live one also carry the event id
 * UdalostDAId, some adding a local folder path or flags. Every response except WSDDLiveResp
 * derives from WSDDRespBase, so a reply can report an error text and a server exception text. The
 * download response can also carry a tree of HodnotaDokumentu values built through their three
 * factory methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalraVel.Data
{
  #region /// Live
  /// <summary>
  /// Live request identifying the session and the client; Verze and DAPath are set through the
  /// properties or the parameterless constructor only.
  /// </summary>
  [Serializable]
  public class WSDDLiveReq
  {
    public string SessionId { get; set; }
    public string Login { get; set; }
    public Version Verze { get; set; }
    public string DAPath { get; set; }
    public WSDDLiveReq()
    {
      SessionId = Login = string.Empty;
      Verze = new Version("0.0.0.0");
    }
    /// <summary>
    /// Unlike the parameterless constructor, this one leaves Verze and DAPath null, so code that
    /// compares Verze must set it first.
    /// </summary>
    public WSDDLiveReq(string sessId, string login)
    {
      SessionId = sessId;
      Login = login;
    }
  }
  /// <summary>
  /// Has no fields and, unlike the other responses, does not derive from WSDDRespBase, so it has no
  /// Err or SrvrException.
  /// </summary>
  [Serializable]
  public class WSDDLiveResp
  {
  }
  #endregion
  #region  // Nezmenil
  [Serializable]
  public class WSDDNezmenilReq 
  {
    public string Login { get; set; }
    public int UdalostDAId{ get; set; }
    public int VerzeId { get; set; }
    public string LokSlozka { get; set; }
    public WSDDNezmenilReq()
    {
    }
    /// <summary>
    /// VerzeId is not set here and stays 0 unless assigned afterwards.
    /// </summary>
    public WSDDNezmenilReq(string login, int udDaId, string lokSlozka)
    {
      Login = login;
      UdalostDAId = udDaId;
      LokSlozka = lokSlozka;
    }
  }
  [Serializable]
  public class WSDDNezmenilResp : WSDDRespBase
  {
  }
  #endregion
  #region  // Otevreno
  [Serializable]
  public class WSDDOtevrenoReq 
  {
    public string Login { get; set; }
    public int UdalostDAId { get; set; }

    public WSDDOtevrenoReq()
    {
    }
    public WSDDOtevrenoReq(string login, int udDaId)
    {
      Login = login;
      UdalostDAId = udDaId;
    }
  }
  [Serializable]
  public class WSDDOtevrenoResp : WSDDRespBase
  {
  }
  #endregion // Stazeni
  #region  //Stazeni
  [Serializable]
  public class WSDDStazeniReq
  {
    public string Login { get; set; }
    public int UdalostDAId { get; set; }
    public bool ChceHodnoty { get; set; }
    /// <summary>
    /// Vrací/Nastavuje boolean indikující zda-li předávat id uživatele, nebo stream daného dokumente (exit dms)
    /// </summary>
    public bool MaDirectDocStore { get; set; }
    public WSDDStazeniReq()
    {
    }
    /// <summary>
    /// The argument order differs from the property order: maDirectDocStore comes before
    /// chceHodnoty.
    /// </summary>
    public WSDDStazeniReq(string login, int udDaId, bool maDirectDocStore, bool chceHodnoty)
    {
      Login = login;
      UdalostDAId = udDaId;
      MaDirectDocStore = maDirectDocStore;
      ChceHodnoty = chceHodnoty;
    }
  }
  [Serializable]
  public class WSDDStazeniResp : WSDDRespBase
  {
    public WSDDStazeniResp()
    {
    }
    /// <summary>
    /// Hodnoty and Nadslozky are not set here and stay null until assigned.
    /// </summary>
    public WSDDStazeniResp(int verzeId, byte[] doc, string nazev, string prip, int idDocStore)
    {
      VerzeId = verzeId;
      Dokument = doc;
      IdDocStore = idDocStore;
      Nazev = nazev;
      Pripona = prip;
    }
    public int VerzeId { get; set; }
    public byte[] Dokument { get; set; }
    public int IdDocStore { get; set; }
    public string Nazev { get; set; }
    public string Pripona { get; set; }

    /// <summary>
    /// Hodnoty dokumentu
    /// </summary>
    public HodnotaDokumentu[] Hodnoty { get; set; }

    /// <summary>
    /// Pouze pro internetovou spisovku
    /// 
    /// Vrací nadřazené složky k daném dokumentu až do slozky s 
    /// main section spisu
    /// 
    /// Úplně prvek bude reprezentován IdSekce na IdSpisPriloha (priloha spisu)
    /// 
    /// Poté bude následovat n složek (pracovní i složky podpisů)
    /// </summary>
    public string[] Nadslozky { get; set; }
  }

  /// <summary>
  /// Hodnota dokumentu tak jak je předána z a do komunikátoru
  /// </summary>
  [Serializable]
  public class HodnotaDokumentu
  {
    /// <summary>
    /// Hodnota entries use Text and possibly Img, while Skupina entries use the nested Hodnoty
    /// array, matching how the factory methods below fill them.
    /// </summary>
    public enum Typy
    {
      Hodnota,
      Skupina
    }

    public Typy Typ { get; set; }

    /// <summary>
    /// Popisek
    /// </summary>
    public string Nazev { get; set; }

    /// <summary>
    /// Text
    /// </summary>
    public string Text { get; set; }

    /// <summary>
    /// Obrazek
    /// </summary>
    public byte[] Img { get; set; }

    /// <summary>
    /// Skupina hodnot
    /// </summary>
    public HodnotaDokumentu[] Hodnoty { get; set; }

    /// <summary>
    /// Objekt typu text
    /// </summary>
    public static HodnotaDokumentu NovyText(string nazev, string text)
    {
      // Img and Hodnoty stay null for a text value.
      var hod = new HodnotaDokumentu();
      hod.Typ = Typy.Hodnota;
      hod.Nazev = nazev;
      hod.Text = text;
      return hod;
    }

    /// <summary>
    /// Objekt typu obrazek
    /// </summary>
    public static HodnotaDokumentu NovyImg(string nazev, string typ, byte[] img)
    {
      // An image is still typed Hodnota; the typ argument goes into Text, and a non-null Img is
      // what sets it apart from a value made by NovyText.
      var hod = new HodnotaDokumentu();
      hod.Typ = Typy.Hodnota;
      hod.Nazev = nazev;
      hod.Text = typ;
      hod.Img = img;
      return hod;
    }

    /// <summary>
    /// Objekt obsahující skupinu hodnot
    /// </summary>
    public static HodnotaDokumentu NovaSkupina(string nazev, IEnumerable<HodnotaDokumentu> hodnoty)
    {
      var hod = new HodnotaDokumentu();
      hod.Typ = Typy.Skupina;
      hod.Nazev = nazev;
      // ToArray takes a snapshot of the sequence when called, so later changes to the source do
      // not reach the group, and a null sequence throws ArgumentNullException; groups may contain
      // groups, giving a tree.
      hod.Hodnoty = hodnoty.ToArray();
      return hod;
    }
  }
  #endregion
  #region  // Stazeno
  [Serializable]
  public class WSDDStazenoReq 
  {
    public string Login { get; set; }
    public int UdalostDAId { get; set; }
    public string LokSlozka { get; set; }
    public WSDDStazenoReq()
    {
    }
    public WSDDStazenoReq(string login, int udDaId, string lokSlozka)
    {
      Login = login;
      UdalostDAId = udDaId;
      LokSlozka = lokSlozka;
    }
  }
  [Serializable]
  public class WSDDStazenoResp : WSDDRespBase
  {
  }
  #endregion
  #region  // Vraceni
  [Serializable]
  public class WSDDVraceniReq 
  {
    public string Login { get; set; }
    public int UdalostDAId { get; set; }
    public byte[] Dokument { get; set; }
    public string DocHash { get; set; }
    public string LokSlozka { get; set; }
    public bool MaDirectDocStore { get; set;}

    public WSDDVraceniReq()
    {
    }
    /// <summary>
    /// Chains to the full constructor with an empty DocHash and MaDirectDocStore set to false.
    /// </summary>
    [Obsolete("Použij s vlastností maDirectDocStore")]
    public WSDDVraceniReq(string login, int udDaId, byte[] document, string lokSlozka)
      :this(login, udDaId, document, "", lokSlozka, false)
    {
    }

    /// <summary>
    /// DocHash is stored as given; nothing here computes it from the document bytes.
    /// </summary>
    public WSDDVraceniReq(string login, int udDaId, byte[] document, string docHash, string lokSlozka, bool maDirectDocStore)
    {
      Login = login;
      UdalostDAId = udDaId;
      Dokument = document;
      LokSlozka = lokSlozka;
      MaDirectDocStore = maDirectDocStore;
      DocHash = docHash;
    }
  }
  [Serializable]
  public class WSDDVraceniResp : WSDDRespBase
  {
  }
  #endregion 
  #region  // Vraceno
  [Serializable]
  public class WSDDVracenoReq
  {
    public string Login { get; set; }
    public int UdalostDAId { get; set; }
    public string LokSlozka { get; set; }

    public WSDDVracenoReq()
    {
    }
    public WSDDVracenoReq(string login, int udDaId, string lokSlozka)
    {
      Login = login;
      UdalostDAId = udDaId;
      LokSlozka = lokSlozka;
    }
  }
  [Serializable]
  public class WSDDVracenoResp : WSDDRespBase
  {
  }
  #endregion
  #region  // Zavreno
  [Serializable]
  public class WSDDZavrenoReq 
  {
    public string Login { get; set; }
    public int UdalostDAId { get; set; }
    public string LokSlozka { get; set; }
    public bool Zmenil { get; set; }
    public bool ChceVratit { get; set; }
    public WSDDZavrenoReq()
    {
    }
    public WSDDZavrenoReq(string login, int udDaid, string lokSlozka, bool zmenil, bool chceVratit)
    {
      Login = login;
      UdalostDAId = udDaid;
      LokSlozka = lokSlozka;
      Zmenil = zmenil;
      ChceVratit = chceVratit;
    }
  }
  [Serializable]
  public class WSDDZavrenoResp : WSDDRespBase
  {
  }
  #endregion //
  /// <summary>
  /// Err and SrvrException default to null; because the class is abstract, only derived responses
  /// can be instantiated.
  /// </summary>
  [Serializable]
  public abstract class WSDDRespBase
  {
    public string Err { get; set; }
    public string SrvrException { get; set; }
  }
}
