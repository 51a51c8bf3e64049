// Stand-in for the DMS server (spisovka): serves POST <app>/Kom/WSDD over a data folder, with the project's own
// RalraVel.Data messages packed by UniCom. It is not the real DMS; README.md describes the folder layout.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using MySql.Data.MySqlClient;
using RalraVel.D2.Doc;
using RalraVel.Data;
using RalraVel.Data.Doc;
using RalraVel.Tools;

namespace WsddServer
{
  public class Server
  {
    public const string Login = "uzivatel";
    public const string AppPath = "/spisovka";
    private static readonly string[] MoznostiSouboru = { "Přepsat", "Přeskočit", "Ponechat obě" };
    private static readonly string[] MoznostiSlozky = { "Sloučit", "Přeskočit" };

    private readonly int port;
    private readonly string data;
    private readonly string docStore;
    private readonly HttpListener listener = new HttpListener();
    private WsddUfSeznamResp upload;
    private string uploadCil;

    /// <summary>Záznam přijatých požadavků (typ a hlavní údaje), také v souboru zaznam.log datové složky.</summary>
    public List<string> Zaznam { get; private set; }

    public Server(int port, string data, string docStore)
    {
      this.port = port;
      this.data = data;
      this.docStore = docStore;
      Zaznam = new List<string>();
      listener.Prefixes.Add("http://localhost:" + port + "/");
    }

    public static void Main(string[] args)
    {
      var server = new Server(int.Parse(args[0]), Path.GetFullPath(args[1]), args.Length > 2 ? args[2] : null);
      server.Start();
      foreach (var odkaz in server.Odkazy())
        Console.WriteLine(odkaz);
      Console.WriteLine("Naslouchám na http://localhost:" + server.port + AppPath + "/Kom/WSDD (Ctrl+C ukončí).");
      Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
      listener.Start();
      new Thread(() =>
      {
        while (listener.IsListening)
        {
          HttpListenerContext ctx;
          try { ctx = listener.GetContext(); }
          catch (HttpListenerException) { return; }
          catch (ObjectDisposedException) { return; }
          Obsluz(ctx);
        }
      }) { IsBackground = true }.Start();
    }

    public void Stop()
    {
      listener.Close();
    }

    /// <summary>Odkazy wsdd:, které spisovka dává do svých stránek, pro položky datové složky.</summary>
    public IEnumerable<string> Odkazy()
    {
      var ver = WSDDBase.VER_JSVENC_PARAMS;
      yield return WSDDBase.VratWSDDOdkazAlive("http", "localhost", port, AppPath, Login, "relace1");
      yield return WSDDBase.VratWSDDOdkazNastPodpis("http", "localhost", port, AppPath);
      yield return "wsdd:sspdf";
      foreach (var dir in Podslozky("dokumenty"))
      {
        int id = int.Parse(Path.GetFileName(dir));
        var soubor = DokumentSoubor(dir);
        string nazev = Path.GetFileNameWithoutExtension(soubor), prip = Path.GetExtension(soubor).TrimStart('.');
        yield return WSDDBase.VratWSDDOdkazOtevrit(ver, "http", "localhost", port, AppPath, Login, id, nazev, prip, true, File.Exists(Path.Combine(dir, "hodnoty.txt")));
        yield return WSDDBase.VratWSDDOdkazZobrazit(ver, "http", "localhost", port, AppPath, Login, id, nazev, prip);
        if (File.Exists(Path.Combine(dir, "sablona")))
          yield return WSDDBase.VratWSDDOdkazOtevritSablonu(ver, "http", "localhost", port, AppPath, Login, id, nazev, prip, true);
        if (prip.Equals("pdf", StringComparison.OrdinalIgnoreCase))
          yield return WSDDBase.VratWSDDOdkazPodepsatPDF(ver, "http", "localhost", port, AppPath, Login, id, nazev, prip, true, 2);
      }
      foreach (var dir in Podslozky("faktury"))
        yield return WSDDBase.VratWSDDOdkazPodepsat("http", "localhost", port, AppPath, Login, int.Parse(Path.GetFileName(dir)), "FA" + Path.GetFileName(dir), 2);
      var eprCert = Precti(Path.Combine(data, "uzivatele", Login + ".epr")) ?? "";
      yield return WSDDBase.VratWSDDOdkazEprNastPodpis("http", "localhost", port, AppPath, Login, eprCert);
      foreach (var dir in Podslozky("epr"))
        yield return WSDDBase.VratWSDDOdkazEprPodepsat("http", "localhost", port, AppPath, Login, int.Parse(Path.GetFileName(dir)), eprCert);
      foreach (var dir in Podslozky("uploady"))
        yield return WSDDBase.VratWsddUploadFldr("http", "localhost", port, AppPath, Login, Path.GetFileName(dir));
    }

