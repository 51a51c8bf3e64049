/*
 * Downloads a document from the server, lets the user edit it in the application associated with
 * its extension, and uploads it back if it changed. Proved makes blocking HTTP calls and routes
 * window work through gui.Proved. At each stage it notifies the server with its own POST:
 * downloaded, opened, closed, and then either returned or unchanged. The file is written under a
 * per-version folder in local application data. After the editor releases the file, size and
 * timestamp reveal local edits, and the server's current hash reveals changes made by others.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using RalraVel;
using Microsoft.Win32;
using RalraVel.Tools;
using ServiceStack.Text;
using RalraVel.Data;
using System.Windows.Forms;
using RalraVel.Data.Doc;

namespace WSDDProtocolHandler {
	/// <summary>
	/// Edit-and-return workflow run inside a wWsddPh window; Program.Main builds it for the O
	/// command with parameters decoded from the protocol URL.
	/// </summary>
	public class FnOtevri : IFunkce {

		private IGuiThread gui;
		private WSDDFnOtevriParams pars;
		/// <summary>
		/// Window with the template values, created only when the download response carries values;
		/// it stays null otherwise, which each later Close checks.
		/// </summary>
		private wPoleSablony wZn;

		/// <summary>
		/// Progress window, opened and closed through gui.Proved; a fresh instance is created for
		/// the upload stage.
		/// </summary>
		private wProgress wProgr;

		public FnOtevri(IGuiThread gui, WSDDFnOtevriParams pars) {
			this.gui = gui;
			this.pars = pars;
		}



		/// <summary>
		/// Runs the whole workflow synchronously, blocking on each PostAndWait. A user cancel
		/// during download or upload closes the progress window and returns quietly. Server errors
		/// and invalid responses close it and propagate as exceptions to the caller.
		/// </summary>
		public void Proved() {
			gui.Proved(() => {
				wProgr = new wProgress();
				wProgr.Hlaseni = StringExt.Fmt("Příprava stažení dokumentu {0}.", pars.DocNamePrip);
				wProgr.Show(gui.Window);
			});

			// ChceHodnoty asks for template values. The direct-store flag tells the server that
			// the content is loaded by IdDocStore from the local store.
			WSDDStazeniReq stazReq = new WSDDStazeniReq(pars.Login, pars.UdDaId, Program.MaDirectDocStore, pars.ChceHodnoty);

			HttpCom stazeniCom = new HttpCom();

			stazeniCom.RequestBegin += () => {
				gui.Proved(() => {
					wProgr.Hlaseni = StringExt.Fmt("Stahování dokumentu {0} - kontaktuji server.", pars.DocNamePrip);
				});
			};

			// The cancel flag of the progress window is polled only when a progress report
			// arrives.
			stazeniCom.ResponseProgress += (proc) => {
				gui.Proved(() => {
					wProgr.Hlaseni = StringExt.Fmt("Stahování dokumentu {0}.", pars.DocNamePrip);
					wProgr.Progress = proc;
					if (wProgr.ChceZrusit) stazeniCom.Cancel();
				});
			};

			WSDDStazeniResp stazeniResp = null;
			try {
				stazeniResp = stazeniCom.PostAndWait<WSDDStazeniResp>(pars.Url, stazReq);
				// With a direct document store, the response bytes are replaced by the content
				// read from that store by IdDocStore.
				if (Program.DirectDocStore != null) stazeniResp.Dokument = Program.DirectDocStore.VratDocStore(stazeniResp.IdDocStore);
			} catch (HttpComCanceledException) {
				gui.Proved(() => {
					wProgr.Close();
				});
				return;
			} catch (HttpComInvalidResponse ex) {
				gui.Proved(() => {
					wProgr.Close();
				});
				string msg = StringExt.Fmt("Při stahování dokumentu {0} (udda:{1}) přišla ze serveru neplatná odpověď: {2}", pars.DocNamePrip, pars.UdDaId, ex.ResponseText);
				throw new ApplicationException(msg, ex);
			} catch (Exception ex) {
				gui.Proved(() => {
					wProgr.Close();
				});
				throw ex;
			}

			// A non-empty Err aborts before anything is written to disk.
			if (!String.IsNullOrEmpty(stazeniResp.Err)) {
				gui.Proved(() => {
					wProgr.Close();
				});
				throw new ApplicationException(stazeniResp.Err);
			}

			gui.Proved(() => {
				wProgr.Hlaseni = StringExt.Fmt("Dokument {0} stažený.", pars.DocNamePrip);
			});

			if (stazeniResp.Hodnoty != null) {
				gui.Proved(() => {
					wZn = new wPoleSablony();
					wZn.Nacti(stazeniResp.Hodnoty);
					wZn.Show(gui.Window);
				});
			}



			// The layout is <LocalAppData>\RalraVel\<VerzeId>\<parent folders>. Nadslozky is
			// reversed before joining, so for VerzeId 42 and Nadslozky ["B","A"] the folder is
			// ...\RalraVel\42\A\B.
			string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalraVel");
			string stahVerzeIdStr = stazeniResp.VerzeId.ToString();
			// Kept apart from the nested folder because this per-version root is what gets deleted
			// at the end, taking all parent folders with it.
			string pathNaStazeni = Path.Combine(baseDir, stahVerzeIdStr);
			string naStahuCestaDir = pathNaStazeni;
			if (stazeniResp.Nadslozky != null) naStahuCestaDir = Path.Combine(naStahuCestaDir, StringExt.JoinIfNotEmpty(Path.DirectorySeparatorChar.ToString(), Enumerable.Reverse(stazeniResp.Nadslozky)));
			if (!Directory.Exists(naStahuCestaDir)) Directory.CreateDirectory(naStahuCestaDir);


			// Pripona becomes the extension of Nazev; for example, "report" with "docx" gives
			// "report.docx".
			string naStahuCestaFile = Path.Combine(naStahuCestaDir, Path.ChangeExtension(stazeniResp.Nazev, stazeniResp.Pripona));
			// The extension check runs before writing, so an executable never reaches the disk;
			// both windows are closed first.
			if (Program.JeSpustitelny(naStahuCestaFile)) {
				gui.Proved(() => {
					wProgr.Close();
					if (wZn != null) wZn.Close();
				});
				throw new ApplicationException(StringExt.Fmt("Dokument {0} (udda:{1}) je spustitelný soubor, komunikátor ho neotevře.", pars.DocNamePrip, pars.UdDaId));
			}
			File.WriteAllBytes(naStahuCestaFile, stazeniResp.Dokument);
			// Timestamp and content hash as delivered; these are the baselines for detecting local
			// edits and server-side changes later.
			var datumStazeny = File.GetLastWriteTime(naStahuCestaFile);
			var hashStazeny = VerzeDokHash.VratStringHash(stazeniResp.Dokument);


			new HttpCom().PostAndWait<WSDDStazenoResp>(
				pars.Url
				, new WSDDStazenoReq(pars.Login, pars.UdDaId, naStahuCestaDir)
			);

			gui.Proved(() => {
				wProgr.Close();
			});




			ProcessStartInfo sInfo = new ProcessStartInfo(naStahuCestaFile);
			sInfo.Verb = "open";

			// Process.Start can return null when an already running application takes the file;
			// the wait below depends only on the file, not on p.
			using (Process p = Process.Start(sInfo)) {
				new HttpCom().PostAndWait<WSDDOtevrenoResp>(
					pars.Url
					, new WSDDOtevrenoReq(pars.Login, pars.UdDaId)
				);

				// After a 3 s grace period for the editor to open and lock the file, the loop
				// retries a write-open every second. It leaves when that succeeds, which is taken
				// to mean the editor has released the file. An editor that never locks the file
				// lets the loop exit immediately.
				Thread.Sleep(3000);
				while (true) {
					try {
						using (File.OpenWrite(naStahuCestaFile)) {
							break;
						}
					} catch (Exception ex) {
						Thread.Sleep(1000);
					}
				}
			}

			if (wZn != null) {
				gui.Proved(() => {
					wZn.Close();
				});
			}

			var dokJeMod = File.ReadAllBytes(naStahuCestaFile);
			// Only length and last write time are compared; for example, an edit that keeps the
			// size still counts through its newer timestamp.
			bool bylaZmena = dokJeMod.Length != stazeniResp.Dokument.Length || File.GetLastWriteTime(naStahuCestaFile) != datumStazeny;
			bool chceUlozit = true;
			// Overwriting from an older version needs confirmation. Answering No leaves chceUlozit
			// false, which goes to the server and skips the upload.
			if (bylaZmena && !pars.PosledniVerze) {
				gui.Proved(() => {
					DialogResult r = MessageBox.Show(gui.Window, "Máte otevřenou starou verzi dokumentu. Chcete jí opravdu přepsat?", "Není poslední verze", MessageBoxButtons.YesNo);
					chceUlozit = (r == DialogResult.Yes);
				});
			}

			new HttpCom().PostAndWait<WSDDZavrenoResp>(
				pars.Url
				, new WSDDZavrenoReq(pars.Login, pars.UdDaId, naStahuCestaDir, bylaZmena, chceUlozit)
			);


			HttpCom zmenaCom = new HttpCom();
			WSDDVratHashResp zmenaResp = zmenaCom.PostAndWait<WSDDVratHashResp>(
				pars.Url
				, new WSDDVratHashReq(pars.Login, pars.UdDaId)
			);

			// Zjistím jestli se dokument nezměnil ve hvězdě
			bool daSeNeukladat = !hashStazeny.Equals(zmenaResp.Hash, StringComparison.CurrentCultureIgnoreCase);
			// A hash mismatch means the server copy changed while the file was open. If the user
			// edited and wants to save, Yes keeps bylaZmena and overwrites, while No clears it so
			// the unchanged notice is sent instead. Otherwise the user only gets an informational
			// message.
			if (daSeNeukladat) {
				gui.Proved(() => {
					if (bylaZmena & chceUlozit) {
						DialogResult r = MessageBox.Show(gui.Window, "V době, kdy jste měl tento dokument otevřený, jej změnil uživatel " + zmenaResp.JmenoUzivZmeny + "." + Environment.NewLine + "Chcete dokument uložit a přepsat změny, které udělal?", "Byla změna", MessageBoxButtons.YesNo);
						bylaZmena = (r == DialogResult.Yes);
					} else MessageBox.Show(gui.Window, "V době, kdy jste měl tento dokument otevřený, jej změnil uživatel " + zmenaResp.JmenoUzivZmeny + ".", "Byla změna", MessageBoxButtons.OK);
				});
			}
			// The upload runs only when there was a change and the user agreed. A change the user
			// declined to save sends neither the return nor the unchanged notice.
			if (bylaZmena) {
				if (chceUlozit) {
					gui.Proved(() => {
						wProgr = new wProgress();
						wProgr.Hlaseni = StringExt.Fmt("Příprava vrácení dokumentu {0}.", pars.DocNamePrip);
						wProgr.Show(gui.Window);
					});

					// With a direct store, the request carries no bytes, only the hash of the
					// edited content, and the bytes go to the store once the request returns.
					// Otherwise the bytes travel in the request and the hash is empty.
					byte[] dokument = Program.MaDirectDocStore ? null : dokJeMod;
					string dokumHashNaStore = Program.MaDirectDocStore ? RalraVel.Data.Doc.VerzeDokHash.VratStringHash(dokJeMod) : "";
					WSDDVraceniReq vraceniReq = new WSDDVraceniReq(pars.Login, pars.UdDaId, dokument, dokumHashNaStore, naStahuCestaDir, Program.MaDirectDocStore);
					HttpCom vraceniCom = new HttpCom();
					vraceniCom.RequestBegin += () => {
						gui.Proved(() => {
							wProgr.Hlaseni = StringExt.Fmt("Vracení dokumentu {0} - kontaktuji server.", pars.DocNamePrip);
						});
					};

					// The upload reports request progress, whereas the download reported response
					// progress.
					vraceniCom.RequestProgress += (proc) => {
						gui.Proved(() => {
							wProgr.Hlaseni = StringExt.Fmt("Vracení dokumentu {0}.", pars.DocNamePrip);
							wProgr.Progress = proc;
							if (wProgr.ChceZrusit) vraceniCom.Cancel();
						});
					};

					WSDDVraceniResp vraceniResp = null;
					try {
						vraceniResp = vraceniCom.PostAndWait<WSDDVraceniResp>(
							pars.Url
							, vraceniReq
						);

						if (Program.MaDirectDocStore) Program.DirectDocStore.UlozDocStore(stazeniResp.IdDocStore, dokJeMod);
					} catch (HttpComCanceledException) {
						gui.Proved(() => {
							wProgr.Close();
						});
						return;
					} catch (HttpComInvalidResponse ex) {
						gui.Proved(() => {
							wProgr.Close();
						});
						string msg = StringExt.Fmt("Při vracení dokumentu {0} (udda:{1}) přišla ze serveru neplatná odpověď: {2}", pars.DocNamePrip, pars.UdDaId, ex.ResponseText);
						throw new ApplicationException(msg, ex);
					} catch (Exception ex) {
						gui.Proved(() => {
							wProgr.Close();
						});
						throw ex;
					}

					if (!String.IsNullOrEmpty(vraceniResp.Err)) {
						gui.Proved(() => {
							wProgr.Close();
						});
						throw new ApplicationException(vraceniResp.Err);
					}

					gui.Proved(() => {
						wProgr.Hlaseni = StringExt.Fmt("Dokument {0} vrácený.", pars.DocNamePrip);
					});

					new HttpCom().PostAndWait<WSDDVracenoResp>(
						pars.Url
						, new WSDDVracenoReq(pars.Login, pars.UdDaId, naStahuCestaDir)
					);

					gui.Proved(() => {
						wProgr.Close();
					});

				}
			} else {
				new HttpCom().PostAndWait<WSDDNezmenilResp>(
					pars.Url
					, new WSDDNezmenilReq(pars.Login, pars.UdDaId, naStahuCestaDir)
				);
			}

			// Removes the whole per-version folder, including the edited file; the cancel and
			// error exits never reach this.
			if (Directory.Exists(pathNaStazeni)) Directory.Delete(pathNaStazeni, true);
		}

	}
}
