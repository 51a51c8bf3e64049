/*
 * Holds one enum whose four members name the stages of signing.
 */
namespace RalraVel.Data
{
  public enum WSDDEprStav
  {
    CekaNaPdf,
    Podepsat,
    Podepsano,
    Zruseno
  }
}