    private void Obsluz(HttpListenerContext ctx)
    {
      byte[] odpoved;
      bool chyba = false;
      try
      {
        if (!ctx.Request.HttpMethod.Equals("POST") || !ctx.Request.Url.AbsolutePath.Equals(AppPath + "/Kom/WSDD", StringComparison.OrdinalIgnoreCase))
          throw new InvalidOperationException("Neznámá adresa " + ctx.Request.Url.AbsolutePath);
        var ms = new MemoryStream();
        ctx.Request.InputStream.CopyTo(ms);
        var req = UniCom.UnPackToData<object>(UniCom.UnPackToUniCom(ms.ToArray()));
        odpoved = UniCom.Pack(Zpracuj(req));
      }
      catch (Exception ex)
      {
        chyba = true;
        odpoved = System.Text.Encoding.UTF8.GetBytes(ex.Message);
      }
      try
      {
        if (chyba) ctx.Response.StatusCode = 500;
        ctx.Response.ContentLength64 = odpoved.Length;
        ctx.Response.OutputStream.Write(odpoved, 0, odpoved.Length);
        ctx.Response.Close();
      }
      catch (Exception ex) when (ex is ObjectDisposedException || ex is HttpListenerException || ex is IOException)
      {
        Console.WriteLine("Klient odpověď nepřevzal: " + ex.Message);
      }
    }

    private void Zapis(string text)
    {
      lock (Zaznam) Zaznam.Add(text);
      File.AppendAllText(Path.Combine(data, "zaznam.log"), DateTime.Now.ToString("s") + " " + text + Environment.NewLine);
      Console.WriteLine(text);
    }

