/*
 * Lets the user pick a certificate from the CurrentUser personal store and stores its thumbprint.
 * The public constructor reads the current choice for the given purpose from Config and chains to
 * the protected one, which fills the list and preselects the match. Vybrat calls the virtual Uloz,
 * which here writes to Config, so a subclass can keep the thumbprint elsewhere. NactiCert later
 * finds a certificate by that thumbprint.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace WSDDProtocolHandler
{
  /// <summary>
  /// Výběr certifikátu z úložiště CurrentUser\My pro podepisování.
  /// </summary>
  public class wSetCertFa : Form
  {
    public enum Ucely
    {
      PodpFa,
      PodpPdf
    }

    private Ucely ucel;
    private ListBox lbCerty;

    public wSetCertFa(Ucely ucel)
      : this(ucel == Ucely.PodpFa ? Config.Load().AUConfig().CertFakt : Config.Load().AUConfig().CertPdf)
    {
      this.ucel = ucel;
      Text = ucel == Ucely.PodpFa ? "Certifikát pro podepisování faktur" : "Certifikát pro podepisování pdf";
    }

    protected wSetCertFa(string vybCert)
    {
      Text = "Certifikát pro podepisování";
      ClientSize = new Size(520, 260);
      StartPosition = FormStartPosition.CenterScreen;
      lbCerty = new ListBox() { Location = new Point(10, 10), Size = new Size(500, 205), DisplayMember = "Subject" };
      var btVybrat = new Button() { Text = "Vybrat", Location = new Point(430, 225), Size = new Size(80, 25) };
      btVybrat.Click += (s, e) =>
      {
        var cert = lbCerty.SelectedItem as X509Certificate2;
        // With nothing selected, the click does nothing and the window stays open.
        if (cert == null) return;
        Uloz(cert.Thumbprint);
        DialogResult = DialogResult.OK;
        Close();
      };
      Controls.AddRange(new Control[] { lbCerty, btVybrat });

      var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
      store.Open(OpenFlags.ReadOnly);
      foreach (var cert in store.Certificates)
        lbCerty.Items.Add(cert);
      store.Close();
      // The thumbprint comparison ignores case. A null or unknown thumbprint matches nothing and
      // leaves no selection.
      lbCerty.SelectedItem = lbCerty.Items.Cast<X509Certificate2>().FirstOrDefault(c => c.Thumbprint.Equals(vybCert ?? "", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Uloží otisk vybraného certifikátu do nastavení uživatele.
    /// </summary>
    protected virtual void Uloz(string thumbprint)
    {
      // Loads a fresh Config, sets only the thumbprint for the current ucel, and saves it.
      Config c = Config.Load();
      if (ucel == Ucely.PodpFa)
        c.AUConfig().CertFakt = thumbprint;
      else
        c.AUConfig().CertPdf = thumbprint;
      c.Save();
    }

    /// <summary>
    /// Vrací certifikát s daným otiskem z úložiště CurrentUser\My, nebo null.
    /// </summary>
    public static X509Certificate2 NactiCert(string thumbprint)
    {
      if (string.IsNullOrEmpty(thumbprint)) return null;
      var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
      store.Open(OpenFlags.ReadOnly);
      // The false argument means expired or untrusted certificates are found too. Only the first
      // match is returned.
      var col = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
      store.Close();
      return col.Count > 0 ? col[0] : null;
    }
  }
}
