using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using ServiceStack.Text;
using System.Diagnostics;
using System.IO;
using System.Configuration;
using RalraVel.Data;
using RalraVel.Tools;
using RalraVel;
using System.Windows.Forms;
using System.Reflection;
using System.Security.Principal;
using Microsoft.Win32;

namespace WSDDProtocolHandler {
	static class Program {

		public const string FNC_INSTALL = "I";
		public const string FNC_UNINSTALL = "U";
		public const string FNC_LIVE = "L";
		public const string FNC_LIVE2 = "L2";
		public const string FNC_OPEN = "O";
		public const string FNC_SHOW = "Z";
		public const string FNC_SIG_SETT = "SS";
		public const string FNC_SIGN = "S";
		public const string FNC_PDF_SIG_SETT = "SSPDF";
		public const string FNC_PDF_SIGN = "SPDF";
		public const string FNC_EPR_SIG_SETT = "EPRSS";
		public const string FNC_EPR_SIGN= "EPRS";
		public const string FNC_OPEN_SAB = "SAB";
		public const string FNC_UPLOAD_FLDR = "UPLOAD_FLDR";




		private const string cRalravel = "Ralravel";


		/// <summary>
		/// True once Main has created DirectDocStore from a configured connection string.
		/// </summary>
		static public bool MaDirectDocStore { get { return DirectDocStore != null; } }

		/// <summary>Přípony souborů, které Windows při otevření spustí jako program nebo skript.</summary>
		static readonly string[] spustitelnePripony = { ".exe", ".com", ".scr", ".pif", ".bat", ".cmd", ".msi", ".msp", ".msc", ".cpl", ".hta", ".js", ".jse", ".vbs", ".vbe", ".wsf", ".wsh", ".wsc", ".ps1", ".psm1", ".reg", ".lnk", ".url", ".scf", ".inf", ".jar", ".application", ".appref-ms", ".gadget" };

		/// <summary>Zda by otevření staženého souboru spustilo program (takový soubor ze spisovky komunikátor neotevře).</summary>
		public static bool JeSpustitelny(string soubor) {
			// Trailing dots and spaces are trimmed first because Windows drops them from file
			// names, so "a.exe. " still counts as .exe. The extension is lower-cased, so
			// "Report.PDF" gives ".pdf", which is not listed and returns false.
			return spustitelnePripony.Contains(Path.GetExtension(soubor.TrimEnd('.', ' ')).ToLowerInvariant());
		}



		// - - - pomocné fnkce
		static bool IsAdministrator() {
			// Checks the current process token; a non-elevated process of an administrator account
			// returns false.
			WindowsIdentity identity = WindowsIdentity.GetCurrent();
			WindowsPrincipal principal = new WindowsPrincipal(identity);
			return principal.IsInRole(WindowsBuiltInRole.Administrator);
		}
		// - - -