    private object Zpracuj(object req)
    {
      switch (req)
      {
        case WSDDLiveReq r:
          Zapis("Live " + r.Login + " " + r.SessionId + " " + r.Verze + " " + r.DAPath);
          return new WSDDLiveResp();
        case WSDDStazeniReq r:
          {
            var resp = new WSDDStazeniResp();
            if (!Dokument(r.UdalostDAId, resp)) return resp;
            var dir = DokumentDir(r.UdalostDAId);
            NactiDokument(dir, r.UdalostDAId, r.MaDirectDocStore, (verze, doc, nazev, prip, idDs) =>
            {
              resp.VerzeId = verze; resp.Dokument = doc; resp.Nazev = nazev; resp.Pripona = prip; resp.IdDocStore = idDs;
            });
            if (r.ChceHodnoty) resp.Hodnoty = Hodnoty(dir);
            Zapis("Stazeni " + r.Login + " " + r.UdalostDAId + " verze " + resp.VerzeId);
            return resp;
          }
        case WSDDStazeniSabReq r:
          {
            var resp = new WSDDStazeniSabResp();
            if (!Dokument(r.UdalostDAId, resp)) return resp;
            var dir = DokumentDir(r.UdalostDAId);
            NactiDokument(dir, r.UdalostDAId, r.MaDirectDocStore, (verze, doc, nazev, prip, idDs) =>
            {
              resp.VerzeId = verze; resp.Dokument = doc; resp.Nazev = nazev; resp.Pripona = prip; resp.IdDocStore = idDs;
            });
            resp.Znacky = Hodnoty(dir) ?? new HodnotaDokumentu[0];
            Zapis("StazeniSab " + r.Login + " " + r.UdalostDAId + " verze " + resp.VerzeId);
            return resp;
          }
        case WSDDStazenoReq r:
          Zapis("Stazeno " + r.Login + " " + r.UdalostDAId + " " + r.LokSlozka);
          return new WSDDStazenoResp();
        case WSDDOtevrenoReq r:
          Zapis("Otevreno " + r.Login + " " + r.UdalostDAId);
          return new WSDDOtevrenoResp();
        case WSDDZavrenoReq r:
          Zapis("Zavreno " + r.Login + " " + r.UdalostDAId + " zmenil " + r.Zmenil + " vratit " + r.ChceVratit);
          return new WSDDZavrenoResp();
        case WSDDNezmenilReq r:
          Zapis("Nezmenil " + r.Login + " " + r.UdalostDAId);
          return new WSDDNezmenilResp();
        case WSDDVracenoReq r:
          if (docStore != null) NactiZDocStore(r.UdalostDAId);
          Zapis("Vraceno " + r.Login + " " + r.UdalostDAId);
          return new WSDDVracenoResp();
        case WSDDVraceniReq r:
          {
            var resp = new WSDDVraceniResp();
            if (Dokument(r.UdalostDAId, resp) && !Zamceno(DokumentDir(r.UdalostDAId), resp, "Dokument " + r.UdalostDAId + " je uzamčený"))
              Zapis("Vraceni " + r.Login + " " + r.UdalostDAId + " verze " + NovaVerze(r.UdalostDAId, r.Login, r.MaDirectDocStore ? null : r.Dokument, r.DocHash));
            return resp;
          }
        case WSDDPodepsanoReq r:
          {
            var resp = new WSDDPodepsanoResp();
            if (!Dokument(r.UdalostDAId, resp) || Zamceno(DokumentDir(r.UdalostDAId), resp, "Dokument " + r.UdalostDAId + " je uzamčený")) return resp;
            Zapis("Podepsano " + r.Login + " " + r.UdalostDAId + " verze " + NovaVerze(r.UdalostDAId, r.Login, r.Dokument, r.DocHash) + " hash " + r.DocHash);
            if (r.Dokument == null) NactiZDocStore(r.UdalostDAId);
            return resp;
          }
        case WSDDVratHashReq r:
          {
            var resp = new WSDDVratHashResp();
            if (!Dokument(r.UdalostDAId, resp)) return resp;
            var dir = DokumentDir(r.UdalostDAId);
            var stav = Stav(dir);
            resp.JmenoUzivZmeny = stav[1];
            resp.Hash = stav[2] != "" ? stav[2] : VerzeDokHash.VratStringHash(File.ReadAllBytes(DokumentSoubor(dir)));
            Zapis("VratHash " + r.Login + " " + r.UdalostDAId);
            return resp;
          }
        case WSDDStazeniFaReq r:
          {
            var resp = new WSDDStazeniFaResp();
            var dir = Path.Combine(data, "faktury", r.IdFa.ToString());
            if (!Directory.Exists(dir)) { resp.Err = "Faktura " + r.IdFa + " ve spisovce není."; return resp; }
            int idDs = 0;
            resp.PdfCz = Soubor(Path.Combine(dir, "cz.pdf"), r.MaDirectDocStore, IdDocStoreFa(r.IdFa, 1), ref idDs);
            resp.IdDocStore = idDs;
            resp.PdfJaz = Soubor(Path.Combine(dir, "jaz.pdf"), r.MaDirectDocStore, IdDocStoreFa(r.IdFa, 2), ref idDs);
            resp.IdDocStoreJaz = idDs;
            resp.XmlIsdoc = Soubor(Path.Combine(dir, "isdoc.xml"), r.MaDirectDocStore, IdDocStoreFa(r.IdFa, 3), ref idDs);
            resp.IdDocStoreIsdoc = idDs;
            Zapis("StazeniFa " + r.Login + " " + r.IdFa);
            return resp;
          }
        case WSDDVraceniFaReq r:
          {
            var resp = new WSDDVraceniFaResp();
            var dir = Path.Combine(data, "faktury", r.IdFa.ToString());
            if (!Directory.Exists(dir)) { resp.Err = "Faktura " + r.IdFa + " ve spisovce není."; return resp; }
            if (Zamceno(dir, resp, "Faktura " + r.IdFa + " je uzamčená")) return resp;
            var soubory = new[] { "cz.pdf", "jaz.pdf", "isdoc.xml" };
            var obsahy = new[] { r.PdfCz, r.PdfJaz, r.XmlIsdoc };
            for (int i = 0; i < 3; i++)
            {
              var obsah = r.MaDirectDocStore && File.Exists(Path.Combine(dir, soubory[i])) ? VratDocStore(IdDocStoreFa(r.IdFa, i + 1)) : obsahy[i];
              if (obsah != null) File.WriteAllBytes(Path.Combine(dir, soubory[i]), obsah);
            }
            Zapis("VraceniFa " + r.Login + " " + r.IdFa);
            return resp;
          }
        case WSDDEprSignSettReq r:
          Directory.CreateDirectory(Path.Combine(data, "uzivatele"));
          File.WriteAllText(Path.Combine(data, "uzivatele", r.Login + ".epr"), r.Cert ?? "");
          Zapis("EprSignSett " + r.Login + " " + r.Cert);
          return new WSDDEprSignSettResp();
        case WSDDEprVratSkupinuReq r:
          {
            var resp = new WSDDEprVratSkupinuResp();
            var dir = Path.Combine(data, "epr", r.IdSkup.ToString());
            if (!Directory.Exists(dir)) { resp.Err = "Skupina EPR " + r.IdSkup + " ve spisovce není."; return resp; }
            resp.Podani = Podani(dir).ToArray();
            if (docStore != null)
              foreach (var p in resp.Podani.Where(p => p.Stav == WSDDEprStav.Podepsat))
                UlozDocStore(p.IdDS, File.ReadAllBytes(Path.Combine(dir, p.IdDS + ".pdf")));
            Zapis("EprVratSkupinu " + r.Login + " " + r.IdSkup);
            return resp;
          }
        case WSDDEprVratPodaniReq r:
          {
            var resp = new WSDDEprVratPodaniResp();
            var soubor = EprSoubor(r.IdDocStore);
            if (soubor == null) resp.Err = "Podání " + r.IdDocStore + " ve spisovce není.";
            else resp.Pdf = File.ReadAllBytes(soubor);
            Zapis("EprVratPodani " + r.Login + " " + r.IdDocStore);
            return resp;
          }
        case WSDDEprUlozPodaniReq r:
          {
            var resp = new WSDDEprUlozPodaniResp();
            var soubor = EprSoubor(r.IdDS);
            if (soubor == null) { resp.Err = "Podání " + r.IdDS + " ve spisovce není."; return resp; }
            File.WriteAllBytes(soubor, r.MaDirectDocStore ? VratDocStore(r.IdDS) : r.Pdf);
            var dir = Path.GetDirectoryName(soubor);
            var podani = Podani(dir).ToList();
            foreach (var p in podani.Where(p => p.IdPodani == r.IdPodani)) p.Stav = WSDDEprStav.Podepsano;
            File.WriteAllLines(Path.Combine(dir, "podani.txt"), podani.Select(p => string.Join(";", p.IdPodani, p.IdDS, p.CisloSpisu, p.NazevSpisu, p.Stav)));
            Zapis("EprUlozPodani " + r.Login + " " + r.IdPodani + " " + r.IdDS);
            return resp;
          }
        case WSDDEprHotovaSkupReq r:
          {
            var resp = new WSDDEprHotovaSkupResp();
            var dir = Path.Combine(data, "epr", r.IdSkup.ToString());
            if (!Directory.Exists(dir)) resp.Err = "Skupina EPR " + r.IdSkup + " ve spisovce není.";
            else File.WriteAllText(Path.Combine(dir, "hotovo"), r.Login);
            Zapis("EprHotovaSkup " + r.Login + " " + r.IdSkup);
            return resp;
          }
        case WsddUfSeznamReq r:
          return UploadSeznam(r);
        case WsddUfJedenReq r:
          return UploadJeden(r);
        case WsddUfKonecReq r:
          upload = null;
          Zapis("UfKonec " + r.Login);
          return new WsddUfKonecResp();
      }
      throw new InvalidOperationException("Neznámý požadavek " + req.GetType().FullName);
    }

