/*
 * Downloads a document for viewing only. It saves the file read-only under the same per-version
 * folder layout as the edit workflow, opens it with its associated application, and removes the
 * folder once the file is writable again. The server is notified at the downloaded, opened and
 * closed stages. The close report always says no change and no save, so nothing is uploaded back.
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

namespace WSDDProtocolHandler {
	/// <summary>
	/// View-only counterpart of FnOtevri; Program.Main builds it for the Z command.
	/// </summary>
	public class FnZobraz : IFunkce {

		private IGuiThread gui;
		private WSDDFnZobrazParams pars;

		private wProgress wProgr;

		public FnZobraz(IGuiThread gui, WSDDFnZobrazParams pars) {
			this.gui = gui;
			this.pars = pars;
		}


		public void Proved() {
			gui.Proved(() => {
				wProgr = new wProgress();
				wProgr.Hlaseni = StringExt.Fmt("Příprava stažení dokumentu {0}.", pars.DocNamePrip);
				wProgr.Show(gui.Window);
			});


			// Template values are never requested, since this flow opens no values window.
			WSDDStazeniReq stazReq = new WSDDStazeniReq(pars.Login, pars.UdDaId, Program.MaDirectDocStore, false);

			HttpCom stazeniCom = new HttpCom();

			stazeniCom.RequestBegin += () => {
				gui.Proved(() => {
					wProgr.Hlaseni = StringExt.Fmt("Stahování dokumentu {0} - kontaktuji server.", pars.DocNamePrip);
				});
			};

			stazeniCom.ResponseProgress += (proc) => {
				gui.Proved(() => {
					wProgr.Hlaseni = StringExt.Fmt("Stahování dokumentu {0}.", pars.DocNamePrip);
					wProgr.Progress = proc;
					if (wProgr.ChceZrusit) stazeniCom.Cancel();
				});
			};

			WSDDStazeniResp stazResp = null;
			try {
				stazResp = stazeniCom.PostAndWait<WSDDStazeniResp>(pars.Url, stazReq);
				// With a direct document store, the content is read from the store by IdDocStore
				// instead of the response.
				if (Program.DirectDocStore != null) stazResp.Dokument = Program.DirectDocStore.VratDocStore(stazResp.IdDocStore);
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

			if (!String.IsNullOrEmpty(stazResp.Err)) {
				gui.Proved(() => {
					wProgr.Close();
				});
				throw new ApplicationException(stazResp.Err);
			}

			gui.Proved(() => {
				wProgr.Hlaseni = StringExt.Fmt("Dokument {0} stažený.", pars.DocNamePrip);
			});


			string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalraVel");
			string stahVerzeIdStr = stazResp.VerzeId.ToString();
			string pathNaStazeni = Path.Combine(baseDir, stahVerzeIdStr);
			string naStahuCestaDir = pathNaStazeni;
			// Reversing Nadslozky puts the outermost parent folder first under the version folder.
			if (stazResp.Nadslozky != null) naStahuCestaDir = Path.Combine(naStahuCestaDir, StringExt.JoinIfNotEmpty(Path.DirectorySeparatorChar.ToString(), Enumerable.Reverse(stazResp.Nadslozky)));
			if (!Directory.Exists(naStahuCestaDir)) Directory.CreateDirectory(naStahuCestaDir);


			string naStahuCestaFile = Path.Combine(naStahuCestaDir, Path.ChangeExtension(stazResp.Nazev, stazResp.Pripona));
			if (Program.JeSpustitelny(naStahuCestaFile)) {
				gui.Proved(() => {
					wProgr.Close();
				});
				throw new ApplicationException(StringExt.Fmt("Dokument {0} (udda:{1}) je spustitelný soubor, komunikátor ho neotevře.", pars.DocNamePrip, pars.UdDaId));
			}
			File.WriteAllBytes(naStahuCestaFile, stazResp.Dokument);
			// The read-only flag is OR-ed into the existing attributes, so the other attributes
			// are kept.
			FileAttributes atributy = File.GetAttributes(naStahuCestaFile);
			atributy |= FileAttributes.ReadOnly;
			File.SetAttributes(naStahuCestaFile, atributy);

			HttpCom indikCom = new HttpCom();
			WSDDStazenoReq indikReq = new WSDDStazenoReq(pars.Login, pars.UdDaId, naStahuCestaDir);
			indikCom.PostAndWait<WSDDStazenoResp>(pars.Url, indikReq);

			gui.Proved(() => {
				wProgr.Close();
			});


			ProcessStartInfo sInfo = new ProcessStartInfo(naStahuCestaFile);
			sInfo.Verb = "open";

			using (Process p = Process.Start(sInfo)) {
				HttpCom otevrCom = new HttpCom();
				WSDDOtevrenoReq otevrReq = new WSDDOtevrenoReq(pars.Login, pars.UdDaId);
				otevrCom.PostAndWait<WSDDOtevrenoResp>(pars.Url, otevrReq);

				// After 3 s the read-only flag is cleared. The write-open probe below would fail
				// forever on a read-only file, and the recursive folder delete at the end would
				// fail too.
				Thread.Sleep(3000);
				atributy = File.GetAttributes(naStahuCestaFile);
				if ((atributy & FileAttributes.ReadOnly) == FileAttributes.ReadOnly) {
					atributy = atributy & ~FileAttributes.ReadOnly;
					File.SetAttributes(naStahuCestaFile, atributy);
				}

				// Retries the write-open every second until the viewer releases the file.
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

			byte[] dokJeMod = File.ReadAllBytes(naStahuCestaFile);

			// Fixed false values, so a viewed document is always reported closed without changes
			// and without a save request.
			bool bylaZmena = false;
			bool chceUlozit = false;

			HttpCom zavrenoCom = new HttpCom();
			WSDDZavrenoReq zavrenoReq = new WSDDZavrenoReq(pars.Login, pars.UdDaId, naStahuCestaDir, bylaZmena, chceUlozit);
			zavrenoCom.PostAndWait<WSDDZavrenoResp>(pars.Url, zavrenoReq);


			// Removes the per-version root together with all nested parent folders.
			if (Directory.Exists(pathNaStazeni)) Directory.Delete(pathNaStazeni, true);
		}
	}
}
