using System;

namespace RalraVel.D2.Doc
{
  /// <summary>
  /// Cílová složka spisovky, jak ji uvádí odkaz wsdd:upload_fldr.
  /// </summary>
  [Serializable]
  public class FldrInfo
  {
    public int IdFo { get; set; }

    public static FldrInfo Parse(string s)
    {
      return new FldrInfo() { IdFo = int.Parse(s) };
    }
  }
}
