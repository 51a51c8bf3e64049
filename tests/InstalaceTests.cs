using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using ServiceStack.Text;
using WSDDProtocolHandler;
using Xunit;

namespace Tests
{
  public class InstalaceTests
  {
    /// <summary>
    /// Reads the default value of the open command key, or returns null when the protocol is not
    /// registered.
    /// </summary>
    private static string Prikaz()
    {
      using (var k = Registry.ClassesRoot.OpenSubKey(@"wsdd\shell\open\command"))
        return k == null ? null : (string)k.GetValue(null);
    }

    [Fact]
    public void InstalaceZachovaCizipravidlaChromuAJedenRadekWsdd()
    {
      // Seeds the policy with one unrelated row and one uppercase WSDD row, so the test can see
      // which rows the install rewrites.
      using (var ch = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Google\Chrome"))
        ch.SetValue("AutoLaunchProtocolsFromOrigins", "[{\"allowed_origins\":[\"https://a.cz\"],\"protocol\":\"mailto\"},{\"allowed_origins\":[\"https://b.cz\"],\"protocol\":\"WSDD\"}]");
      // Deleting config.xml makes the install run with no server address and lets the test confirm
      // that the install creates the file.
      File.Delete(Path.Combine(Program.instDir, "config.xml"));

      var t = Gui.Spust("I");
      var msg = Gui.Cekej<wMsgBox>();
      Assert.Contains("nainstalován", Gui.Texty(msg));
      Gui.Klikni(msg, "OK");
      Gui.Dokonci(t);

      Assert.Equal("\"" + Path.Combine(Program.instDir, "wsddph.exe") + "\" \"%1\"", Prikaz());
      using (var k = Registry.ClassesRoot.OpenSubKey("wsdd"))
        Assert.Equal("", k.GetValue("URL Protocol"));
      using (var k = Registry.ClassesRoot.OpenSubKey(@"wsdd\DefaultIcon"))
        Assert.Equal(Path.Combine(Program.instDir, "wsddph.exe") + ",0", k.GetValue(null));
      // bez adresy spisovky se prohlížeč na wsdd: zeptá: řádek wsdd zmizí, cizí zůstane
      Assert.Equal(new[] { "mailto" }, RadkyChromu().Select(r => r.protocol));
      Assert.True(File.Exists(Path.Combine(Program.instDir, "config.xml")));

      var c = WSDDProtocolHandler.Config.Load();
      c.AdresaSpisovky = "https://spisovka.firma.cz";
      c.Save();
      Program.autoInstall();
      var radky = RadkyChromu();
      // With an address set, autoInstall adds a lowercase wsdd row after the kept mailto row, and
      // that row's only allowed origin is the address.
      Assert.Equal(new[] { "mailto", "wsdd" }, radky.Select(r => r.protocol));
      Assert.Equal(new[] { "https://spisovka.firma.cz" }, radky[1].allowed_origins);
      // Saves an empty configuration so the address does not carry over into other tests.
      new WSDDProtocolHandler.Config().Save();
    }

    private static List<AutoLaunchProtocolsFromOriginsChromePolicyRow> RadkyChromu()
    {
      using (var ch = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Google\Chrome"))
        return JsonSerializer.DeserializeFromString<List<AutoLaunchProtocolsFromOriginsChromePolicyRow>>((string)ch.GetValue("AutoLaunchProtocolsFromOrigins"));
    }

    [Fact]
    public void OdinstalaceOdeberePrototokol()
    {
      Program.autoInstall();
      var t = Gui.Spust("U");
      var msg = Gui.Cekej<wMsgBox>();
      Assert.Contains("odinstalován", Gui.Texty(msg));
      Gui.Klikni(msg, "OK");
      Gui.Dokonci(t);
      Assert.Null(Registry.ClassesRoot.OpenSubKey("wsdd"));
    }

    [Fact]
    public void BezParametruOknoInstalujeAOdinstaluje()
    {
      // Starting unregistered gives the Instalovat button a visible effect.
      Program.autoUninstall();
      var t = Gui.Spust();
      var okno = Gui.Cekej<wNoParam>();
      Gui.Klikni(okno, "Instalovat");
      var msg = Gui.Cekej<wMsgBox>();
      Assert.NotNull(Prikaz());
      Gui.Klikni(msg, "OK");
      Gui.Klikni(okno, "Odinstalovat");
      // The predicate passes over any message box left from the install step and waits for the
      // uninstall one.
      msg = Gui.Cekej<wMsgBox>(m => Gui.Texty(m).Contains("odinstalován"));
      Assert.Null(Prikaz());
      Gui.Klikni(msg, "OK");
      Gui.CekejZavreni(msg);
      // The window is closed on its own UI thread, hence BeginInvoke.
      okno.BeginInvoke((System.Action)okno.Close);
      Gui.Dokonci(t);
    }
  }
}