    #region dokumenty
    private string DokumentDir(int udDaId)
    {
      return Path.Combine(data, "dokumenty", udDaId.ToString());
    }

    private bool Dokument(int udDaId, WSDDRespBase resp)
    {
      if (Directory.Exists(DokumentDir(udDaId))) return true;
      resp.Err = "Dokument " + udDaId + " ve spisovce není.";
      return false;
    }

    /// <summary>Soubor dokumentu: jediný soubor složky mimo hodnoty.txt, sablona, zamceno a stav.txt.</summary>
    private static string DokumentSoubor(string dir)
    {
      return Directory.GetFiles(dir).Single(f => !new[] { "hodnoty.txt", "sablona", "zamceno", "stav.txt" }.Contains(Path.GetFileName(f)));
    }

    /// <summary>Uzamčená položka (prázdný soubor "zamceno" v její složce): spisovka vrácenou verzi nepřevezme.</summary>
    private static bool Zamceno(string dir, WSDDRespBase resp, string polozka)
    {
      if (!File.Exists(Path.Combine(dir, "zamceno"))) return false;
      resp.Err = polozka + ", spisovka vrácenou verzi nepřevezme.";
      return true;
    }

    /// <summary>Stav dokumentu: verze, kdo ji vrátil, hash (prázdný = spočítat ze souboru).</summary>
    private static string[] Stav(string dir)
    {
      var stav = Precti(Path.Combine(dir, "stav.txt"));
      return stav != null ? stav.Split(';') : new[] { "1", "", "" };
    }

