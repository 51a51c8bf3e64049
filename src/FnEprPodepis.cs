/*
 * Signs a group of PDF filings with one certificate chosen by fingerprint, with the server handing
 * out the work. Proved loads the certificate and then loops: it asks the server for the group's
 * rows, signs each row still in the Podepsat state through PodepisJednoPodani, and reports the
 * group as done once the finished rows reach the total; otherwise it sleeps a minute and asks
 * again. PodepisJednoPodani fetches one PDF from the direct document store or over HTTP, signs it
 * in memory and sends it back. A cancelled request ends the run quietly, while server errors and
 * other failures surface as ApplicationException.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.IO;
using System.IO.Compression;
using System.Security.Policy;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Threading;


using RalraVel;
using RalraVel.Data;
using RalraVel.Tools;

namespace WSDDProtocolHandler
{
    // Jedna funkce.
    public class FnEprPodepis : IFunkce
    {
        /// <summary>
        /// Used here only for the balloon shown before each row is signed.
        /// </summary>
        private IGuiThread gui;
        /// <summary>
        /// Endpoint that every PostAndWait call in this class is sent to.
        /// </summary>
        private string url;
        private string login;
        /// <summary>
        /// Looked up with wSetCertFa.NactiCert once at the start of each Proved call.
        /// </summary>
        private string fingerprint;
        /// <summary>
        /// Sent with the listing and completion requests and quoted in their error messages.
        /// </summary>
        private int idSkup;

        /// <summary>
        /// Only stores the settings; no certificate lookup or network traffic happens until Proved.
        /// </summary>
        public FnEprPodepis(IGuiThread gui, string url, string login, string fingerprint, int idSkup)
        {
            this.gui= gui;
            this.url = url;
            this.login = login;
            this.fingerprint = fingerprint;
            this.idSkup = idSkup;
        }

        /// <summary>
        /// Blocks the calling thread until the group is finished or a request is cancelled. A
        /// missing certificate throws before any request is made.
        /// </summary>
        public void Proved()
        {
            X509Certificate2 cert = wSetCertFa.NactiCert(fingerprint);
            if (cert == null)
            {
                throw new ApplicationException("Vybraný certifikát není k dispizici, nelze podepisovat.");
            }
            // každou minutu se dotážeme serveru, jestli nemá něco k podepsání
            while (true)
            {
                // Požadavek na stažení.
                var vratsk = new WSDDEprVratSkupinuReq(login, idSkup);
                // One HttpCom per pass is reused for the listing, for every row in
                // PodepisJednoPodani and for the completion call.
                var stazeniCom = new RalraVel.Tools.HttpCom();
                // Odpověď.
                WSDDEprVratSkupinuResp respVratsk = null;

                try
                {
                    // Cancellation breaks out of the loop and ends Proved without an error; an
                    // invalid response and any other failure are rethrown with the group id in the
                    // message.
                    respVratsk = stazeniCom.PostAndWait<WSDDEprVratSkupinuResp>(url, vratsk);
                }
                catch (HttpComCanceledException)
                {
                    // Uživatel zrušil přijímání epr.
                    break;
                }
                catch (HttpComInvalidResponse ex)
                {
                    // Někde cestou chyba, čtení je neplatné.
                    string msg = StringExt.Fmt("Při stahování seznamu k podepsání {0} přišla ze serveru neplatná odpověď.", idSkup);
                    throw new ApplicationException(msg, ex);
                }
                catch (Exception ex)
                {
                    // Cokoliv dalšího, např. nedostupný server.
                    throw new ApplicationException(StringExt.Fmt("Při stahování seznamu k podepsání {0} došlo k chybě.", idSkup), ex);
                }


                // Err is checked before Podani is read; a non-empty message aborts the whole run
                // instead of waiting for the next poll.
                if (!String.IsNullOrEmpty(respVratsk.Err))
                {
                    // Server nám vznesl námitky.
                    throw new ApplicationException(respVratsk.Err);
                }

                int pocetCelk = respVratsk.Podani.Length;
                // Rows already Podepsano or Zruseno count as finished, and each row signed below
                // adds one. Example: 5 rows with 2 signed, 1 cancelled and 2 to sign start at 3
                // and reach 5, so the group is reported done. A row in any other state keeps the
                // count below the total, and the loop waits and polls again.
                int pocetHot = respVratsk.Podani.Where(p => p.Stav == WSDDEprStav.Podepsano || p.Stav == WSDDEprStav.Zruseno).Count();
                foreach (WSDDEprRadek pod in respVratsk.Podani.Where(p => p.Stav == WSDDEprStav.Podepsat))
                {
                    // False means the user cancelled a download or upload; Proved returns at once
                    // and the group is not reported as done.
                    if (!PodepisJednoPodani(pod, stazeniCom, cert))
                        return; // Uživatel zrušil přijímání epr.
                    pocetHot++;
                }
                if (pocetCelk <= pocetHot)
                {
                    // Jsme hotovi.
                    var hotsk = new WSDDEprHotovaSkupReq(idSkup, login);
                    WSDDEprHotovaSkupResp respskh = null;

                    try
                    {
                        // Completion is sent only when every row is finished; a cancellation here
                        // also just leaves the loop.
                        respskh = stazeniCom.PostAndWait<WSDDEprHotovaSkupResp>(url, hotsk);
                    }
                    catch (HttpComCanceledException)
                    {
                        // Uživatel zrušil přijímání epr.
                        break;
                    }
                    catch (HttpComInvalidResponse ex)
                    {
                        // Někde cestou chyba, čtení je neplatné.
                        string msg = StringExt.Fmt("Při aktualizaci seznamu podání {0} přišla ze serveru neplatná odpověď.", idSkup);
                        throw new ApplicationException(msg, ex);
                    }
                    catch (Exception ex)
                    {
                        // Cokoliv dalšího, např. nedostupný server.
                        throw new ApplicationException(StringExt.Fmt("Při aktualizaci seznamu podání {0} došlo k chybě.", idSkup), ex);
                    }

                    if (!String.IsNullOrEmpty(respskh.Err))
                    {
                        // Server nám vznesl námitky.
                        throw new ApplicationException(respskh.Err);
                    }

                    // Leaving the loop after a successful completion call ends Proved.
                    break;
                } else
                {
                    // Sixty seconds between polls, during which the calling thread is blocked.
                    Thread.Sleep(60000);
                }
                // Nemáme hotovo, zkus za minutu
            }
        }

        /// <summary>
        /// Fetches, signs and returns one row. Returns false only on cancellation and true once the
        /// server has accepted the signed PDF; every other failure throws ApplicationException with
        /// the file number, name and filing id.
        /// </summary>
        private bool PodepisJednoPodani(WSDDEprRadek pod, RalraVel.Tools.HttpCom stazeniCom, X509Certificate2 cert)
        {
            // Feedback a aktualizace progresu
            gui.ShowBalloon("Podepisování EPR", String.Format("{0} {1}", pod.CisloSpisu, pod.NazevSpisu), 3000);

            // Stáhneme to
            var vratp = new WSDDEprVratPodaniReq(login, pod.IdDS);
            // A fresh response object is needed because the direct-store branch fills only Pdf,
            // leaving Err as constructed so the check below passes.
            var resp = new WSDDEprVratPodaniResp();
            try
            {
                // With a direct store the PDF is read from the database by IdDocStore and no HTTP
                // download takes place.
                if (Program.DirectDocStore != null)
                    resp.Pdf = Program.DirectDocStore.VratDocStore(vratp.IdDocStore);
                else
                   resp = stazeniCom.PostAndWait<WSDDEprVratPodaniResp>(url, vratp);
            }
            catch (HttpComCanceledException)
            {
                // Uživatel zrušil přijímání epr.
                return false;
            }
            catch (HttpComInvalidResponse ex)
            {
                // Někde cestou chyba, čtení je neplatné.
                string msg = StringExt.Fmt("Při stahování epr {0} {1} ({2}) přišla ze serveru neplatná odpověď.", pod.CisloSpisu, pod.NazevSpisu, pod.IdPodani);
                throw new ApplicationException(msg, ex);
            }
            catch (Exception ex)
            {
                // Cokoliv dalšího, např. nedostupný server.
                throw new ApplicationException(StringExt.Fmt("Při stahování epr {0} {1} ({2}) došlo k chybě.", pod.CisloSpisu, pod.NazevSpisu, pod.IdPodani), ex);
            }


            if (!String.IsNullOrEmpty(resp.Err))
            {
                // Server nám vznesl námitky.
                throw new ApplicationException(resp.Err);
            }

            // Máme dokument, podepíšem.

            // Podepíšeme PDF certifikátem
            byte[] doc = null;

            // Ještě je to chlívek :(

            Org.BouncyCastle.X509.X509CertificateParser cp = new Org.BouncyCastle.X509.X509CertificateParser();
            // The chain holds only the signing certificate, converted to BouncyCastle form from
            // its raw DER bytes.
            Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[] { cp.ReadCertificate(cert.RawData) };

            iTextSharp.text.pdf.PdfReader pdfReader = new iTextSharp.text.pdf.PdfReader(resp.Pdf);
            using (MemoryStream fout = new MemoryStream())
            {
                // '\0' keeps the source PDF version, null means no temporary file, and true
                // appends the signature as an incremental update, so the existing bytes stay
                // unchanged.
                iTextSharp.text.pdf.PdfStamper stp = iTextSharp.text.pdf.PdfStamper.CreateSignature(pdfReader, fout, '\0', null, true);
                iTextSharp.text.pdf.PdfSignatureAppearance sap = stp.SignatureAppearance;
                // Signs into an existing form field named by its full hierarchical name, rather
                // than into a new rectangle.
                sap.SetVisibleSignature("root[0].containerpage[0].footer[0].SignatureField1[0]");
                sap.Reason = "I'm the author";
                sap.Location = "Praha";
                sap.SignatureRenderingMode = iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.NAME_AND_DESCRIPTION;
                // Vyber implementaci rozhraní IExternalSignature podle certifikátu který byl vybrán
                iTextSharp.text.pdf.security.IExternalSignature pks = new iTextSharp.text.pdf.security.X509Certificate2Signature(cert, "SHA-256");
                // Jdeme na to. Kniha MKS jako detached signature
                iTextSharp.text.pdf.security.MakeSignature.SignDetached(sap, pks, chain, null, null, null, 0, iTextSharp.text.pdf.security.CryptoStandard.CMS);
                stp.Close();
                // The bytes are copied out only after signing and Close have written the whole
                // document into fout.
                doc = fout.ToArray();
            }

            // Uzavřít zprávu a odpovědět.
            var vratpp = new WSDDEprUlozPodaniReq(pod.IdPodani, pod.IdDS, login, Program.DirectDocStore != null, doc);
            WSDDEprUlozPodaniResp respp = null;
            try
            {
                // With a direct store the signed PDF is written to the database under the row's
                // IdDS and Pdf is cleared, so the request carries only identifiers; the request
                // was built with the same direct-store flag.
                if (Program.DirectDocStore != null)
                {
                    Program.DirectDocStore.UlozDocStore(pod.IdDS, doc);
                    vratpp.Pdf = null;
                }
                respp = stazeniCom.PostAndWait<WSDDEprUlozPodaniResp>(url, vratpp);
            }
            catch (HttpComCanceledException)
            {
                // Uživatel zrušil příjem.
                return false;
            }
            catch (HttpComInvalidResponse ex)
            {
                // Někde cestou chyba, čtení je neplatné.
                string msg = StringExt.Fmt("Při vracení epr {0} {1} ({2}) přišla ze serveru neplatná odpověď.", pod.CisloSpisu, pod.NazevSpisu, pod.IdPodani);
                throw new ApplicationException(msg, ex);
            }
            catch (Exception ex)
            {
                throw new ApplicationException(StringExt.Fmt("Při vracení epr {0} {1} ({2}) došlo k chybě.", pod.CisloSpisu, pod.NazevSpisu, pod.IdPodani), ex);
            }
            // A null response counts as success; only a non-empty Err aborts the run.
            if (respp != null && !String.IsNullOrEmpty(respp.Err))
            {
                // Server nám vznesl námitky.
                throw new ApplicationException(respp.Err);
            }
            // Hotovo
            return true;
        }
    }
}
