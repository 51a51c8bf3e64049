/*
 * Runs a WsddServer.Server on a free loopback port over a private temp copy of stubs/sample-data,
 * so each test can change files without affecting others. Tests get links the server listed
 * through Odkaz, check received records through Prijal and build paths into the copy with Soubor;
 * Dispose stops the server.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Tests
{
  /// <summary>Stand-in serveru spisovky nad kopií stubs/sample-data.</summary>
  public class Spisovka : IDisposable
  {
    public string Data { get; private set; }
    public WsddServer.Server Server { get; private set; }
    public int Port { get; private set; }

    public Spisovka(string docStore = null)
    {
      // Binding to port 0 lets the OS choose a free port, which is read and then released before
      // the server binds it.
      var l = new TcpListener(IPAddress.Loopback, 0);
      l.Start();
      Port = ((IPEndPoint)l.LocalEndpoint).Port;
      l.Stop();
      Data = Path.Combine(Path.GetTempPath(), "wsdd-test-" + Guid.NewGuid().ToString("N"));
      Kopiruj(Path.Combine(Koren(), "stubs", "sample-data"), Data);
      Server = new WsddServer.Server(Port, Data, docStore);
      Server.Start();
    }

    public string Url
    {
      get { return "http://localhost:" + Port + WsddServer.Server.AppPath; }
    }

    /// <summary>Odkaz, který stand-in vypsal a začíná daným prefixem (a obsahuje id, je-li dáno).</summary>
    public string Odkaz(string prefix, int n = 0)
    {
      // Returns the n-th listed link whose first comma-separated field equals the prefix;
      // ElementAt throws if there are fewer matches.
      return Server.Odkazy().Where(o => o.StartsWith(prefix + ",")).ElementAt(n);
    }

    public bool Prijal(string zaznam)
    {
      // Locks the record list while scanning and matches by prefix, so a record may carry more
      // fields than the test names.
      lock (Server.Zaznam) return Server.Zaznam.Any(z => z.StartsWith(zaznam));
    }

    public string Soubor(params string[] cesta)
    {
      return Path.Combine(new[] { Data }.Concat(cesta).ToArray());
    }

    public static string Koren()
    {
      var d = AppDomain.CurrentDomain.BaseDirectory;
      while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
      return d;
    }

    private static void Kopiruj(string z, string kam)
    {
      Directory.CreateDirectory(kam);
      foreach (var f in Directory.GetFiles(z)) File.Copy(f, Path.Combine(kam, Path.GetFileName(f)));
      foreach (var d in Directory.GetDirectories(z)) Kopiruj(d, Path.Combine(kam, Path.GetFileName(d)));
    }

    public void Dispose()
    {
      Server.Stop();
    }
  }
}
