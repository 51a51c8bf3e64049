/*
 * Signs one invoice for the user and sends it back to the server, keeping a progress window
 * updated along the way. Proved gets a certificate from LoadCert or a selection dialog and
 * downloads the invoice: a main PDF plus an optional language PDF and ISDOC XML, whose bytes may
 * come from the direct document store. It stops if the main PDF already has a Podpis field.
 * Otherwise it signs every part with the same certificate, stores the parts in the direct store
 * when one is configured, and posts the return request. GUI work goes through gui.Proved, and
 * handled failures and cancellations close the window first.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Policy;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

using RalraVel;
using RalraVel.Data;
using RalraVel.Tools;
using System.Windows.Forms;

namespace WSDDProtocolHandler
{
    public class FnPodepis : IFunkce
    {
        /// <summary>
        /// Runs actions on the GUI thread and supplies the owner window for dialogs.
        /// </summary>
        private IGuiThread gui;
        private string url;
        private string login;
        /// <summary>
        /// Invoice id sent with both the download and the return request.
        /// </summary>
        private int idFa;
        /// <summary>
        /// Invoice number, used only in progress texts and error messages.
        /// </summary>
        private string cFa;
        /// <summary>
        /// Placement of the visible signature: 0 gives an invisible field, 1 to 4 a 50 by 10 mm box
        /// near a page corner, as traced in Proved.
        /// </summary>
        private int misto;
        /// <summary>
        /// Created on the GUI thread in Proved and then touched only through gui.Proved.
        /// </summary>
        private wProgress wProgr;

        /// <summary>
        /// Only stores the settings; nothing is loaded or requested until Proved.
        /// </summary>
        public FnPodepis(IGuiThread gui, string url, string login, int idFa, string cFa, int misto)
        {
            this.gui = gui;
            this.url = url;
            this.login = login;
            this.idFa = idFa;
            this.cFa = cFa;
            this.misto = misto;
        }
        /// <summary>
        /// Returns the invoice-signing certificate named by the configured thumbprint, or null if
        /// it is not found. An expired certificate triggers a message and the wSetCertFa dialog on
        /// the GUI thread. After OK the method calls itself again, so the new choice passes through
        /// the same expiry check; after cancel the result is null.
        /// </summary>
        private X509Certificate2 LoadCert()
        {
            X509Certificate2 cert = null;
            // Certifikát bohudíky podle nastavení.
            var cfg = Config.Load();
            var uc = cfg.AUConfig();
            string thu = uc.CertFakt;
            cfg.Save();
            cert = wSetCertFa.NactiCert(thu);
            // NotAfter is compared with midnight today, so a certificate that expires later today
            // still passes.
            if (cert != null && cert.NotAfter < DateTime.Today)
            {
                // Certifikát zkončil.
                gui.Proved(new Action(() =>
                {
                    MessageBox.Show(String.Format("Certifikát, který je nastavený pro podepisování byl platný jen do {0:d}.", cert.NotAfter) + Environment.NewLine
                        + "Vyberte platný certifikát.");
                    // The dialog is opened for the PodpFa purpose, the same setting that CertFakt
                    // is read from above.
                    var frm = new wSetCertFa(wSetCertFa.Ucely.PodpFa);
                    var dr = frm.ShowDialog();
                    if (dr == DialogResult.OK)
                        cert = LoadCert();
                    else
                        cert = null;
                }));
            }
            return cert;
        }
        public void Proved()
        {
            // Nejprve zjistím certifikát.
            X509Certificate2 cert = LoadCert();
            // pokud se nepodařilo možná je lepší nabídnout typicky nejpoužívanější
            if (cert == null)
            {
                // Fallback when no configured certificate is usable: the current user's personal
                // store is opened only if it already exists, and the user may pick one
                // certificate.
                X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
                store.Open(OpenFlags.OpenExistingOnly);

                X509Certificate2Collection col = store.Certificates; // Don't use "var"
                // Only certificates valid at this moment are offered; the false argument lets
                // invalid chains through as well.
                X509Certificate2Collection valid_certs = col.Find(X509FindType.FindByTimeValid, DateTime.Now, false);
                X509Certificate2Collection scollection = X509Certificate2UI.SelectFromCollection(valid_certs, "Test Certificate Select", "Select a certificate from the following list to get information on that certificate", X509SelectionFlag.SingleSelection);
                // Cancelling the dialog leaves an empty collection, so cert stays null.
                if (scollection.Count > 0)
                    cert = scollection[0];
                // The store is closed whether or not a certificate was chosen.
                store.Close();
                // nic se nevybralo
            }
            // With no certificate the call ends silently, before the progress window or any
            // request exists.
            if (cert == null)
                return;
            // Okno s progresem.
            gui.Proved(new Action(() =>
            {
                wProgr = new wProgress();
                // Owned by gui.Window so it stays in front of the main window.
                wProgr.Show(gui.Window);
            }));
            // Požadavek na stažení.
            var stazeni = new WSDDStazeniFaReq(login, idFa, Program.MaDirectDocStore);
            // The handlers below are raised by HttpCom and marshal to the GUI thread. The progress
            // handler also polls ChceZrusit, so the window's cancel request takes effect at the
            // next progress report.
            var stazeniCom = new RalraVel.Tools.HttpCom();
            // Nejprve hlášky pro uživatele.
            stazeniCom.RequestBegin += new Action(() =>
            {
                gui.Proved(new Action(() =>
                {
                    wProgr.Hlaseni = StringExt.Fmt("Stahování faktury {0} - kontaktuji server.", cFa);
                }));
            });
            stazeniCom.ResponseProgress += new Action<int>((proc) =>
            {
                gui.Proved(new Action(() =>
                {
                    wProgr.Hlaseni = StringExt.Fmt("Stahování faktury {0}.", cFa);
                    wProgr.Progress = proc;
                    // Uživatel může zrušit stahování.
                    if (wProgr.ChceZrusit)
                        stazeniCom.Cancel();
                }));
            });

            WSDDStazeniFaResp resp = null;
            try
            {
                // The main PDF is always read from the store when one is configured. The language
                // PDF and ISDOC are read only for ids above zero, so they stay as the server sent
                // them otherwise.
                resp = stazeniCom.PostAndWait<WSDDStazeniFaResp>(url, stazeni);

                // store na direct access server
                if (Program.DirectDocStore != null)
                {
                    resp.PdfCz = Program.DirectDocStore.VratDocStore(resp.IdDocStore);
                    if (resp.IdDocStoreJaz > 0)
                        resp.PdfJaz = Program.DirectDocStore.VratDocStore(resp.IdDocStoreJaz);
                    if (resp.IdDocStoreIsdoc > 0)
                        resp.XmlIsdoc = Program.DirectDocStore.VratDocStore(resp.IdDocStoreIsdoc);
                }
            }
            catch (HttpComCanceledException)
            {
                // Uživatel zrušil stahování.
                gui.Proved(new Action(() =>
                {
                    wProgr.Close();
                }));
                // Cancellation closes the window and returns without an error.
                return;
            }
            catch (HttpComInvalidResponse ex)
            {
                // Někde cestou chyba, čtení je neplatné.
                string msg = StringExt.Fmt("Při stahování faktury {0} přišla ze serveru neplatná odpověď.", cFa);
                // The window is closed before the exception leaves, so no progress window outlives
                // a failed download.
                gui.Proved(new Action(() =>
                {
                    wProgr.Close();
                }));
                throw new ApplicationException(msg, ex);
            }
            catch (Exception ex)
            {
                // Cokoliv dalšího, např. nedostupný server.
                gui.Proved(new Action(() =>
                {
                    wProgr.Close();
                }));
                throw new ApplicationException(StringExt.Fmt("Při stahování faktury {0} došlo k chybě.", cFa), ex);
            }

            // Err is checked after the store reads, so a refusal still closes the window and
            // throws.
            if (!String.IsNullOrEmpty(resp.Err))
            {
                // Server nám vznesl námitky.
                gui.Proved(new Action(() =>
                {
                    wProgr.Close();
                }));
                throw new ApplicationException(resp.Err);
            }

            gui.Proved(new Action(() =>
            {
                wProgr.Hlaseni = StringExt.Fmt("Faktura {0} stažená.", cFa);
            }));
            // Máme dokument, podepíšem.

            // Podepíšu si to.
            Org.BouncyCastle.X509.X509CertificateParser cp = new Org.BouncyCastle.X509.X509CertificateParser();
            // The chain holds only the signing certificate itself. It and pks are reused for every
            // part signed below.
            Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[] { cp.ReadCertificate(cert.RawData) };
            // Vyber implementaci rozhraní IExternalSignature podle certifikátu který byl vybrán
            iTextSharp.text.pdf.security.IExternalSignature pks = new iTextSharp.text.pdf.security.X509Certificate2Signature(cert, "SHA-256");
            // Only the main PDF is checked for an existing signature.
            iTextSharp.text.pdf.PdfReader pdfReader = new iTextSharp.text.pdf.PdfReader(resp.PdfCz);

            // Jestli už je podepsaný.
            bool jePodepsany =
        pdfReader.AcroFields.Fields.Any(p => p.Key.ToLower() == "podpis");
            // A field named podpis in any letter case marks the invoice as signed. New signatures
            // use the same name, so a second run on the returned invoice stops here with a message
            // instead of signing again.
            if (jePodepsany)
            {
                gui.Proved(new Action(() =>
                {
                    wProgr.Close();
                    MessageBox.Show(gui.Window, "Faktura je již podepsaná.", "Podpis faktury", MessageBoxButtons.OK,
               MessageBoxIcon.Information);
                }));
            }
            else
            {
                byte[] doc = null;
                // Každá inkarnace implementuje vlastní třídu s rozhraním IExternalSignature dle aktuálně použitého certifikátu (microsoftí, PFX), SHA-1 atp...
                // Jdeme na to. Kniha MKS jako detached signature
                using (MemoryStream fout = new MemoryStream())
                {

                    // Without the append argument the stamper rewrites the whole document rather
                    // than adding an incremental update; '\0' keeps the PDF version.
                    iTextSharp.text.pdf.PdfStamper stp = iTextSharp.text.pdf.PdfStamper.CreateSignature(pdfReader, fout, '\0');
                    iTextSharp.text.pdf.PdfSignatureAppearance sap = stp.SignatureAppearance;
                    // The 24 px certificate icon from the embedded resources.
                    sap.Image = iTextSharp.text.Image.GetInstance(Properties.Resources.ico_certificate_24_png);
                    sap.ImageScale = 1; // Vynutí zobrazení ikony 24x24 px
                    string fontName = "Open Sans";
                    // The font is looked up by family name and, if it is missing, registered from
                    // osr.ttf in the running assembly's folder.
                    if (!iTextSharp.text.FontFactory.IsRegistered(fontName))
                    {
                        var asm = System.Reflection.Assembly.GetExecutingAssembly();
                        string path = System.IO.Path.GetDirectoryName(asm.Location);
                        path = System.IO.Path.Combine(path, "osr.ttf");
                        iTextSharp.text.FontFactory.Register(path);
                    }
                    // IDENTITY_H with embedding lets characters beyond Latin-1, such as diacritics
                    // in the signer's name, render without relying on the reader's installed
                    // fonts.
                    var font = iTextSharp.text.FontFactory.GetFont(fontName, iTextSharp.text.pdf.BaseFont.IDENTITY_H, true);
                    font.Size = 6.5f;
                    // Appearance text is the signer's simple name from the certificate and the
                    // local signing time in general date format.
                    sap.Layer2Text = "Podepsal " + cert.GetNameInfo(X509NameType.SimpleName, false)
                                     + Environment.NewLine + String.Format("{0:G}", DateTime.Now);
                    sap.Layer2Font = font;
                    // misto 0 gives a zero-size rectangle: an invisible signature field named
                    // Podpis on page 1.
                    if (misto == 0)
                        sap.SetVisibleSignature(new iTextSharp.text.Rectangle(0, 0, 0, 0), 1, "Podpis");
                    else
                    {
                        // Page 1 size in points is converted to millimetres. A4 at 595 by 842
                        // points gives about 209.9 by 297.0 mm, so misto 2 spans x 149.9 to 199.9
                        // mm.
                        iTextSharp.text.Rectangle size = pdfReader.GetPageSize(1);
                        EuroPg euroPg = new EuroPg(size.Width, size.Height);
                        // RectFromMM takes left, top, right and bottom measured from the top-left
                        // corner. 1 and 2 give a box 10 to 20 mm below the top edge, on the left
                        // or right. For 3 and 4 the top and bottom are HeightMM - 10 and HeightMM
                        // - 20, which gives a box 10 to 20 mm above the bottom edge. Other values
                        // match none of these calls.
                        if (misto == 1)
                            sap.SetVisibleSignature(euroPg.RectFromMM(10, 10, 60, 20), 1, "Podpis");
                        if (misto == 2)
                            sap.SetVisibleSignature(euroPg.RectFromMM(euroPg.WidthMM - 60, 10, euroPg.WidthMM - 10, 20), 1, "Podpis");
                        if (misto == 3)
                            sap.SetVisibleSignature(euroPg.RectFromMM(10, euroPg.HeightMM - 10, 60, euroPg.HeightMM - 20), 1, "Podpis");
                        if (misto == 4)
                            sap.SetVisibleSignature(euroPg.RectFromMM(euroPg.WidthMM - 60, euroPg.HeightMM - 10, euroPg.WidthMM - 10, euroPg.HeightMM - 20), 1, "Podpis");
                        // Set only for the positioned boxes; the invisible case keeps the settings
                        // made above.
                        sap.SignatureGraphic = iTextSharp.text.Image.GetInstance(Properties.Resources.ico_certificate_24_png);
                        sap.SignatureRenderingMode = iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.DESCRIPTION;
                    }
                    // Make the signature
                    iTextSharp.text.pdf.security.MakeSignature.SignDetached(sap, pks, chain, null, null, null, 0, iTextSharp.text.pdf.security.CryptoStandard.CMS);

                    // Read after SignDetached has finished writing the signed document into the
                    // stream.
                    doc = fout.ToArray();
                }

                // Pokud je jazyková verze, podepíšu i ji.
                byte[] docJaz = null;
                // The language version repeats the same placement for page 1 but sets no
                // Layer2Text or font of its own.
                if (resp.PdfJaz != null)
                {
                    // Each part needs its own reader and stamper; the main PDF's reader is no
                    // longer used after this.
                    pdfReader = new iTextSharp.text.pdf.PdfReader(resp.PdfJaz);
                    using (MemoryStream fout = new MemoryStream())
                    {
                        iTextSharp.text.pdf.PdfStamper stp = iTextSharp.text.pdf.PdfStamper.CreateSignature(pdfReader, fout, '\0');
                        iTextSharp.text.pdf.PdfSignatureAppearance sap = stp.SignatureAppearance;
                        sap.Image = iTextSharp.text.Image.GetInstance(Properties.Resources.ico_certificate_24_png);
                        sap.ImageScale = 1; // Vynutí zobrazení ikony 24x24 px
                        if (misto == 0)
                            sap.SetVisibleSignature(new iTextSharp.text.Rectangle(0, 0, 0, 0), 1, "Podpis");
                        else
                        {
                            iTextSharp.text.Rectangle size = pdfReader.GetPageSize(1);
                            EuroPg euroPg = new EuroPg(size.Width, size.Height);
                            if (misto == 1)
                                sap.SetVisibleSignature(euroPg.RectFromMM(10, 10, 60, 20), 1, "Podpis");
                            if (misto == 2)
                                sap.SetVisibleSignature(euroPg.RectFromMM(euroPg.WidthMM - 60, 10, euroPg.WidthMM - 10, 20), 1, "Podpis");
                            if (misto == 3)
                                sap.SetVisibleSignature(euroPg.RectFromMM(10, euroPg.HeightMM - 10, 60, euroPg.HeightMM - 20), 1, "Podpis");
                            if (misto == 4)
                                sap.SetVisibleSignature(euroPg.RectFromMM(euroPg.WidthMM - 60, euroPg.HeightMM - 10, euroPg.WidthMM - 10, euroPg.HeightMM - 20), 1, "Podpis");
                            sap.SignatureGraphic = iTextSharp.text.Image.GetInstance(Properties.Resources.ico_certificate_24_png);
                            sap.SignatureRenderingMode = iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.DESCRIPTION;
                        }
                        // Same certificate, digest and CMS format as the main PDF.
                        iTextSharp.text.pdf.security.MakeSignature.SignDetached(sap, pks, chain, null, null, null, 0, iTextSharp.text.pdf.security.CryptoStandard.CMS);

                        docJaz = fout.ToArray();
                    }
                }

                // Pokud je xml:isdo, podepíšu i isdoc
                byte[] docXmlIsdoc = null;
                if (resp.XmlIsdoc != null)
                {
                    // Starts from the unsigned bytes, which are sent unchanged if Sign returns
                    // null. A CryptographicException sends no ISDOC at all.
                    docXmlIsdoc = resp.XmlIsdoc;
                    var isdocXMLDoc = new XmlDocument();
                    // Whitespace is kept because the XML signature covers the exact text, and
                    // reformatting on load would change what gets signed.
                    isdocXMLDoc.PreserveWhitespace = true;
                    isdocXMLDoc.Load(new System.IO.MemoryStream(resp.XmlIsdoc));

                    // create instance of ISDOC signer
                    var isdocSigner = new RalraVel.IsdocPodpis.IsdocSigningUtils();
                    XmlDocument isdocSignedDoc = null;
                    try
                    {
                        isdocSignedDoc = isdocSigner.Sign(isdocXMLDoc, cert);
                        if (isdocSignedDoc != null)
                        {
                            var ms = new System.IO.MemoryStream();
                            // The signed document is serialised to a new stream; its bytes replace
                            // the unsigned ones.
                            isdocSignedDoc.Save(ms);
                            docXmlIsdoc = ms.ToArray();
                        }
                    }
                    catch (System.Security.Cryptography.CryptographicException)
                    {
                        // certificate cannot be used for signing
                        docXmlIsdoc = null;
                    }
                }

                // Požadavek.
                var vraceni = new WSDDVraceniFaReq(login, idFa, doc, docJaz, docXmlIsdoc, Program.MaDirectDocStore);
                // A second HttpCom for the upload. It reports RequestProgress, meaning upload
                // progress, where the download reported ResponseProgress.
                var vraceniCom = new RalraVel.Tools.HttpCom();
                // Nejprve hlášky pro uživatele.
                vraceniCom.RequestBegin += new Action(() =>
                {
                    gui.Proved(new Action(() =>
                    {
                        wProgr.Hlaseni = StringExt.Fmt("Vracení podepsané faktury {0} - kontaktuji server.", cFa);
                    }));
                });
                vraceniCom.RequestProgress += new Action<int>((proc) =>
                {
                    gui.Proved(new Action(() =>
                    {
                        wProgr.Hlaseni = StringExt.Fmt("Vracení podepsané faktury {0}.", cFa);
                        wProgr.Progress = proc;
                        // Uživatel může zrušit přijímání.
                        if (wProgr.ChceZrusit)
                            vraceniCom.Cancel();
                    }));
                });

                WSDDVraceniFaResp vratresp = null;
                try
                {
                    // With a direct store the signed parts go to the database under the ids from
                    // the download response and are removed from the request. The language and
                    // ISDOC parts are stored only when both the bytes and an id above zero exist.
                    if (Program.MaDirectDocStore)
                    {
                        Program.DirectDocStore.UlozDocStore(resp.IdDocStore, doc);
                        if (docJaz != null && resp.IdDocStoreJaz > 0)
                            Program.DirectDocStore.UlozDocStore(resp.IdDocStoreJaz, docJaz);
                        if (docXmlIsdoc != null && resp.IdDocStoreIsdoc > 0)
                            Program.DirectDocStore.UlozDocStore(resp.IdDocStoreIsdoc, docXmlIsdoc);
                        vraceni.PdfCz = null;
                        vraceni.PdfJaz = null;
                        vraceni.XmlIsdoc = null;
                    }

                    // The same request object carries the invoice id and the direct-store flag in
                    // either case.
                    vratresp = vraceniCom.PostAndWait<WSDDVraceniFaResp>(url, vraceni);

                }
                catch (HttpComCanceledException)
                {
                    // Uživatel zrušil vracení.
                    gui.Proved(new Action(() =>
                    {
                        wProgr.Close();
                    }));
                    // Cancelling the upload closes the window and returns without an error; any
                    // parts already written to the direct store stay there.
                    return;
                }
                catch (HttpComInvalidResponse ex)
                {
                    // Někde cestou chyba, čtení je neplatné.
                    string msg = StringExt.Fmt("Při vracení podepsané faktury {0} přišla ze serveru neplatná odpověď.", cFa);
                    gui.Proved(new Action(() =>
                    {
                        wProgr.Close();
                    }));
                    throw new ApplicationException(msg, ex);
                }
                catch (Exception ex)
                {
                    // Cokoliv dalšího, např. nedostupný server.
                    gui.Proved(new Action(() =>
                    {
                        wProgr.Close();
                    }));
                    throw new ApplicationException(StringExt.Fmt("Při vracení podepsané faktury {0} došlo k chybě.", cFa), ex);
                }

                // A non-empty Err means the server refused the signed invoice; the window is
                // closed before throwing.
                if (!String.IsNullOrEmpty(vratresp.Err))
                {
                    // Server podepsanou fakturu nepřevzal.
                    gui.Proved(new Action(() =>
                    {
                        wProgr.Close();
                    }));
                    throw new ApplicationException(vratresp.Err);
                }
                // The final status is set before the window closes, in two separate GUI calls.
                gui.Proved(new Action(() =>
                {
                    wProgr.Hlaseni = StringExt.Fmt("Podepsaná faktura {0} vrácena.", cFa);
                }));
                gui.Proved(new Action(() =>
                {
                    wProgr.Close();

                }));
            }
        }
    }
}