    private void NactiDokument(string dir, int udDaId, bool maDirectDocStore, Action<int, byte[], string, string, int> vysledek)
    {
      var soubor = DokumentSoubor(dir);
      var doc = File.ReadAllBytes(soubor);
      if (maDirectDocStore) UlozDocStore(1000 + udDaId, doc);
      vysledek(int.Parse(Stav(dir)[0]), maDirectDocStore ? null : doc, Path.GetFileNameWithoutExtension(soubor), Path.GetExtension(soubor).TrimStart('.'), maDirectDocStore ? 1000 + udDaId : 0);
    }

    /// <summary>Uloží vrácenou verzi (starou přesune do verze/), vrací číslo nové verze. Bez dokumentu (DocStore) platí hash klienta
    /// a obsah se převezme z DocStore, až ho tam klient uloží (<see cref="NactiZDocStore"/>).</summary>
    private int NovaVerze(int udDaId, string login, byte[] doc, string hash)
    {
      var dir = DokumentDir(udDaId);
      var soubor = DokumentSoubor(dir);
      int verze = int.Parse(Stav(dir)[0]);
      Directory.CreateDirectory(Path.Combine(dir, "verze"));
      File.Copy(soubor, Path.Combine(dir, "verze", verze + Path.GetExtension(soubor)), true);
      if (doc != null) File.WriteAllBytes(soubor, doc);
      verze++;
      File.WriteAllText(Path.Combine(dir, "stav.txt"), string.Join(";", verze, login, doc == null ? hash : ""));
      return verze;
    }

    /// <summary>Verzi vrácenou přes DocStore (stav s hashem klienta) zapíše z DocStore do souboru dokumentu.</summary>
    private void NactiZDocStore(int udDaId)
    {
      var dir = DokumentDir(udDaId);
      if (Stav(dir)[2] != "")
        File.WriteAllBytes(DokumentSoubor(dir), VratDocStore(1000 + udDaId));
    }

