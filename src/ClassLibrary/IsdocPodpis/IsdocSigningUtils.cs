/*
 * Signs an XML document in place with an enveloped XML-DSig signature (RSA-SHA256 over a SHA-256
 * digest) made with the certificate's private key. The certificate is embedded in KeyInfo, the
 * Signature element is appended under the root, and the same document instance is returned.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace RalraVel.IsdocPodpis {
  /// <summary>
  /// Podpis faktury ISDOC obálkovým XML podpisem (enveloped) certifikátem uživatele.
  /// </summary>
  public class IsdocSigningUtils {
    public XmlDocument Sign(XmlDocument doc, X509Certificate2 cert) {
      if (!cert.HasPrivateKey)
        throw new CryptographicException("Certifikát nemá soukromý klíč.");

      var signedXml = new CustomIdSignedXml(doc, doc.DocumentElement);
      signedXml.SigningKey = cert.GetRSAPrivateKey();
      signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;

      // The empty URI references the whole document. The enveloped transform keeps the appended
      // Signature out of the digest, so appending it does not break verification.
      var reference = new Reference("");
      reference.DigestMethod = SignedXml.XmlDsigSHA256Url;
      reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
      signedXml.AddReference(reference);

      var keyInfo = new KeyInfo();
      keyInfo.AddClause(new KeyInfoX509Data(cert));
      signedXml.KeyInfo = keyInfo;

      signedXml.ComputeSignature();
      // ImportNode is required because GetXml returns an element owned by a different XmlDocument.
      doc.DocumentElement.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
      return doc;
    }
  }
}
