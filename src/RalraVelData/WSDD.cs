using ServiceStack.Text;
using System;

namespace RalraVel.Data
{
  /// <summary>
  /// Pomocná třída pro převod požadavků a odpovědí protokolu WSDD na url.
  /// </summary>
  public abstract class WSDDBase
  {
    /// <summary>Verze komunikátoru, od které jsou podepisovány faktury.</summary>
    public static readonly Version VER_PODPISY_FA = new Version("3.0.0.2777");
    /// <summary>Verze komunikátoru od které je podpora rozesílání s podpisem (EPR).</summary>
    public static readonly Version VER_EPR = new Version("3.0.0.2951");
    /// <summary>Verze komunikátoru od které je volání šablon ze spisovky.</summary>
    public static readonly Version VER_SABLONY = new Version("3.0.0.3993");
    /// <summary>Verze komunikátoru od které se podepisují pdfka v dms místo xmldsig</summary>
    public static readonly Version VER_PODP_PDF = new Version("3.0.0.3993");
    /// <summary>Verze komunikátoru od které znám hodnoty dokumentu</summary>
    public static readonly Version VER_HODNOTY_DOK = new Version("3.0.0.4006");
    /// <summary>Verze komunikátoru od které je podpora pro odeslání a stáhnutí daného adresáře do a ze spisovky. Pouze pro klienty s DirectDocStore= false</summary>
    public static readonly Version VER_UPLOAD_FLDR = new Version("3.0.0.5285");
    /// <summary>Verze komunikátoru od které je předávání parametrů v jsv-enc (url v zakodovanem jsv a barvami).</summary>
    public static readonly Version VER_JSVENC_PARAMS = new Version("3.0.0.6942");
    /// <summary>
    /// Vrací url pro otevření komunikátoru ve vlastnosti pro živost
    /// </summary>
    public static string VratWSDDOdkazAlive(string urlScheme, string urlHost, int urlPort, string appPath, string login, string sid)
    {
      var url = string.Format("{0}://{1}:{2}{3}", urlScheme, urlHost, urlPort, appPath);
      // Fields are joined by commas with no escaping, in the fixed order url, login, sid.
      var sess = string.Format("wsdd:l,{0},{1},{2}", url, login, sid);
      return sess;
    }

    /// <summary>
    /// Vrací url od otevření dokumentu v komunikátoru
    /// </summary>
    public static string VratWSDDOdkazOtevrit(Version wsddVer, string urlScheme, string urlHost, int urlPort, string appPath, string login, int udDaId, string dokNazev, string dokPrip, bool poslVerze, bool chceHodnoty)
    {
      var url = string.Format("{0}://{1}:{2}{3}", urlScheme, urlHost, urlPort, appPath);
      // Commas become spaces so the name cannot add fields to the comma-separated link, e.g.
      // "Smlouva, v2" and "docx" give "Smlouva  v2.docx".
      var dokNazevPrip = string.Format("{0}.{1}", dokNazev.Replace(',', ' '), dokPrip.Replace(',', ' '));
      string wsddOdkaz;
      // Version compares each part numerically, so 3.0.0.10000 counts as newer than 3.0.0.6942.
      // Newer communicators get one jsv-encoded block with "/Kom/WSDD" appended to the url; older
      // ones get positional fields with the bare url.
      if (wsddVer >= VER_JSVENC_PARAMS)
      {
        var pars = new WSDDFnOtevriParams(url + "/Kom/WSDD", login, udDaId, dokNazevPrip, poslVerze, chceHodnoty);
        wsddOdkaz = "wsdd:o," + pars.ToJsvEncForUrl();
      }
      else
        wsddOdkaz = string.Format("wsdd:o,{0},{1},{2},{3},{4},{5}", url, login, udDaId, dokNazevPrip, poslVerze, chceHodnoty);
      return wsddOdkaz;
    }

    /// <summary>
    /// Vrací url od otevření dokumentu ko kopie v komunikátoru
    /// </summary>
    public static string VratWSDDOdkazZobrazit(Version wsddVer, string urlScheme, string urlHost, int urlPort, string appPath, string login, int udDaId, string dokNazev, string dokPrip)
    {
      var url = string.Format("{0}://{1}:{2}{3}", urlScheme, urlHost, urlPort, appPath);
      var dokNazevPrip = string.Format("{0}.{1}", dokNazev.Replace(',', ' '), dokPrip.Replace(',', ' '));
      string wsddOdkaz;
      // Same version switch as the open link, without the poslVerze and chceHodnoty fields.
      if (wsddVer >= VER_JSVENC_PARAMS)
      {
        var pars = new WSDDFnZobrazParams(url + "/Kom/WSDD", login, udDaId, dokNazevPrip);
        wsddOdkaz = "wsdd:z," + pars.ToJsvEncForUrl();
      }
      else
        wsddOdkaz = string.Format("wsdd:z,{0},{1},{2},{3}", url, login, udDaId, dokNazevPrip);
      return wsddOdkaz;
    }

