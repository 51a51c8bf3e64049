using System;

namespace RalraVel.D2.Doc
{
  /// <summary>
  /// Kolize při kopírování do cílové složky: dotaz serveru, možnosti a odpověď uživatele.
  /// </summary>
  [Serializable]
  public class CopyMoveIssue
  {
    /// <summary>Položka nahrávání, které se kolize týká</summary>
    public int IdUpload { get; set; }
    public string Text { get; set; }
    public string[] Moznosti { get; set; }
    /// <summary>Index vybrané možnosti, -1 = přerušit celé nahrávání</summary>
    public int VybranaMoznost { get; set; }
  }
}
