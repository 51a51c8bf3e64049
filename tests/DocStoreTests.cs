/*
 * Tests the MariaDB-backed document store in three ways: a PDF signing run whose result goes to
 * both the DocStore table and the file data, an unreachable server whose MySqlException shows in
 * the error window, and a direct write and read of one row. The first two change the saved
 * configuration through NastavDocStore and restore it in finally, so later tests start without a
 * document store.
 */
using System.IO;
using MySql.Data.MySqlClient;
using RalraVel.Data.Doc;
using WSDDProtocolHandler;
using Xunit;

namespace Tests
{
  /// <summary>Přímý DocStore na MariaDB (databázi a uživatele wsdd zakládá .ci/run podle README).</summary>
  public class DocStoreTests
  {
    public const string Pripojeni = "server=localhost;database=wsdd;uid=wsdd;pwd=wsdd;SslMode=none";

    /// <summary>
    /// Loads the saved configuration, sets the connection string (null clears it) and sets the
    /// current user's PDF certificate to the test certificate, then saves so the launched handler
    /// reads these settings.
    /// </summary>
    private static void NastavDocStore(string docStore)
    {
      var c = Config.Load();
      c.DocStore = docStore;
      c.AUConfig().CertPdf = Gui.Certifikat().Thumbprint;
      c.Save();
    }

    [Fact]
    public void PodpisPdfSUlozenimDoDocStore()
    {
      NastavDocStore(Pripojeni);
      try
      {
        using (var s = new Spisovka(Pripojeni))
        {
          Gui.Dokonci(Gui.Spust(s.Odkaz("wsdd:spdf")));
          Assert.IsType<MySqlDocStore>(Program.DirectDocStore);
          // Document 1003 is read straight from the table; the same bytes must match the hash
          // reported to the server and the file on disk.
          var podepsany = new MySqlDocStore(Pripojeni).VratDocStore(1003);
          Assert.Contains("Signature is Valid.", Gui.Pdfsig(podepsany));
          Assert.True(s.Prijal("Podepsano uzivatel 3 verze 2 hash " + VerzeDokHash.VratStringHash(podepsany)));
          Assert.Equal(podepsany, File.ReadAllBytes(s.Soubor("dokumenty", "3", "Rozhodnuti.pdf")));
        }
      }
      finally
      {
        // Resets the static store so a later test does not reuse this connection.
        Program.DirectDocStore = null;
        NastavDocStore(null);
      }
    }

    [Fact]
    public void NedostupnyDocStoreUkazeChybu()
    {
      // The test expects the connection on this port to fail, and the handler reports the failure
      // instead of setting a store.
      NastavDocStore("server=localhost;port=1;database=wsdd;uid=wsdd;pwd=wsdd;SslMode=none");
      try
      {
        var t = Gui.Spust("wsdd:l,http://localhost:1/app,login,sid");
        var ex = Gui.Cekej<wEx>();
        Assert.Contains("MySql.Data.MySqlClient.MySqlException", Gui.Texty(ex));
        Gui.Klikni(ex, "OK");
        Gui.Dokonci(t);
        Assert.Null(Program.DirectDocStore);
      }
      finally
      {
        NastavDocStore(null);
      }
    }

    [Fact]
    public void RadekSeZapiseAPrecte()
    {
      using (var con = new MySqlConnection(Pripojeni))
      {
        con.Open();
        // REPLACE leaves row 77 with a null Doc whether or not an earlier run wrote it, so the
        // first read must yield null.
        new MySqlCommand("REPLACE INTO DocStore (Id, Doc) VALUES (77, NULL)", con).ExecuteNonQuery();
      }
      var store = new MySqlDocStore(Pripojeni);
      Assert.Null(store.VratDocStore(77));
      store.UlozDocStore(77, new byte[] { 1, 2, 3 });
      Assert.Equal(new byte[] { 1, 2, 3 }, store.VratDocStore(77));
      // Row 78 is never written here, so a missing row also reads as null.
      Assert.Null(store.VratDocStore(78));
    }
  }
}