    /// <summary>
    /// Vrací url pro nastavení podpisu.
    /// </summary>
    public static string VratWSDDOdkazNastPodpis(string urlScheme, string urlHost, int urlPort, string appPath)
    {
      var wsddOdkaz = "wsdd:ss";
      return wsddOdkaz;
    }

    /// <summary>
    /// Vrací url pro podepsání pdfka faktury.
    /// </summary>
    public static string VratWSDDOdkazPodepsat(string urlScheme, string urlHost, int urlPort, string appPath, string login, int idFa, string cFa, int misto)
    {
      var url = string.Format("{0}://{1}:{2}{3}", urlScheme, urlHost, urlPort, appPath);
      // No version switch here, so this link is always positional; misto is written as a plain
      // integer.
      var wsddOdkaz = string.Format("wsdd:s,{0},{1},{2},{3},{4}", url, login, idFa, cFa, misto);
      return wsddOdkaz;
    }

    /// <summary>
    /// Vrací url pro podepsání pdfka dokumentu v tomto případě lze parametrizovat misto podpisu.
    /// </summary>
    public static string VratWSDDOdkazPodepsatPDF(Version wsddVer, string urlScheme, string urlHost, int urlPort, string appPath, string login, int udDaId, string dokNazev, string dokPrip, bool poslVerze, int misto)
    {
      var url = string.Format("{0}://{1}:{2}{3}", urlScheme, urlHost, urlPort, appPath);
      var dokNazevPrip = string.Format("{0}.{1}", dokNazev.Replace(',', ' '), dokPrip.Replace(',', ' '));
      string wsddOdkaz;
      // misto travels as the last field in both forms.
      if (wsddVer >= VER_JSVENC_PARAMS)
      {
        var pars = new WSDDFnPdfPodepisParams(url + "/Kom/WSDD", login, udDaId, dokNazevPrip, poslVerze, misto);
        wsddOdkaz = "wsdd:spdf," + pars.ToJsvEncForUrl();
      }
      else
        wsddOdkaz = string.Format("wsdd:spdf,{0},{1},{2},{3},{4},{5}", url, login, udDaId, dokNazevPrip, poslVerze, misto);
      return wsddOdkaz;
    }

    /// <summary>
    /// Vrací url pro nastavení certifikátu pro epr.
    /// </summary>
    public static string VratWSDDOdkazEprNastPodpis(string urlScheme, string urlHost, int urlPort, string appPath, string login, string cert)
    {
      var url = string.Format("{0}://{1}:{2}{3}", urlScheme, urlHost, urlPort, appPath);
      // cert is inserted as given, so a comma inside it would split it into two fields.
      var wsddOdkaz = string.Format("wsdd:eprss,{0},{1},{2}", url, login, cert);
      return wsddOdkaz;
    }

    /// <summary>
    /// Vrací url pro podepsání pro epr.
    /// </summary>
    public static string VratWSDDOdkazEprPodepsat(string urlScheme, string urlHost, int urlPort, string appPath, string login, int idSkup, string cert)
    {
      var url = string.Format("{0}://{1}:{2}{3}", urlScheme, urlHost, urlPort, appPath);
      // Field order is url, login, idSkup, cert.
      var wsddOdkaz = string.Format("wsdd:eprs,{0},{1},{2},{3}", url, login, idSkup, cert);
      return wsddOdkaz;
    }

    /// <summary>
    /// Generuje odkaz na otevření šablony
    /// </summary>
    public static string VratWSDDOdkazOtevritSablonu(Version wsddVer, string urlScheme, string urlHost, int urlPort, string appPath, string login, int udDaId, string dokNazev, string dokPrip, bool poslVerze)
    {
      var url = string.Format("{0}://{1}:{2}{3}", urlScheme, urlHost, urlPort, appPath);
      var dokNazevPrip = string.Format("{0}.{1}", dokNazev.Replace(',', ' '), dokPrip.Replace(',', ' '));
      string wsddOdkaz;
      if (wsddVer >= VER_JSVENC_PARAMS)
      {
        var pars = new WSDDFnSablonaParams(url + "/Kom/WSDD", login, udDaId, dokNazevPrip, poslVerze);
        // Same version switch and name cleaning as the other document links.
        wsddOdkaz = "wsdd:sab," + pars.ToJsvEncForUrl();
      }
      else
        wsddOdkaz = string.Format("wsdd:sab,{0},{1},{2},{3},{4}", url, login, udDaId, dokNazevPrip, poslVerze);
      return wsddOdkaz;
    }

		/// <summary>
		/// Vráti wsdd odkaz pro odeslání lokálního adresáře (wsddVer není nutné zadat protože to bylo zavedeno až ve verzi 5 a nebude implementováno zpětně).
		/// </summary>
		public static string VratWsddUploadFldr(string urlScheme, string urlHost, int urlPort, string appPath, string login, string tgt)
		{
			// Always the positional form with no version switch, because the feature starts at
			// VER_UPLOAD_FLDR.
			var hostCesta = string.Format("{0}://{1}:{2}{3}", urlScheme, urlHost, urlPort, appPath);

			// tgt goes last, unchanged.
			var ret= "wsdd:upload_fldr," + hostCesta + "," + login + "," + tgt;

			return ret;

		}
	}
}
