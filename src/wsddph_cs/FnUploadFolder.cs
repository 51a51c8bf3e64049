/*
 * Uploads a folder tree the user picks to the server through a fixed series of requests. First
 * goes a list of all files and subfolders, then the user settles the copy or move issues the
 * server returns, then one request is sent per folder and per file, and last comes an end request.
 * The end request is sent on every normal return, including when the folder dialog is cancelled or
 * the run stops at an issue or an error. Every request goes through PostAndWaitWithMsg, which
 * shows progress and wraps failures in ApplicationException. Paths are sent relative to the parent
 * of the chosen folder.
 */
namespace WSDDProtocolHandler
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Threading;
  using System.Windows.Forms;
  using RalraVel.D2.Doc;
  using RalraVel.Data;
  using RalraVel.Tools;

  public class FnUploadFolder : IFunkce
  {
    private IGuiThread gui = null;
    private string url = null;
    private string login = null;
    private FldrInfo tgt = null;

    public FnUploadFolder(IGuiThread gui, string url, string login, FldrInfo tgt)
    {
      this.gui = gui;
      this.url = url;
      this.login = login;
      this.tgt = tgt;
    }

    public void Proved()
    {
      var seznamReq = new WsddUfSeznamReq();
      seznamReq.Login = login;
      seznamReq.Tgt = tgt;

      // These are assigned inside the GUI callback and read right after it, which relies on
      // gui.Proved running the callback before it returns.
      string vybranaSlozka = null;
      string parentSlozka = null;

      gui.Proved(() =>
      {
        var dlg = new FolderBrowserDialog();
        dlg.Description = "Vyberte složku pro načtení do RalraVelu";
        dlg.ShowNewFolderButton = false;

        var dr = dlg.ShowDialog(gui.Window);
        if (dr == DialogResult.OK)
        {
          parentSlozka = "";
          var parentDir = System.IO.Directory.GetParent(dlg.SelectedPath);
          // For a drive root the parent is null, so parentSlozka stays empty and all listed paths
          // remain absolute.
          if (parentDir != null)
            parentSlozka = parentDir.FullName;
          vybranaSlozka = dlg.SelectedPath;
        }
        dlg.Dispose();
      });

      // If the dialog was cancelled, nothing is listed and only the end request is sent.
      if (string.IsNullOrEmpty(vybranaSlozka))
      {
        var konecReq = new WsddUfKonecReq();
        konecReq.Login = login;
        PostAndWaitWithMsg<WsddUfKonecResp>(konecReq, "Ukončuji nahrávání.", "Ukončuji nahrávání.");
      }
      else
      {
        var slozky = new List<WsddUfSeznamReq.Slozka>();
        var soubory = new List<WsddUfSeznamReq.Soubor>();

        NactiSouborySlozky(vybranaSlozka, parentSlozka, slozky, soubory);

        seznamReq.Soubory = soubory.ToArray();
        seznamReq.Slozky = slozky.ToArray();

        var naCelkKonec = false;
        var slozCount = seznamReq.Slozky.Length;
        var soubCount = seznamReq.Soubory.Length;
        var seznamRsp = PostAndWaitWithMsg<WsddUfSeznamResp>(seznamReq, $"Odesílám seznam složek ({slozCount}) a dokumentů ({soubCount}).", "Zpracování seznamu složek a dokumentů.");

        // A true result is treated as a signal to stop: issue handling and uploads are skipped,
        // but the end request still goes out.
        naCelkKonec = gui.ShowWhenError(seznamRsp);
        if (!naCelkKonec)
        {
          // These are copied into lists because BLQA moves resolved items from kReseni to
          // jizVyreseno.
          var kReseni = new List<CopyMoveIssue>(seznamRsp.KReseni);
          var jizVyreseno = new List<CopyMoveIssue>(seznamRsp.JizVyreseno);

          if (kReseni.Count > 0)
            naCelkKonec = BLQA(kReseni, jizVyreseno);

          // The server's returned lists replace the ones built locally, and their IdUpload values
          // drive the requests for each item.
          slozky = new List<WsddUfSeznamReq.Slozka>(seznamRsp.Slozky);
          soubory = new List<WsddUfSeznamReq.Soubor>(seznamRsp.Soubory);
          if (!naCelkKonec)
            Zaradit(parentSlozka, slozky, soubory, tgt, jizVyreseno);
        }

        var konecReq = new WsddUfKonecReq();
        konecReq.Login = login;
        PostAndWaitWithMsg<WsddUfKonecResp>(konecReq, "Ukončuji nahrávání.", "Ukončuji nahrávání.");
      }
    }

    /// <summary>
    /// Sends one request per folder, then one per file that still exists on disk, each carrying the
    /// target and every issue resolution made so far. A null response, which is how a cancel comes
    /// back, or a response that ShowWhenError flags ends the whole pass.
    /// </summary>
    private void Zaradit(string parentSlozka, List<WsddUfSeznamReq.Slozka> slozky, List<WsddUfSeznamReq.Soubor> soubory, FldrInfo tgt, List<CopyMoveIssue> jizVyreseno)
    {
      int poradi = 1;
      //z navratu brat poradi pro zarazovani
      foreach (var sl in slozky)
      {
        var req = new WsddUfJedenReq();
        req.Login = login;
        req.IdUpload = sl.IdUpload;
        req.Tgt = tgt;
        req.JizVyreseno = jizVyreseno.ToArray();

        var msg = $"Aktualizuji složku {poradi} z {slozky.Count} ({sl.Nazev}).";
        var rsp = PostAndWaitWithMsg<WsddUfJedenResp>(req, msg, msg);
        if (rsp == null)
          return;

        var konec = gui.ShowWhenError(rsp);
        if (konec) return;

        poradi++;
      }

      poradi = 1;
      // Files missing from disk are skipped without advancing poradi, so with 5 files and the
      // second one deleted, the messages run from 1 to 4 of 5.
      foreach (var so in soubory)
      {
        var path = System.IO.Path.Combine(parentSlozka, so.Slozka, so.NazevPrip);
        if (System.IO.File.Exists(path))
        {
          var req = new WsddUfJedenReq();
          req.Login = login;
          req.IdUpload = so.IdUpload;
          // The whole file is read into memory and sent in a single request.
          req.Obsah = File.ReadAllBytes(path);
          req.Tgt = tgt;
          req.JizVyreseno = jizVyreseno.ToArray();

          var msg = $"Nahrávám dokument {poradi} z {soubory.Count} ({path}).";
          var rsp = PostAndWaitWithMsg<WsddUfJedenResp>(req, msg, msg);
          if (rsp == null)
            return;

          var konec = gui.ShowWhenError(rsp);
          if (konec) return;

          poradi++;
        }
      }
    }

    /// <summary>
    /// Shows each issue in wBLQA in turn and returns true as soon as one comes back with
    /// VybranaMoznost equal to -1. Each other issue is moved from kReseni to jizVyreseno. The loop
    /// walks a copy of the array because kReseni changes during iteration.
    /// </summary>
    private bool BLQA(List<CopyMoveIssue> kReseni, List<CopyMoveIssue> jizVyreseno)
    {
      var todo = kReseni.ToArray();

      string btPrerusit = null;
      // A label for the stop button is passed only when there are at least two issues; with one
      // issue, wBLQA receives null.
      if (todo.Length > 1)
        btPrerusit = "Přerušit kopírování";

      foreach (var issue in todo)
      {
        gui.Proved(() => { wBLQA.Show(gui.Window, issue, btPrerusit); });

        if (issue.VybranaMoznost == -1)
          return true;

        kReseni.Remove(issue);
        jizVyreseno.Add(issue);
      }

      return false;
    }

        /// <summary>
        /// Posts req to the url and waits for the reply. A cancel returns default(TResp), which is
        /// null for the response classes. An invalid response or any other exception becomes an
        /// ApplicationException with the original as the inner exception. The finally block can
        /// pause for one second and then closes the progress window on every outcome.
        /// </summary>
        private TResp PostAndWaitWithMsg<TResp>(object req, string msgSend, string msgReceive, bool sleep1000 = false)
        {
            var formProgr = new wProgress();

            var stazeniCom = new HttpCom();
            stazeniCom.RequestBegin += () =>
            {
              // This replaces the window created above, so the one closed in finally is the last
              // window created here.
              formProgr = new wProgress();
              formProgr.ShowInTaskbar = false;
              formProgr.Text = "Probíhá";

              gui.Proved(() =>
            {
              formProgr.Hlaseni = msgSend;
              formProgr.Show(this.gui.Window);
            });
            };

            stazeniCom.ResponseProgress += (proc) =>
            {
                gui.Proved(() =>
                {
              formProgr.Hlaseni = msgReceive;
              formProgr.Progress = proc;

              // Cancellation is checked on each progress report, and it ends in the
              // HttpComCanceledException branch.
              if (formProgr.ChceZrusit)
                        stazeniCom.Cancel();
                });
            };
      TResp resp = default(TResp);
            try
            {
                resp = stazeniCom.PostAndWait<TResp>(this.url, req);
            }
            catch (HttpComCanceledException)
            {
                return resp;
            }
            catch (HttpComInvalidResponse ex)
            {
                var msg = "Ze serveru přišla neplatná odpověď - " + ex.ResponseText + ".";
                throw new ApplicationException(msg, ex);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Chyba při zpracování požadavku " + req.GetType().FullName, ex);
            }
            finally
            {
              if (sleep1000)
                Thread.Sleep(1000);
              gui.Proved(() =>
              {
                formProgr.Close();
              });
            }

            return resp;
        }

    /// <summary>
    /// Walks currentDir recursively and collects files and subfolders relative to vybDir. Anything
    /// hidden or marked as system is skipped, and so is the whole subtree of any such folder. The
    /// chosen folder itself is never added to slozky, but its files are listed.
    /// </summary>
    private void NactiSouborySlozky(string currentDir, string vybDir, List<WsddUfSeznamReq.Slozka> slozky, List<WsddUfSeznamReq.Soubor> soubory)
    {
      var files = System.IO.Directory.GetFiles(currentDir);
      foreach (var file in files)
      {
        var fi = new System.IO.FileInfo(file);
        if (fi.Attributes.HasFlag(System.IO.FileAttributes.Hidden) || fi.Attributes.HasFlag(System.IO.FileAttributes.System))
          continue;

        var slozka = System.IO.Path.GetDirectoryName(fi.FullName);
        // Example: with vybDir C:\Data and a file C:\Data\Projekt\a\x.pdf, the result is
        // "\Projekt\a", and the step below trims it to "Projekt\a".
        slozka = slozka.Substring(vybDir.Length);
        if (slozka.StartsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
          slozka = slozka.Substring(1);

        soubory.Add(new WsddUfSeznamReq.Soubor() { Slozka = slozka, NazevPrip = fi.Name, Size = fi.Length });
      }

      var subdirs = System.IO.Directory.GetDirectories(currentDir);
      foreach (var subdir in subdirs)
      {
        var di = new System.IO.DirectoryInfo(subdir);
        if (di.Attributes.HasFlag(System.IO.FileAttributes.Hidden) || di.Attributes.HasFlag(System.IO.FileAttributes.System))
          continue;

        // Unlike file paths, folder names keep their leading separator, so C:\Data\Projekt\a
        // becomes "\Projekt\a".
        var slozka = di.FullName.Substring(vybDir.Length);
        slozky.Add(new WsddUfSeznamReq.Slozka() { Nazev = slozka });
        NactiSouborySlozky(di.FullName, vybDir, slozky, soubory);
      }
    }

  }

  }