		[STAThread]
		static void Main(string[] args) {
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			// With no arguments, a non-admin instance starts its own executable through shell
			// execute with the runas verb and exits. The elevated copy then sees no arguments and
			// an admin role, so it shows wNoParam.
			if (args.Length == 0) {
				if (!IsAdministrator()) {
					string location = Process.GetCurrentProcess().MainModule.FileName;
					ProcessStartInfo startInfo = new ProcessStartInfo(location);
					startInfo.Verb = "runas";
					startInfo.UseShellExecute = true;
					Process.Start(startInfo);
					return;
				}
				Application.Run(new wNoParam());
			} else {
				// Process-wide callback for all HTTPS requests: a server certificate is accepted
				// only when there are no policy errors.
				ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(
						(s, certificate, chain, sslPolicyErrors) => sslPolicyErrors == SslPolicyErrors.None
				);


				try {
					Config conf = Config.Load();
					string docStoreConnStr = null;
					// On first run the DocStore connection string is copied from the application
					// config file and saved, so later runs take it from Config.
					if (string.IsNullOrEmpty(conf.DocStore)) {
						// převzetí z webconfigu na poprvé
						ConnectionStringSettings docStoreConnWc = ConfigurationManager.ConnectionStrings["DocStore"];
						if (docStoreConnWc != null && !string.IsNullOrEmpty(docStoreConnWc.ConnectionString)) {
							conf.DocStore = docStoreConnWc.ConnectionString;
							conf.Save();
						}
					}


					docStoreConnStr = conf.DocStore;
					// Without a connection string DirectDocStore stays null, and the workflows use
					// the content sent by the server.
					if (!string.IsNullOrEmpty(docStoreConnStr)) DirectDocStore = new MySqlDocStore(docStoreConnStr);

					string cinost = args[0];

					if (cinost.Equals(FNC_INSTALL, StringComparison.CurrentCultureIgnoreCase)) {
						autoInstall();

						wMsgBox wmb = new wMsgBox(cinost, null, null, null, null);
						wmb.ShowDialog();
					} else if (cinost.Equals(FNC_UNINSTALL, StringComparison.CurrentCultureIgnoreCase)) {
						autoUninstall();

						wMsgBox wmb = new wMsgBox(cinost, null, null, null, null);
						wmb.ShowDialog();
					} else { // ReSharper disable ConditionIsAlwaysTrueOrFalse

						// The raw argument is the whole protocol URL. It is split on commas, and
						// the first token keeps only the text after its first colon, upper-cased;
						// "wsdd:o,abc" gives ["O", "abc"].
						args = args[0].Split(',');
						args[0] = args[0].Split(':')[1].ToUpper();

						cinost = args[0];
						// Commands with a single JSV-encoded parameter object in the second token
						// run their window and return.
						if (cinost.Equals(FNC_SIG_SETT, StringComparison.CurrentCultureIgnoreCase)) {
							wSetCertFa wsc = new wSetCertFa(wSetCertFa.Ucely.PodpFa);
							Application.Run(wsc);
							return;
						}
						if (cinost.Equals(FNC_PDF_SIG_SETT, StringComparison.CurrentCultureIgnoreCase)) {
							wSetCertFa wsc = new wSetCertFa(wSetCertFa.Ucely.PodpPdf);
							Application.Run(wsc);
							return;
						}
						if (cinost.Equals(FNC_OPEN, StringComparison.CurrentCultureIgnoreCase)) {
							WSDDFnOtevriParams pars = StringExt_ServiceStack.FromJsvEncForUrl<WSDDFnOtevriParams>(args[1]);
							wWsddPh wWsddPh = new wWsddPh();
							wWsddPh.Funkce = new FnOtevri(wWsddPh, pars);
							Application.Run(wWsddPh);
							return;
						}
						if (cinost.Equals(FNC_SHOW, StringComparison.CurrentCultureIgnoreCase)) {
							WSDDFnZobrazParams pars = StringExt_ServiceStack.FromJsvEncForUrl<WSDDFnZobrazParams>(args[1]);
							wWsddPh wWsddPh = new wWsddPh();
							wWsddPh.Funkce = new FnZobraz(wWsddPh, pars);
							Application.Run(wWsddPh);
							return;
						}
						if (cinost.Equals(FNC_PDF_SIGN, StringComparison.CurrentCultureIgnoreCase)) {
							WSDDFnPdfPodepisParams pars = StringExt_ServiceStack.FromJsvEncForUrl<WSDDFnPdfPodepisParams>(args[1]);
							wWsddPh wWsddPh = new wWsddPh();
							wWsddPh.Funkce = new FnPdfPodepis(wWsddPh, pars);
							Application.Run(wWsddPh);
							return;
						}
						if (cinost.Equals(FNC_OPEN_SAB, StringComparison.CurrentCultureIgnoreCase)) {
							WSDDFnSablonaParams pars = StringExt_ServiceStack.FromJsvEncForUrl<WSDDFnSablonaParams>(args[1]);
							wWsddPh wWsddPh = new wWsddPh();
							wWsddPh.Funkce = new FnSablona(wWsddPh, pars);
							Application.Run(wWsddPh);
							return;
						}



						// The remaining commands use positional tokens: server base URL (extended
						// with /Kom/WSDD), login, then command-specific values. A missing token or
						// a non-numeric number ends in the outer catch.
						string url = args[1] + "/Kom/WSDD";
						string login = args[2];
						if (cinost.Equals(FNC_LIVE, StringComparison.CurrentCultureIgnoreCase)) {
							string sessionId = args[3];
							fncLive(url, sessionId, login);
						} else if (cinost.Equals(FNC_EPR_SIG_SETT, StringComparison.CurrentCultureIgnoreCase)) {
							string certThumb = args[3];
							fncEprSignSett(url, login, certThumb);
						} else if (cinost.Equals(FNC_SIGN, StringComparison.CurrentCultureIgnoreCase)) {
							int idFa = Convert.ToInt32(args[3]);
							string cFa = args[4];
							int misto = Convert.ToInt32(args[5]);

							wWsddPh wWsddPh = new wWsddPh();
							wWsddPh.Funkce = new FnPodepis(wWsddPh, url, login, idFa, cFa, misto);
							Application.Run(wWsddPh);
						} else if (cinost.Equals(FNC_EPR_SIGN, StringComparison.CurrentCultureIgnoreCase)) {
							int idSkup = Convert.ToInt32(args[3]);
							string fingerprint = args[4];

							// Electronic signing runs in the wWsddPhWIcon window variant.
							wWsddPhWIcon wWsddPh = new wWsddPhWIcon();
							wWsddPh.Funkce = new FnEprPodepis(wWsddPh, url, login, fingerprint, idSkup);
							Application.Run(wWsddPh);
						} else if (cinost.Equals(FNC_UPLOAD_FLDR, StringComparison.CurrentCultureIgnoreCase)) {
							RalraVel.D2.Doc.FldrInfo tgt = RalraVel.D2.Doc.FldrInfo.Parse(args[3]);


							wWsddPh wWsddPh = new wWsddPh();
							// The folder upload window gets a taskbar button.
							wWsddPh.ShowInTaskbar = true;
							wWsddPh.Funkce = new FnUploadFolder(wWsddPh, url, login, tgt);
							Application.Run(wWsddPh);
						}
					}  // ReSharper restore ConditionIsAlwaysTrueOrFalse
				} catch (Exception ex) {
					// Any failure on the argument path ends in the error dialog rather than an
					// unhandled crash.
					wEx.ShowDialog(null, ex);
				}
			}
		}


