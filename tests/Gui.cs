using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using WSDDProtocolHandler;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
  /// <summary>Spouští Program.Main jako uživatel (vlákno STA) a obsluhuje jeho okna.</summary>
  public static class Gui
  {
    /// <summary>Okna z dřívějších běhů (jejich vlákno už okna neobsluhuje).</summary>
    private static readonly HashSet<Form> stara = new HashSet<Form>();

    /// <summary>
    /// Mono posílá WindowsFormsSynchronizationContext.Post přes jediný prvek, vytvořený vláknem, které třídu použije první.
    /// V programu je to jeho vlákno gui; testy spouštějí Program.Main na novém vlákně pokaždé, a tak prvek vytvoří vlákno,
    /// které běží celou dobu testů (jinak by HttpWebRequest volaný z vlákna, kde vznikl formulář, čekal navždy).
    /// </summary>
    static Gui()
    {
      // The constructor blocks until the context exists, so no Spust can run Main before the
      // shared element is created.
      var pripraveno = new ManualResetEvent(false);
      var t = new Thread(() =>
      {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        pripraveno.Set();
        Application.Run();
      });
      t.SetApartmentState(ApartmentState.STA);
      // Application.Run never returns, so the thread is background to let the test process exit.
      t.IsBackground = true;
      t.Start();
      pripraveno.WaitOne();
    }

    public static Thread Spust(params string[] args)
    {
      // Windows still open from earlier runs are recorded so that Cekej and Dokonci ignore them.
      stara.UnionWith(Application.OpenForms.Cast<Form>());
      // Main is static and non-public. The args array is wrapped in object[], otherwise Invoke
      // would spread the strings as separate parameters.
      var main = typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
      var t = new Thread(() => main.Invoke(null, new object[] { args }));
      t.SetApartmentState(ApartmentState.STA);
      t.IsBackground = true;
      t.Start();
      return t;
    }

    public static void Dokonci(Thread t)
    {
      // Waits up to 60 s. The failure message lists only this run's windows, including the text of
      // any wEx.
      Assert.True(t.Join(60000), "Program neskončil, otevřená okna: " + string.Join(", ", Application.OpenForms.Cast<Form>().Where(f => !stara.Contains(f)).Select(f => f.GetType().Name + " " + f.Text + (f is wEx ? Texty(f) : ""))));
    }

    /// <summary>Počká na zobrazené okno typu T (a splněnou podmínku).</summary>
    public static T Cekej<T>(Func<T, bool> podminka = null) where T : Form
    {
      var sw = Stopwatch.StartNew();
      while (sw.ElapsedMilliseconds < 60000)
      {
        List<Form> okna;
        // OpenForms may change while another thread enumerates it. The exception is treated as an
        // empty list and the loop tries again after 100 ms.
        try { okna = Application.OpenForms.Cast<Form>().ToList(); }
        catch (InvalidOperationException) { okna = new List<Form>(); }
        // The condition is evaluated on the window's own thread through Na.
        var f = okna.OfType<T>().FirstOrDefault(o => !stara.Contains(o) && !o.IsDisposed && o.IsHandleCreated && o.Visible && (podminka == null || Na(o, () => podminka(o))));
        if (f != null) return f;
        Thread.Sleep(100);
      }
      throw new TimeoutException("Okno " + typeof(T).Name + " se neobjevilo.");
    }

    /// <summary>Počká, až se okno zavře.</summary>
    public static void CekejZavreni(Form f)
    {
      var sw = Stopwatch.StartNew();
      while (!f.IsDisposed && f.Visible && sw.ElapsedMilliseconds < 60000) Thread.Sleep(100);
    }

    public static Form CekejNa(string nadpis)
    {
      return Cekej<Form>(f => f.Text == nadpis);
    }

    public static TR Na<TR>(Control c, Func<TR> f)
    {
      // Control.Invoke runs f on the thread that owns the handle and blocks until f returns.
      return (TR)c.Invoke(f);
    }

    /// <summary>Texty všech prvků okna (s položkami seznamů a stromů).</summary>
    public static string Texty(Form f)
    {
      return Na(f, () => string.Join("\n", Prvky(f).SelectMany(c =>
        new[] { c.Text }
        .Concat(c is ListBox ? ((ListBox)c).Items.Cast<object>().Select(i => i.ToString()) : new string[0])
        .Concat(c is TreeView ? Uzly(((TreeView)c).Nodes).Select(n => n.Text) : new string[0]))));
    }

    public static void Klikni(Form f, string tlacitko)
    {
      // BeginInvoke keeps the test thread free when the click opens a modal dialog, which Invoke
      // would block on.
      f.BeginInvoke((Action)(() => Prvky(f).OfType<Button>().First(b => b.Text == tlacitko).PerformClick()));
    }

    public static IEnumerable<Control> Prvky(Control c)
    {
      return c.Controls.Cast<Control>().SelectMany(p => new[] { p }.Concat(Prvky(p)));
    }

    private static IEnumerable<TreeNode> Uzly(TreeNodeCollection uzly)
    {
      return uzly.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(Uzly(n.Nodes)));
    }

    /// <summary>Testovací certifikát s klíčem v CurrentUser\My (tests/run.sh ho vytvoří).</summary>
    public static X509Certificate2 Certifikat()
    {
      var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
      store.Open(OpenFlags.ReadOnly);
      // First throws if no certificate with a private key matches.
      var c = store.Certificates.Find(X509FindType.FindBySubjectName, "WSDD Test", false).Cast<X509Certificate2>().First(x => x.HasPrivateKey);
      store.Close();
      return c;
    }

    /// <summary>Nastaví otisky certifikátů uživatele v config.xml vedle wsddph.exe.</summary>
    public static void NastavCert(string fakt, string pdf)
    {
      var c = Config.Load();
      c.AUConfig().CertFakt = fakt;
      c.AUConfig().CertPdf = pdf;
      c.Save();
    }

    public static string Pdfsig(byte[] pdf)
    {
      var soubor = Path.GetTempFileName();
      File.WriteAllBytes(soubor, pdf);
      // pdfsig is looked up on PATH. Output is read before WaitForExit so that a full pipe cannot
      // stall the tool.
      var p = Process.Start(new ProcessStartInfo("pdfsig", "\"" + soubor + "\"") { RedirectStandardOutput = true, UseShellExecute = false });
      var vystup = p.StandardOutput.ReadToEnd();
      p.WaitForExit();
      File.Delete(soubor);
      return vystup;
    }
  }
}
