namespace WSDDProtocolHandler
{
  /// <summary>
  /// Výběr certifikátu pro podepisování EPR; vybraný otisk se předá spisovce.
  /// </summary>
  public class wSetCertEpr : wSetCertFa
  {
    public string vybranyCert;

    public wSetCertEpr(string vybCert)
      : base(vybCert)
    {
      Text = "Certifikát pro podepisování EPR";
      vybranyCert = vybCert;
    }

    protected override void Uloz(string thumbprint)
    {
      vybranyCert = thumbprint;
    }
  }
}
