/*
 * Computes a SHA-1 digest of a byte array and returns it as uppercase hexadecimal, 40 characters
 * for the 20-byte hash.
 */
using System.Text;
using System.Security.Cryptography;

namespace RalraVel.Data.Doc
{
  public static class VerzeDokHash
  {
    public static string VratStringHash(byte[] doc)
    {
      using (var sha1 = new SHA1Managed())
      {
        var hash = sha1.ComputeHash(doc);
        StringBuilder sb = new StringBuilder(2 * hash.Length);
        foreach (byte b in hash)
        {
          // The X2 format pads each byte to two uppercase digits, so 0x0A becomes "0A".
          sb.AppendFormat("{0:X2}", b);
        }
        return sb.ToString();
      }
    }
  }
}
