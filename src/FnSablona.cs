/*
 * Downloads a template document from a server, lets the user edit it locally in its associated
 * application, then reports the outcome and uploads the edited file if it changed. Window work is
 * passed through gui.Proved, while the HTTP calls, file access and waiting run on the calling
 * thread, so Proved blocks until the user finishes editing. The progress window wProgr is shared
 * across the download and upload phases, and wZn shows the template marks while the document is
 * open. The server is told of each stage in turn: downloaded, opened, closed, then either returned
 * or unchanged. When a direct DocStore is configured, the document bytes are read from it and
 * written to it instead of travelling in the HTTP messages.
 */
using System;
using RalraVel.Data;
using RalraVel.Data.Doc;
using RalraVel.Tools;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Windows.Forms;

namespace WSDDProtocolHandler
{
    /// <summary>
    /// Funkce spravujici interakci s uzivatelem kolem sablony:
    /// - guie jsou invokovane v main threadu
    /// </summary>
    public class FnSablona : IFunkce
    {
        /// <summary>
        /// Every window is created, updated and closed only inside a callback passed to this
        /// object's Proved, never directly from the worker code.
        /// </summary>
        private IGuiThread gui;
        private WSDDFnSablonaParams pars;
        private wPoleSablony wZn; // okno se znackami sablony
        private wProgress wProgr; // progress pro probihajici komunikaci (request/response)

        public FnSablona(IGuiThread gui, WSDDFnSablonaParams pars)
        {
            this.gui = gui;
            this.pars = pars;
        }

