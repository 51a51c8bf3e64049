using System;
using RalraVel.D2.Doc;

namespace RalraVel.Data
{
  /// <summary>
  /// Seznam složek a souborů odesílaného lokálního adresáře
  /// </summary>
  [Serializable]
  public class WsddUfSeznamReq
  {
    public string Login { get; set; }
    public FldrInfo Tgt { get; set; }
    public Soubor[] Soubory { get; set; }
    public Slozka[] Slozky { get; set; }

    [Serializable]
    public class Slozka
    {
      /// <summary>Cesta složky vůči nadřazené složce vybraného adresáře</summary>
      public string Nazev { get; set; }
      public int IdUpload { get; set; }
    }

    [Serializable]
    public class Soubor
    {
      /// <summary>Cesta složky souboru vůči nadřazené složce vybraného adresáře</summary>
      public string Slozka { get; set; }
      public string NazevPrip { get; set; }
      public long Size { get; set; }
      public int IdUpload { get; set; }
    }
  }
  [Serializable]
  public class WsddUfSeznamResp : WSDDRespBase
  {
    /// <summary>Kolize, na které se musí uživatel zeptat</summary>
    public CopyMoveIssue[] KReseni { get; set; }
    public CopyMoveIssue[] JizVyreseno { get; set; }
    public WsddUfSeznamReq.Slozka[] Slozky { get; set; }
    public WsddUfSeznamReq.Soubor[] Soubory { get; set; }
  }
  /// <summary>
  /// Jedna složka nebo jeden soubor odesílaného adresáře
  /// </summary>
  [Serializable]
  public class WsddUfJedenReq
  {
    public string Login { get; set; }
    public int IdUpload { get; set; }
    public FldrInfo Tgt { get; set; }
    public CopyMoveIssue[] JizVyreseno { get; set; }
    public byte[] Obsah { get; set; }
  }
  [Serializable]
  public class WsddUfJedenResp : WSDDRespBase
  {
  }
  [Serializable]
  public class WsddUfKonecReq
  {
    public string Login { get; set; }
  }
  [Serializable]
  public class WsddUfKonecResp : WSDDRespBase
  {
  }
}
