/*
 * Holds one entry of a Chrome auto-launch policy, pairing a protocol with the origins allowed to
 * launch it, and can be built with its list already holding one origin.
 */
namespace WSDDProtocolHandler
{
  using System.Collections.Generic;

  /// <summary>
  /// https://www.chromium.org/administrators/policy-list-3#AutoLaunchProtocolsFromOrigins
  /// </summary>
  public class AutoLaunchProtocolsFromOriginsChromePolicyRow
  {
    public List<string> allowed_origins { get; set; }
    
    public string protocol { get; set; }

    public AutoLaunchProtocolsFromOriginsChromePolicyRow()
    {
      // Created here so the two-argument constructor, which chains to this one, can add an origin
      // without a null check.
      this.allowed_origins = new List<string>();
    }

    public AutoLaunchProtocolsFromOriginsChromePolicyRow(string origin, string protocol)
      : this()
    {
      this.allowed_origins.Add(origin);
      this.protocol = protocol;
    }
  }
}
