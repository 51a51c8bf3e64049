/*
 * Drives the handler through wsdd: links for liveness, opening, viewing and template download
 * against a local Spisovka server. The checks cover the shown windows, the downloaded copies in
 * the per-user folder and the records the server received. Each download test ends with
 * DokonciOtevrenim, because launching the downloaded file ends in an error window, and then with
 * ProgramNeotevre, which plants an executable document 4 and expects a refusal. Further tests
 * cover an unknown document, comma handling in old-format links, and HttpCom's handling of a
 * foreign response and of cancellation.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using RalraVel.Data;
using RalraVel.Tools;
using WSDDProtocolHandler;
using Xunit;

namespace Tests
{
  public class DokumentyTests
  {
    /// <summary>
    /// Builds the path of a downloaded file: the local application data folder, then RalraVel and
    /// subfolder 1.
    /// </summary>
    private static string Stazeny(string soubor)
    {
      return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalraVel", "1", soubor);
    }

    /// <summary>Na Mono Process.Start dokumentu končí "Access denied" (shared/HOST.md): úloha dojde po stažení k wEx.</summary>
    private static string DokonciOtevrenim(Thread t)
    {
      // Waits for the error window and captures its text before closing it with OK, then joins the
      // handler thread and returns the text for assertions.
      var ex = Gui.Cekej<wEx>();
      var text = Gui.Texty(ex);
      Gui.Klikni(ex, "OK");
      Gui.Dokonci(t);
      return text;
    }

    /// <summary>Dokument 4 je program (Program.exe): komunikátor ho neuloží (nehlásí Stazeno) ani neotevře.</summary>
    private static void ProgramNeotevre(Spisovka s, string odkaz, string chyba)
    {
      // Puts document 4 into the server data under an executable name with executable-like
      // content, plus an empty sablona file, then runs the link and expects the given message.
      Directory.CreateDirectory(s.Soubor("dokumenty", "4"));
      File.WriteAllText(s.Soubor("dokumenty", "4", "Program.exe"), "MZ");
      File.WriteAllText(s.Soubor("dokumenty", "4", "sablona"), "");
      Assert.Contains(chyba, DokonciOtevrenim(Gui.Spust(odkaz)));
      Assert.False(s.Prijal("Stazeno uzivatel 4"));
    }

    [Fact]
    public void ZivostZaznamenaLoginRelaciAVerzi()
    {
      using (var s = new Spisovka())
      {
        Gui.Dokonci(Gui.Spust(s.Odkaz("wsdd:l")));
        // The Live record carries user, session, version and the installed executable path, so the
        // path must match Program.instDir.
        Assert.True(s.Prijal("Live uzivatel relace1 1.0.0.0 " + Path.Combine(Program.instDir, "wsddph.exe")));
      }
    }

    [Fact]
    public void OtevreniStahneDokumentAUkazeHodnoty()
    {
      using (var s = new Spisovka())
      {
        var t = Gui.Spust(s.Odkaz("wsdd:o"));
        var hodnoty = Gui.Texty(Gui.Cekej<wPoleSablony>());
        Assert.Contains("Číslo jednací: MU-123/2026", hodnoty);
        Assert.Contains("Odesílatel", hodnoty);
        Assert.Contains("Jméno: Jan Novák", hodnoty);
        DokonciOtevrenim(t);
        // The downloaded copy must equal the server's file. The server must log both the download
        // of version 1 and a Stazeno record naming the target folder.
        Assert.Equal(File.ReadAllText(s.Soubor("dokumenty", "1", "Smlouva.txt")), File.ReadAllText(Stazeny("Smlouva.txt")));
        Assert.True(s.Prijal("Stazeni uzivatel 1 verze 1"));
        Assert.True(s.Prijal("Stazeno uzivatel 1 " + Path.GetDirectoryName(Stazeny(""))));
        ProgramNeotevre(s, WSDDBase.VratWSDDOdkazOtevrit(WSDDBase.VER_JSVENC_PARAMS, "http", "localhost", s.Port, WsddServer.Server.AppPath, "uzivatel", 4, "Program", "exe", true, false), "Dokument Program.exe (udda:4) je spustitelný soubor");
      }
    }

    [Fact]
    public void ZobrazeniStahneKopiiJenProCteni()
    {
      using (var s = new Spisovka())
      {
        var t = Gui.Spust(s.Odkaz("wsdd:z"));
        DokonciOtevrenim(t);
        // Viewing marks the downloaded copy read-only; the attribute is cleared afterwards so
        // later runs can overwrite the same file.
        Assert.True(File.GetAttributes(Stazeny("Smlouva.txt")).HasFlag(FileAttributes.ReadOnly));
        Assert.True(s.Prijal("Stazeno uzivatel 1"));
        File.SetAttributes(Stazeny("Smlouva.txt"), FileAttributes.Normal);
        ProgramNeotevre(s, WSDDBase.VratWSDDOdkazZobrazit(WSDDBase.VER_JSVENC_PARAMS, "http", "localhost", s.Port, WsddServer.Server.AppPath, "uzivatel", 4, "Program", "exe"), "Dokument Program.exe (udda:4) je spustitelný soubor");
      }
    }

    [Fact]
    public void SablonaStahneSablonuAUkazeZnacky()
    {
      using (var s = new Spisovka())
      {
        var t = Gui.Spust(s.Odkaz("wsdd:sab"));
        var znacky = Gui.Texty(Gui.Cekej<wPoleSablony>());
        Assert.Contains("ČJ: Číslo jednací", znacky);
        Assert.Contains("Adresát", znacky);
        DokonciOtevrenim(t);
        Assert.Equal(File.ReadAllText(s.Soubor("dokumenty", "2", "Dopis.txt")), File.ReadAllText(Stazeny("Dopis.txt")));
        Assert.True(s.Prijal("StazeniSab uzivatel 2 verze 1"));
        Assert.True(s.Prijal("Stazeno uzivatel 2"));
        // For templates the refusal text differs: the executable name is rejected as an invalid
        // file name.
        ProgramNeotevre(s, WSDDBase.VratWSDDOdkazOtevritSablonu(WSDDBase.VER_JSVENC_PARAMS, "http", "localhost", s.Port, WsddServer.Server.AppPath, "uzivatel", 4, "Program", "exe", true), "Šablona Program.exe (udda:4) má neplatný název souboru.");
      }
    }

    [Fact]
    public void NeznamyDokumentUkazeChybuSpisovky()
    {
      using (var s = new Spisovka())
      {
        // Id 99 has no document in the sample data, so the server's own error text reaches the
        // error window.
        var odkaz = WSDDBase.VratWSDDOdkazOtevrit(WSDDBase.VER_JSVENC_PARAMS, "http", "localhost", s.Port, WsddServer.Server.AppPath, "uzivatel", 99, "Nic", "txt", true, false);
        Assert.Contains("Dokument 99 ve spisovce není.", DokonciOtevrenim(Gui.Spust(odkaz)));
        Assert.False(s.Prijal("Stazeno"));
      }
    }

    [Fact]
    public void StaryOdkazNerozdeliNazevSCarkou()
    {
      // With this link version the fields are comma-separated, so a comma inside the name becomes
      // a space and the split stays aligned; "Smlouva, dodatek" becomes "Smlouva  dodatek.pdf"
      // with two spaces.
      var stara = new Version("3.0.0.5285");
      Assert.Equal(new[] { "wsdd:spdf", "http://h:80/app", "u", "3", "Smlouva  dodatek.pdf", "True", "2" },
        WSDDBase.VratWSDDOdkazPodepsatPDF(stara, "http", "h", 80, "/app", "u", 3, "Smlouva, dodatek", "pdf", true, 2).Split(','));
      Assert.Equal(new[] { "wsdd:sab", "http://h:80/app", "u", "2", "Dopis  kopie.docx", "False" },
        WSDDBase.VratWSDDOdkazOtevritSablonu(stara, "http", "h", 80, "/app", "u", 2, "Dopis, kopie", "docx", false).Split(','));
    }

    /// <summary>
    /// Answers exactly one request asynchronously: the callback writes the given bytes and content
    /// type to the next incoming request and closes it. Each further request needs another call.
    /// </summary>
    private static void Odpovez(HttpListener listener, byte[] odpoved, string typ)
    {
      listener.BeginGetContext(ar =>
      {
        var ctx = listener.EndGetContext(ar);
        ctx.Response.ContentType = typ;
        ctx.Response.OutputStream.Write(odpoved, 0, odpoved.Length);
        ctx.Response.Close();
      }, null);
    }

    [Fact]
    public void NeplatnaOdpovedAZruseniKomunikace()
    {
      var listener = new HttpListener();
      listener.Prefixes.Add("http://localhost:18391/");
      listener.Start();
      Odpovez(listener, Encoding.UTF8.GetBytes("<html>Přihlášení</html>"), "text/html; charset=utf-8");
      // An HTML page in place of a WSDD message raises HttpComInvalidResponse, which carries the
      // raw body text.
      var ex = Assert.Throws<HttpComInvalidResponse>(() => new HttpCom().PostAndWait<WSDDLiveResp>("http://localhost:18391/Kom/WSDD", new WSDDLiveReq()));
      Assert.Equal("<html>Přihlášení</html>", ex.ResponseText);
      // odpověď s cizím typem (ne zprávou WSDD) se nedeserializuje
      Odpovez(listener, UniCom.Pack(new System.Collections.Specialized.StringCollection()), "application/octet-stream");
      Assert.Throws<System.Runtime.Serialization.SerializationException>(() => new HttpCom().PostAndWait<WSDDLiveResp>("http://localhost:18391/Kom/WSDD", new WSDDLiveReq()));
      listener.Close();

      using (var s = new Spisovka())
      {
        var com = new HttpCom();
        // A cancel issued before any request is pending still applies to the next PostAndWait.
        com.Cancel();
        Assert.Throws<HttpComCanceledException>(() => com.PostAndWait<WSDDLiveResp>(s.Url + "/Kom/WSDD", new WSDDLiveReq()));
        Assert.NotNull(com.PostAndWait<WSDDLiveResp>(s.Url + "/Kom/WSDD", new WSDDLiveReq())); // zrušení platí jen jednou
      }
    }
  }
}
