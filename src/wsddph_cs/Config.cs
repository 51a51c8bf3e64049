/*
 * Keeps settings for each Windows user in config.xml, a file next to the running assembly,
 * serialised with XmlSerializer. Load returns a new empty Config when the file does not exist.
 * AUConfig finds or creates the entry for the current user. Save writes the whole object back, so
 * an entry that AUConfig creates persists only once Save is called.
 */
namespace WSDDProtocolHandler
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Xml.Serialization;

  public class Config
  {
    public string DocStore { get; set; }
    /// <summary>Původ stránek spisovky (např. https://spisovka.firma.cz), kterým Chrome dovolí spustit wsdd: bez dotazu.</summary>
    public string AdresaSpisovky { get; set; }
    public List<UsrConfig> UzivCfg { get; set; }

    public Config()
    {
      UzivCfg = new List<UsrConfig>();
    }

    public UsrConfig AUConfig()
    {
      string au = System.Environment.UserName;

      // Compares user names without regard to case, so an entry for "JNovak" is found when the
      // login is "jnovak".
      UsrConfig c = this.UzivCfg.FirstOrDefault(c2 => c2.WinUziv.Equals(au, StringComparison.InvariantCultureIgnoreCase));

      // If there is no entry yet, one is appended with only WinUziv set, so later calls on the
      // same instance return that same object.
      if (c == null)
      {
        c = new UsrConfig();
        c.WinUziv = au;
        UzivCfg.Add(c);
      }

      return c;
    }

    public void Save()
    {
      string cesta = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
      cesta = System.IO.Path.Combine(cesta, "config.xml");

      XmlSerializer ser = new XmlSerializer(typeof(Config));
      // File.Create truncates any existing config.xml before the new content is written.
      using (var str = System.IO.File.Create(cesta))
      {
        ser.Serialize(str, this);
      }
    }

    public static Config Load()
    {
      Config c;
      string cesta = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
      cesta = System.IO.Path.Combine(cesta, "config.xml");

      if (System.IO.File.Exists(cesta))
      {
        XmlSerializer ser = new XmlSerializer(typeof(Config));
        using (var str = System.IO.File.OpenRead(cesta))
        {
          c = ser.Deserialize(str) as Config;
        }
      }
      else c = new Config();

      return c;
    }
  }

  public class UsrConfig
  {
    public string WinUziv { get; set; }

    public string CertFakt { get; set; }

    /// <summary>
    /// The PDF signing code reads this as the thumbprint it passes to wSetCertFa.NactiCert.
    /// </summary>
    public string CertPdf { get; set; }

    public UsrConfig()
    { }
  }
}