		/// <summary>
		/// Removes the whole wsdd class key; the false argument makes a missing key not an error.
		/// </summary>
		public static void autoUninstall() {
			Registry.ClassesRoot.DeleteSubKeyTree("wsdd", false);
		}


		/// <summary>
		/// Directory of the running assembly; the registry entries point at wsddph.exe in it.
		/// </summary>
		public static string instDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
		public static void autoInstall() {
			// HKEY_CLASSES_ROOT\wsdd

			RegistryKey protokolKlic = Registry.ClassesRoot.CreateSubKey("wsdd", RegistryKeyPermissionCheck.ReadWriteSubTree);
			// The empty "URL Protocol" value marks the key as a URL protocol handler for Windows.
			protokolKlic.SetValue(null, @"URL:Protokol WSDD");
			protokolKlic.SetValue(@"URL Protocol", "");

			RegistryKey ikonaklic = protokolKlic.CreateSubKey("DefaultIcon", RegistryKeyPermissionCheck.ReadWriteSubTree);
			ikonaklic.SetValue(null, Path.Combine(instDir, "wsddph.exe") + ",0");

			RegistryKey shellKlic = protokolKlic.CreateSubKey("shell", RegistryKeyPermissionCheck.ReadWriteSubTree);
			RegistryKey openKlic = shellKlic.CreateSubKey("open", RegistryKeyPermissionCheck.ReadWriteSubTree);
			RegistryKey commandKlic = openKlic.CreateSubKey("command", RegistryKeyPermissionCheck.ReadWriteSubTree);
			// "%1" passes the full URL as a single argument, which is why Main splits args[0]
			// itself.
			commandKlic.SetValue(null, "\"" + Path.Combine(instDir, "wsddph.exe") + "\" \"%1\"");
			commandKlic.Close();
			openKlic.Close();

			shellKlic.Close();
			ikonaklic.Close();
			protokolKlic.Close();




			// Browser policy key under HKEY_LOCAL_MACHINE; writing there needs administrative
			// rights.
			RegistryKey chromeKlic = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Google\Chrome", RegistryKeyPermissionCheck.ReadWriteSubTree);

			// bez dotazu smí wsdd: spouštět jen stránky spisovky (AdresaSpisovky v config.xml), jinak se prohlížeč uživatele zeptá
			string adresaSpisovky = Config.Load().AdresaSpisovky;
			// The value holds a JSON array, and an absent value becomes "[]" so deserialization
			// yields an empty list. The first wsdd entry is removed and one fresh entry for the
			// configured address is added, so reinstalling replaces the entry instead of
			// duplicating it. Entries for other protocols stay.
			string alpo = chromeKlic.GetValue("AutoLaunchProtocolsFromOrigins", "") as string;
			if (string.IsNullOrEmpty(alpo)) {
				alpo = "[]";
			}
			List<AutoLaunchProtocolsFromOriginsChromePolicyRow> alpoa = JsonSerializer.DeserializeFromString<List<AutoLaunchProtocolsFromOriginsChromePolicyRow>>(alpo);
			var itemToRemove = alpoa.FirstOrDefault(r => r.protocol.Equals("wsdd", StringComparison.CurrentCultureIgnoreCase));
			if (itemToRemove != null) alpoa.Remove(itemToRemove);
			if (!string.IsNullOrEmpty(adresaSpisovky)) alpoa.Add(new AutoLaunchProtocolsFromOriginsChromePolicyRow(adresaSpisovky, "wsdd"));
			alpo = JsonSerializer.SerializeToString(alpoa);
			chromeKlic.SetValue("AutoLaunchProtocolsFromOrigins", alpo);
			chromeKlic.Close();


			// Loads and saves the configuration without changing any field here.
			Config conf = Config.Load();
			conf.Save();
		}