    /// <summary>Hodnoty ze souboru hodnoty.txt: "[Skupina]", "Název=text", "Název=@obrazek.png" (obrázek ve složce dokumentu).</summary>
    private static HodnotaDokumentu[] Hodnoty(string dir)
    {
      var soubor = Path.Combine(dir, "hodnoty.txt");
      if (!File.Exists(soubor)) return null;
      var vysledek = new List<HodnotaDokumentu>();
      string skupina = null;
      var hodnoty = new List<HodnotaDokumentu>();
      foreach (var radek in File.ReadAllLines(soubor).Where(l => l.Trim() != "").Concat(new[] { "[]" }))
      {
        if (radek.StartsWith("["))
        {
          if (skupina != null) vysledek.Add(HodnotaDokumentu.NovaSkupina(skupina, hodnoty));
          else vysledek.AddRange(hodnoty);
          skupina = radek.Trim('[', ']');
          hodnoty = new List<HodnotaDokumentu>();
          continue;
        }
        var casti = radek.Split(new[] { '=' }, 2);
        if (casti[1].StartsWith("@"))
          hodnoty.Add(HodnotaDokumentu.NovyImg(casti[0], Path.GetExtension(casti[1]).TrimStart('.'), File.ReadAllBytes(Path.Combine(dir, "obrazky", casti[1].Substring(1)))));
        else
          hodnoty.Add(HodnotaDokumentu.NovyText(casti[0], casti[1]));
      }
      return vysledek.ToArray();
    }
    #endregion

    #region faktury a epr
    private static int IdDocStoreFa(int idFa, int cast)
    {
      return 2000 + idFa * 10 + cast;
    }

    /// <summary>Obsah souboru, nebo (s DocStore) null a soubor uložený do DocStore pod idDocStore; chybějící soubor = null a id 0.</summary>
    private byte[] Soubor(string soubor, bool maDirectDocStore, int idDocStore, ref int idDs)
    {
      idDs = 0;
      if (!File.Exists(soubor)) return null;
      if (!maDirectDocStore) return File.ReadAllBytes(soubor);
      UlozDocStore(idDocStore, File.ReadAllBytes(soubor));
      idDs = idDocStore;
      return null;
    }

    /// <summary>Podání skupiny ze souboru podani.txt: IdPodani;IdDS;CisloSpisu;NazevSpisu;Stav.</summary>
    private static IEnumerable<WSDDEprRadek> Podani(string dir)
    {
      return File.ReadAllLines(Path.Combine(dir, "podani.txt")).Where(l => l.Trim() != "").Select(l => l.Split(';')).Select(c => new WSDDEprRadek()
      {
        IdPodani = int.Parse(c[0]), IdDS = int.Parse(c[1]), CisloSpisu = c[2], NazevSpisu = c[3], Stav = (WSDDEprStav)Enum.Parse(typeof(WSDDEprStav), c[4])
      });
    }

    private string EprSoubor(int idDs)
    {
      return Podslozky("epr").Select(d => Path.Combine(d, idDs + ".pdf")).FirstOrDefault(File.Exists);
    }
    #endregion

    #region upload
    private WsddUfSeznamResp UploadSeznam(WsddUfSeznamReq r)
    {
      var resp = new WsddUfSeznamResp() { JizVyreseno = new CopyMoveIssue[0] };
      uploadCil = Path.Combine(data, "uploady", r.Tgt.IdFo.ToString());
      if (!Directory.Exists(uploadCil)) { resp.Err = "Cílová složka " + r.Tgt.IdFo + " ve spisovce není."; return resp; }
      int id = 1;
      var kReseni = new List<CopyMoveIssue>();
      foreach (var sl in r.Slozky)
      {
        sl.IdUpload = id++;
        if (Directory.Exists(Cesta(sl.Nazev)))
          kReseni.Add(new CopyMoveIssue() { IdUpload = sl.IdUpload, Text = "Složka " + sl.Nazev.Replace('\\', '/').Trim('/') + " v cíli již je.", Moznosti = MoznostiSlozky });
      }
      foreach (var so in r.Soubory)
      {
        so.IdUpload = id++;
        if (File.Exists(Cesta(so.Slozka, so.NazevPrip)))
          kReseni.Add(new CopyMoveIssue() { IdUpload = so.IdUpload, Text = "Dokument " + Path.Combine(so.Slozka, so.NazevPrip).Replace('\\', '/') + " v cíli již je.", Moznosti = MoznostiSouboru });
      }
      resp.KReseni = kReseni.ToArray();
      resp.Slozky = r.Slozky;
      resp.Soubory = r.Soubory;
      upload = resp;
      Zapis("UfSeznam " + r.Login + " " + r.Tgt.IdFo + " slozek " + r.Slozky.Length + " souboru " + r.Soubory.Length + " kolizi " + kReseni.Count);
      return resp;
    }