        /// <summary>
        /// Runs the whole cycle synchronously. On user cancel it returns quietly. It throws
        /// ApplicationException on an invalid server response, a server error text or an
        /// unacceptable file name, closing the open windows first.
        /// </summary>
        public void Proved()
        {
            // Otevru progress, vysvetlim stahovani
            gui.Proved(() =>
            {
                wProgr = new wProgress();
                wProgr.Hlaseni = "Příprava stažení šablony " + pars.DocNamePrip + ".";
                wProgr.Show(gui.Window);

            });

            // stahne sablonu
            WSDDStazeniSabReq stazeniReq = new WSDDStazeniSabReq(
                pars.Login, 
                pars.UdDaId,
                Program.MaDirectDocStore
            );
            // Cancellation is checked only inside the progress callback, so a cancel request takes
            // effect the next time a progress report arrives.
            HttpCom stazeniCom = new HttpCom();
            // begin request (zprava stahovani)
            stazeniCom.RequestBegin += () =>
            {
                gui.Proved(() =>
                {
                    wProgr.Hlaseni = "Stahování šablony " + pars.DocNamePrip + " - kontaktuji server.";
                });
            };
            // prubezne hlaseni, zrusovani stazeni
            stazeniCom.ResponseProgress += (proc) =>
            {
                gui.Proved(() =>
                {
                    wProgr.Hlaseni = "Stahování šablony " + pars.DocNamePrip + ".";
                    wProgr.Progress = proc;
                    if (wProgr.ChceZrusit) stazeniCom.Cancel();
                });
            };
            // stazeni sablony
            WSDDStazeniSabResp stazeniResp = null;
            // Every catch branch closes the progress window before leaving, so no window stays
            // open after a failure or cancel.
            try
            {
                stazeniResp = stazeniCom.PostAndWait<WSDDStazeniSabResp>(
                    pars.Url,
                    stazeniReq
                );

                // Pri primem pristupu do DocStore si dokument nacteme sami
                if (Program.DirectDocStore != null) stazeniResp.Dokument = Program.DirectDocStore.VratDocStore(stazeniResp.IdDocStore);
            }
            catch (HttpComCanceledException)
            {
                // zruseno uzivatelem
                gui.Proved(() =>
                {
                    wProgr.Close();
                });
                return;
            }
            catch (HttpComInvalidResponse ex)
            {  //  pokud druha strana vrati neplatny response
                gui.Proved(() =>
                {
                    wProgr.Close();
                });
                string text = "Při stahování šablony " + pars.DocNamePrip + " (udda:" + pars.UdDaId + ") přišla ze serveru neplatná odpověď.";
                throw new ApplicationException(text, ex);
            }
            catch (Exception ex)
            {
                gui.Proved(() =>
                {
                    wProgr.Close();
                });
                throw ex;
            }

            // Pokud je err not-null
            if (!string.IsNullOrEmpty(stazeniResp.Err))
            {
                // server hlasi chybu
                gui.Proved(() =>
                {
                    wProgr.Close();
                });
                throw new ApplicationException(stazeniResp.Err, null);
            }

            gui.Proved(() =>
            {
                wProgr.Hlaseni = "Šablona " + pars.DocNamePrip + " stažená.";
            });

            // zobrazime pole znacek
            gui.Proved(() =>
            {
                // This marks window stays open for the whole editing session and is closed only
                // after the file is unlocked.
                wZn = new wPoleSablony();
                wZn.Nacti(stazeniResp.Znacky);
                wZn.Show(gui.Window);
            });
         
             // vytvorit soubor na "lokalnim" disku
             string sablonydir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalraVel");
             // Each template version gets its own folder. For example, VerzeId 42 gives
             // <LocalApplicationData>\RalraVel\42.
             string verzeid = stazeniResp.VerzeId.ToString();
             string verzedir = Path.Combine(sablonydir, verzeid);
             if (!Directory.Exists(verzedir)) Directory.CreateDirectory(verzedir);
             // GetFileName drops any directory part of the server-supplied name after the
             // extension is replaced. For example, Nazev "a.doc" with Pripona "docx" gives
             // "a.docx".
             string souborsablony = Path.Combine(verzedir, Path.GetFileName(Path.ChangeExtension(stazeniResp.Nazev, stazeniResp.Pripona)));
             // Normalised to end with exactly one separator, so the prefix check below does not
             // accept a sibling folder such as "42x" for "42".
             string verzedirPlna = Path.GetFullPath(verzedir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
             // Rejects a target that resolves outside the version folder, or one that
             // Program.JeSpustitelny flags. Both windows are closed before throwing.
             if (!Path.GetFullPath(souborsablony).StartsWith(verzedirPlna, StringComparison.OrdinalIgnoreCase) || Program.JeSpustitelny(souborsablony))
             {
                 gui.Proved(() =>
                 {
                     wProgr.Close();
                     wZn.Close();
                 });
                 throw new ApplicationException("Šablona " + pars.DocNamePrip + " (udda:" + pars.UdDaId + ") má neplatný název souboru.", null);
             }
             // Overwrites any file left from an earlier download of the same version.
             File.WriteAllBytes(souborsablony, stazeniResp.Dokument);

             // This timestamp, together with the length, is the baseline for detecting edits after
             // the document is closed.
             DateTime souborsablonyCAS = File.GetLastWriteTime(souborsablony);

             // dej vedet serveru, ze je sablona stazena
             new HttpCom().PostAndWait<WSDDStazenoResp>(
                 pars.Url,
                 new WSDDStazenoReq(pars.Login, pars.UdDaId, verzedir)
             );


             // otevri dokument
            gui.Proved(() =>
            {
                wProgr.Close();
             });
             // The end of editing is detected by polling the file lock below, not by waiting for
             // the started process to exit.
             ProcessStartInfo psi = new ProcessStartInfo(souborsablony);
             psi.Verb = "open";
             using (Process p = Process.Start(psi))
             {
                 // Oznam serveru, ze se sablona otevrela
                 new HttpCom().PostAndWait<WSDDOtevrenoResp>(
                     pars.Url,
                     new WSDDOtevrenoReq(pars.Login, pars.UdDaId)
                 );

                 // pockame 3s a pak cekame, dokud je soubor otevreny
                 Thread.Sleep(3000);

                 // Loops until write access is obtained. Any exception, not only a sharing
                 // violation, leads to another retry one second later.
                 while (true)
                 {
                     try
                     {
                         // OpenWrite does not truncate an existing file, and the stream is
                         // disposed immediately, so this probe leaves the content unchanged.
                         using (File.OpenWrite(souborsablony)) { break;} // zapis se podari, az soubor nebude zamceny
                     }
                     catch (Exception) { Thread.Sleep(1000); } // poll 1s
                 }
             }

            // zavreme okno se znackami
            gui.Proved(() =>
            {
                wZn.Close();
            });
            
             // Read only after the lock is released, so it holds the user's final saved content.
             byte[] upravenaSablona = File.ReadAllBytes(souborsablony);

             // Unchanged only if both the length and the last-write time match the values recorded
             // before opening. Saving identical content still counts as a change, because the
             // timestamp moves.
             bool jeNezmenena = upravenaSablona.Length == stazeniResp.Dokument.Length  && File.GetLastWriteTime(souborsablony) == souborsablonyCAS;

             Boolean chceUlozit = true; // implicitne ulozi
             // The overwrite question is asked only for an edited file that is not the latest
             // version. In every other case chceUlozit stays true.
             if (jeNezmenena == false && !pars.PosledniVerze)
             {
                 gui.Proved(() =>
                 {
                     DialogResult dr = MessageBox.Show(gui.Window,
                         "Máte otevřenou starou verzi šablony. Chcete jí opravdu přepsat?",
                         "Není poslední verze",
                         MessageBoxButtons.YesNo
                     );
                     chceUlozit = (dr == DialogResult.Yes);

                 });


             }
             // The close notice is always sent, carrying both the changed flag and the user's
             // decision, even when the user declines to save.
             new HttpCom().PostAndWait<WSDDZavrenoResp>(
                 pars.Url,
                 new WSDDZavrenoReq(pars.Login, pars.UdDaId, verzedir, jeNezmenena == false, chceUlozit)
             );

            // pokud doslo ke zmene, vratime sablonu na server
            if (jeNezmenena == false)
            {
                // odesli zpet
                if (chceUlozit)
                {
                    // A new progress window is created for the upload. The download window was
                    // already closed before the document was opened.
                    gui.Proved(() =>
                    {
                        wProgr = new wProgress();
                        wProgr.Hlaseni = "Příprava vrácení šablony " + pars.DocNamePrip + ".";
                        wProgr.Show(gui.Window);
                    });

                    // With a direct DocStore, no bytes are sent, only a hash of the edited file,
                    // and the content is written to the store after the server replies. Otherwise
                    // the bytes are sent and the hash is empty.
                    byte[] bytes = Program.MaDirectDocStore ? null : upravenaSablona;
                    string verziDokHash = Program.MaDirectDocStore ? VerzeDokHash.VratStringHash(upravenaSablona) : "";
                    WSDDVraceniReq vraceniReq = new WSDDVraceniReq(
                        pars.Login,
                        pars.UdDaId,
                        bytes,
                        verziDokHash,
                        verzedir,
                        Program.MaDirectDocStore
                    );
                    HttpCom vraceniCom = new HttpCom();
                    // begin request (zprava o vraceni nove verze)
                    vraceniCom.RequestBegin += () =>
                    {
                        gui.Proved(() =>
                        {
                            wProgr.Hlaseni = "Vracení šablony " + pars.DocNamePrip + " - kontaktuji server.";
                        });
                    };
                    // prubezne hlaseni, zrusovani vraceni
                    vraceniCom.RequestProgress += (proc) =>
                    {
                        gui.Proved(() =>
                        {
                            wProgr.Hlaseni = "Vracení šablony " + pars.DocNamePrip + ".";
                            wProgr.Progress = proc;
                            if (wProgr.ChceZrusit) vraceniCom.Cancel();
                        });
                    };
                    // vraceni verze
                    WSDDVraceniResp vraceniResp = null;
                    try
                    {
                        vraceniResp = vraceniCom.PostAndWait<WSDDVraceniResp>(
                            pars.Url,
                            vraceniReq
                        );

                        // pri primem pristupu do DocStore ulozime dokument rovnou do nej
                        if (Program.MaDirectDocStore) Program.DirectDocStore.UlozDocStore(stazeniResp.IdDocStore, upravenaSablona);
                    }
                    catch (HttpComCanceledException)
                    {
                        // zruseno uzivatelem
                        gui.Proved(() =>
                        {
                            wProgr.Close();
                        });
                        // Returning here skips the final delete, so the edited local file remains
                        // on disk.
                        return;
                    }
                    catch (HttpComInvalidResponse ex)
                    {  //  pokud druha strana vrati neplatny response
                        gui.Proved(() =>
                        {
                            wProgr.Close();
                        });
                        string text = "Při vracení šablony " + pars.DocNamePrip + " (udda:" + pars.UdDaId + ") přišla ze serveru neplatná odpověď.";
                        throw new ApplicationException(text, ex);
                    }
                    catch (Exception ex)
                    {
                        gui.Proved(() =>
                        {
                            wProgr.Close();
                        });
                        throw ex;
                    }

                    // As with the download, any non-empty Err text means the server did not accept
                    // the returned template.
                    if (!string.IsNullOrEmpty(vraceniResp.Err))
                    {
                        // server vracenou sablonu neprevzal
                        gui.Proved(() =>
                        {
                            wProgr.Close();
                        });
                        throw new ApplicationException(vraceniResp.Err, null);
                    }

                    gui.Proved(() =>
                    {
                        wProgr.Hlaseni = "Šablona " + pars.DocNamePrip + " vrácená.";
                    });

                    // oznam serveru, ze je sablona vracena
                    new HttpCom().PostAndWait<WSDDVracenoResp>(
                        pars.Url,
                        new WSDDVracenoReq(pars.Login, pars.UdDaId, verzedir)
                    );


                    gui.Proved(() =>
                    {
                        wProgr.Close();
                    });

                }
            }
            else
            {
                 // No upload happens when the file is unchanged; the server only receives the
                 // unchanged notice before the local copy is deleted.
                 new HttpCom().PostAndWait<WSDDNezmenilResp>(
                     pars.Url,
                     new WSDDNezmenilReq(pars.Login, pars.UdDaId, verzedir)
                 );
            }

            // smazat lokalni soubor sablony
            File.Delete(souborsablony);
        }
    }
}