		/// <summary>
		/// Set once in Main before any workflow starts; FnOtevri and FnZobraz read it to decide
		/// where document bytes come from and go.
		/// </summary>
		public static IDirectDocStore DirectDocStore = null;




		/// <summary>
		/// Reports the handler's assembly version and executable path to the server under the given
		/// session and login.
		/// </summary>
		static void fncLive(string url, string sessionId, string login) {
			Assembly a = Assembly.GetExecutingAssembly();

			WSDDLiveReq liveReq = new WSDDLiveReq(sessionId, login);
			liveReq.Verze = a.GetName().Version;
			liveReq.DAPath = a.Location;

			new HttpCom().PostAndWait<WSDDLiveResp>(url, liveReq);
		}

		/// <summary>
		/// Blocks until the certificate window closes, then sends the certificate left selected in
		/// it; vybCert is the thumbprint it starts with.
		/// </summary>
		static void fncEprSignSett(string url, string login, string vybCert) {
			wSetCertEpr wsce = new wSetCertEpr(vybCert);
			Application.Run(wsce);

			WSDDEprSignSettReq signSettReq = new WSDDEprSignSettReq(login, wsce.vybranyCert);
			new HttpCom().PostAndWait<WSDDEprSignSettResp>(url, signSettReq);
		}
	}
}
