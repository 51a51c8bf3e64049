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
    private static string Stazeny(string soubor)
    {
      return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalraVel", "1", soubor);
    }

    /// <summary>Na Mono Process.Start dokumentu končí "Access denied" (shared/HOST.md): úloha dojde po stažení k wEx.</summary>
    private static string DokonciOtevrenim(Thread t)
    {
      var ex = Gui.Cekej<wEx>();
      var text = Gui.Texty(ex);
      Gui.Klikni(ex, "OK");
      Gui.Dokonci(t);
      return text;
    }

    [Fact]
    public void ZivostZaznamenaLoginRelaciAVerzi()
    {
      using (var s = new Spisovka())
      {
        Gui.Dokonci(Gui.Spust(s.Odkaz("wsdd:l")));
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
        Assert.Equal(File.ReadAllText(s.Soubor("dokumenty", "1", "Smlouva.txt")), File.ReadAllText(Stazeny("Smlouva.txt")));
        Assert.True(s.Prijal("Stazeni uzivatel 1 verze 1"));
        Assert.True(s.Prijal("Stazeno uzivatel 1 " + Path.GetDirectoryName(Stazeny(""))));
      }
    }

    [Fact]
    public void ZobrazeniStahneKopiiJenProCteni()
    {
      using (var s = new Spisovka())
      {
        var t = Gui.Spust(s.Odkaz("wsdd:z"));
        DokonciOtevrenim(t);
        Assert.True(File.GetAttributes(Stazeny("Smlouva.txt")).HasFlag(FileAttributes.ReadOnly));
        Assert.True(s.Prijal("Stazeno uzivatel 1"));
        File.SetAttributes(Stazeny("Smlouva.txt"), FileAttributes.Normal);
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
      }
    }

    [Fact]
    public void NeznamyDokumentUkazeChybuSpisovky()
    {
      using (var s = new Spisovka())
      {
        var odkaz = WSDDBase.VratWSDDOdkazOtevrit(WSDDBase.VER_JSVENC_PARAMS, "http", "localhost", s.Port, WsddServer.Server.AppPath, "uzivatel", 99, "Nic", "txt", true, false);
        Assert.Contains("Dokument 99 ve spisovce není.", DokonciOtevrenim(Gui.Spust(odkaz)));
        Assert.False(s.Prijal("Stazeno"));
      }
    }

    [Fact]
    public void NeplatnaOdpovedAZruseniKomunikace()
    {
      var listener = new HttpListener();
      listener.Prefixes.Add("http://localhost:18391/");
      listener.Start();
      listener.BeginGetContext(ar =>
      {
        var ctx = listener.EndGetContext(ar);
        var html = Encoding.UTF8.GetBytes("<html>Přihlášení</html>");
        ctx.Response.ContentType = "text/html; charset=utf-8";
        ctx.Response.OutputStream.Write(html, 0, html.Length);
        ctx.Response.Close();
      }, null);
      var ex = Assert.Throws<HttpComInvalidResponse>(() => new HttpCom().PostAndWait<WSDDLiveResp>("http://localhost:18391/Kom/WSDD", new WSDDLiveReq()));
      Assert.Equal("<html>Přihlášení</html>", ex.ResponseText);
      listener.Close();

      using (var s = new Spisovka())
      {
        var com = new HttpCom();
        com.Cancel();
        Assert.Throws<HttpComCanceledException>(() => com.PostAndWait<WSDDLiveResp>(s.Url + "/Kom/WSDD", new WSDDLiveReq()));
      }
    }
  }
}