    private WsddUfJedenResp UploadJeden(WsddUfJedenReq r)
    {
      var resp = new WsddUfJedenResp();
      if (upload == null) { resp.Err = "Nahrávání nebylo zahájeno."; return resp; }
      Func<int, int> odpoved = idUpload => (r.JizVyreseno ?? new CopyMoveIssue[0]).Where(i => i.IdUpload == idUpload).Select(i => i.VybranaMoznost).DefaultIfEmpty(0).First();
      var preskoceneSlozky = upload.Slozky.Where(s => Directory.Exists(Cesta(s.Nazev)) && odpoved(s.IdUpload) == 1).Select(s => Cesta(s.Nazev) + Path.DirectorySeparatorChar).ToList();
      var sl = upload.Slozky.FirstOrDefault(s => s.IdUpload == r.IdUpload);
      var so = upload.Soubory.FirstOrDefault(s => s.IdUpload == r.IdUpload);
      if (sl != null)
      {
        if (!preskoceneSlozky.Any(p => (Cesta(sl.Nazev) + Path.DirectorySeparatorChar).StartsWith(p)))
          Directory.CreateDirectory(Cesta(sl.Nazev));
        Zapis("UfJeden slozka " + sl.Nazev);
      }
      else if (so != null)
      {
        var cil = Cesta(so.Slozka, so.NazevPrip);
        int volba = File.Exists(cil) ? odpoved(so.IdUpload) : 0;
        if (preskoceneSlozky.Any(p => cil.StartsWith(p))) volba = 1;
        for (int n = 2; volba == 2 && File.Exists(cil); n++)
          cil = Cesta(so.Slozka, Path.GetFileNameWithoutExtension(so.NazevPrip) + " (" + n + ")" + Path.GetExtension(so.NazevPrip));
        if (volba != 1)
        {
          Directory.CreateDirectory(Path.GetDirectoryName(cil));
          File.WriteAllBytes(cil, r.Obsah);
        }
        Zapis("UfJeden soubor " + Path.Combine(so.Slozka, so.NazevPrip) + " " + (volba == 1 ? "preskocen" : cil.Substring(uploadCil.Length)));
      }
      else resp.Err = "Položka nahrávání " + r.IdUpload + " není v seznamu.";
      return resp;
    }

    private string Cesta(params string[] casti)
    {
      return Path.Combine(new[] { uploadCil }.Concat(casti.Select(c => c.Replace('\\', '/').Trim('/'))).ToArray());
    }
    #endregion

    #region DocStore
    private void UlozDocStore(int id, byte[] doc)
    {
      using (var con = new MySqlConnection(docStore))
      {
        con.Open();
        var com = con.CreateCommand();
        com.CommandText = "INSERT INTO DocStore (Id, Doc) VALUES (@Id, @Doc) ON DUPLICATE KEY UPDATE Doc = @Doc";
        com.Parameters.AddWithValue("@Id", id);
        com.Parameters.AddWithValue("@Doc", doc);
        com.ExecuteNonQuery();
      }
    }

    private byte[] VratDocStore(int id)
    {
      return new WSDDProtocolHandler.MySqlDocStore(docStore).VratDocStore(id);
    }
    #endregion

    private IEnumerable<string> Podslozky(string nazev)
    {
      var dir = Path.Combine(data, nazev);
      return Directory.Exists(dir) ? Directory.GetDirectories(dir).OrderBy(d => d) : Enumerable.Empty<string>();
    }

    private static string Precti(string soubor)
    {
      return File.Exists(soubor) ? File.ReadAllText(soubor).Trim() : null;
    }
  }
}
