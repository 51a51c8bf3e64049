/*
 * Resolves signature reference ids that the base lookup misses: first the KeyInfo Id, ignoring
 * case, then any element with a matching Id attribute in the tree holding the constructor's
 * element.
 */
using System;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace RalraVel.IsdocPodpis {
  public class CustomIdSignedXml : SignedXml {
    private XmlElement obj = null;

    public CustomIdSignedXml(XmlDocument doc) : base(doc) {
    }

    public CustomIdSignedXml(XmlDocument doc, XmlElement obj) : base(doc) {
      this.obj = obj;
    }

    public override XmlElement GetIdElement(XmlDocument doc, string id) {
      XmlElement elem = base.GetIdElement(doc, id);

      if (elem != null)
        return elem;

      if (string.Compare(id, KeyInfo.Id, StringComparison.OrdinalIgnoreCase) == 0)
        return KeyInfo.GetXml();

      // Apostrophes are refused because the id is placed inside a single-quoted XPath literal.
      if (obj == null || (id != null && id.IndexOf('\'') >= 0))
        return null;

      var node = obj.SelectSingleNode("//*[@Id = '" + id + "']");
      if (node != null) return (XmlElement)node;
      else return null;
    }
  }
}
