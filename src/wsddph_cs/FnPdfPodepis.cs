/*
 * Signs a PDF downloaded from the server with the user's certificate and sends the signed result
 * back. Proved first gets a certificate, either the configured one through LoadCert or one the
 * user picks from the current user's personal store. It then downloads the document with HttpCom,
 * taking the bytes from Program.DirectDocStore when that is set, and adds a detached CMS signature
 * in a field named Podpis. When a direct store is used, the signed bytes are written there and
 * only their hash is posted; otherwise the bytes themselves are posted. All window work, including
 * the shared wProgr field, goes through gui.Proved.
 */
namespace WSDDProtocolHandler
{
    using Org.BouncyCastle.X509;
    using System;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography.X509Certificates;
    using System.Windows.Forms;
    using RalraVel;
    using RalraVel.Data;
    using RalraVel.Tools;
    using iTextSharp.text;
    using iTextSharp.text.pdf;
    using iTextSharp.text.pdf.security;

    public class FnPdfPodepis : IFunkce
    {
        private IGuiThread gui;
        private WSDDFnPdfPodepisParams pars;
        /// <summary>
        /// The progress window shared by the download, preparation and return steps; it is replaced
        /// several times and is only touched inside gui.Proved callbacks.
        /// </summary>
        private wProgress wProgr;

        public FnPdfPodepis(IGuiThread gui, WSDDFnPdfPodepisParams pars)
        {
            this.gui = gui;
            this.pars = pars;
        }

        /// <summary>
        /// Loads the certificate whose thumbprint is stored for the current Windows user. If that
        /// certificate expired before today, the user is told and shown wSetCertFa. On OK the
        /// method calls itself to read the config again and repeat the expiry check; on any other
        /// result it returns null. It also returns null when no certificate is loaded.
        /// </summary>
        private X509Certificate2 LoadCert()
        {
          X509Certificate2 cert = null;

            Config c = Config.Load();
            UsrConfig u = c.AUConfig();
            string thumbprint = u.CertPdf;
            // Saved every time so that an entry AUConfig has just added for a new user is written
            // to config.xml.
            c.Save(); 

          cert = wSetCertFa.NactiCert(thumbprint);

            // The comparison is with midnight today: a NotAfter of yesterday 23:59 counts as
            // expired, while today 08:00 is still accepted even after that hour has passed.
            if (cert != null && cert.NotAfter < DateTime.Today)
            {
                gui.Proved(() =>
                {
                    MessageBox.Show($"Certifikát, který je nastavený pro podepisování byl platný jen do {cert.NotAfter:d}.{Environment.NewLine}Vyberte platný certifikát.");
                    var setcert = new wSetCertFa(wSetCertFa.Ucely.PodpPdf);
                    var dr = setcert.ShowDialog();
                    // The recursive call runs inside the GUI callback, and its result replaces the
                    // captured cert that is returned below.
                    if (dr == DialogResult.OK)
                      cert = LoadCert();
                    else
                    cert = null;
                });
            }

            return cert;
        }

        public void Proved()
        {
          X509Certificate2 cert = LoadCert();

            // This fallback runs when no usable configured certificate exists. The certificate
            // picked here is used for this run only, because nothing in this method writes it to
            // the config.
            if (cert == null)
            {
                // nastavit certifikat podepisovani
                X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                store.Open(OpenFlags.OpenExistingOnly);

                X509Certificate2Collection col = store.Certificates;
                var col2 = col.Find(X509FindType.FindByTimeValid, DateTime.Now, false);

                var certs = X509Certificate2UI.SelectFromCollection(col, "Test Certificate Select", "Select a certificate from the following list to get information on that certificate", X509SelectionFlag.SingleSelection);
                // A single-selection dialog returns at most one certificate; if it is cancelled,
                // the result is empty, cert stays null and the method returns below.
                if (certs.Count > 0) cert = certs[0];
                store.Close();
            }

            // With no certificate there is nothing to sign with, so the method stops before
            // downloading anything.
            if (cert == null) return;

            // pokud je vybran certifikat
            //stáhnout dokument
            gui.Proved(() =>
            {
                this.wProgr = new wProgress();
                this.wProgr.Show(this.gui.Window);
            });

            var stazeniReq = new WSDDStazeniReq(pars.Login, pars.UdDaId, Program.MaDirectDocStore, false);
            var stazeniCom = new HttpCom();
            stazeniCom.RequestBegin += () =>
            {
                gui.Proved(() =>
                {
                  this.wProgr.Hlaseni = "Stahování dokumentu {0} - kontaktuji server.".Fmt(pars.Url);
                });
            };

            stazeniCom.ResponseProgress += (proc) =>
            {
                gui.Proved(() =>
                {
                  this.wProgr.Hlaseni = "Stahování dokumentu {0}.".Fmt(pars.Url);
                  this.wProgr.Progress = proc;

                  // A cancel request from the progress window is checked on each progress report;
                  // the HttpComCanceledException branch below then closes the window and returns
                  // without an error.
                  if (this.wProgr.ChceZrusit)
                    stazeniCom.Cancel();
                });
            };

            WSDDStazeniResp stazeniResp = null;
            try
            {
                stazeniResp = stazeniCom.PostAndWait<WSDDStazeniResp>(pars.Url, stazeniReq);

                // With a direct store, the document bytes are taken from it by IdDocStore and
                // replace whatever Dokument the response carried.
                if (Program.DirectDocStore != null)
                {
                    stazeniResp.Dokument = Program.DirectDocStore.VratDocStore(stazeniResp.IdDocStore);
                }                
            }
            catch (HttpComCanceledException)
            {
                gui.Proved(() =>
                {
                    this.wProgr.Close();
                });
                return;
            }
            catch (HttpComInvalidResponse ex)
            {
                gui.Proved(() =>
                {
                    this.wProgr.Close();
                });
                var msg = "Při stahování dokumentu {0} přišla ze serveru neplatná odpověď.".Fmt(pars.Url);
                throw new ApplicationException(msg, ex);
            }
            catch (Exception ex)
            {
                gui.Proved(() =>
                {
                    this.wProgr.Close();
                });
                throw new ApplicationException("Při stahování dokumentu {0} došlo k chybě.".Fmt(pars.Url), ex);
            }

            // An error the server reports in Err is raised with that text after the window is
            // closed.
            if (!string.IsNullOrEmpty(stazeniResp.Err))
            {
                gui.Proved(() =>
                {
                    this.wProgr.Close();
                });
                throw new ApplicationException(stazeniResp.Err);
            }

            gui.Proved(() =>
            {
              this.wProgr.Hlaseni = "Dokument {0} stažen.".Fmt(pars.Url);
            });

            gui.Proved(() =>
            {
              this.wProgr.Close();
            });

            // připravit certifikát BouncyCastle
            var certParser = new Org.BouncyCastle.X509.X509CertificateParser();
            // iTextSharp's signer takes the chain as BouncyCastle certificates, so the .NET
            // certificate's DER bytes are parsed again; the chain holds only the signing
            // certificate.
            var certBC = new Org.BouncyCastle.X509.X509Certificate[] { certParser.ReadCertificate(cert.RawData) };

            // The signature is produced through the .NET certificate's private key, with SHA-256
            // hashing.
            var signature = new X509Certificate2Signature(cert, "SHA-256");

            // podepsat
            var reader = new PdfReader(stazeniResp.Dokument);
            // A document counts as already signed if any form field is named "podpis" in any
            // letter case, which matches the field name created below; such a document is only
            // reported and is neither signed again nor returned.
            var isSigned = reader.AcroFields.Fields.Any(p => p.Key.ToLower() == "podpis");

            if (isSigned)
            {
                gui.Proved(() =>
                {
                  MessageBox.Show(this.gui.Window, "Dokument je již podepsaný.", "Podpis dokumentu", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                });
            }
            else
            {
                byte[] signedData = null;
                string signedHash = "";
                using (var ms = new MemoryStream())
                {
                    // The '\0' version keeps the source PDF version; the signed output is written
                    // into ms.
                    PdfStamper stamper = PdfStamper.CreateSignature(reader, ms, '\0');

                    PdfSignatureAppearance signatureAppearance = stamper.SignatureAppearance;

                    signatureAppearance.Image = Image.GetInstance(Properties.Resources.ico_certificate_24_png);
                    signatureAppearance.ImageScale = 1;

                    // Misto chooses where the field goes on page 1, in millimetres passed to
                    // EuroPg.RectFromMM. A value of 0 gives a zero-size field, and 1 to 4 give a
                    // 50 by 10 mm box. For example, on a 210 x 297 mm page, case 2 spans x 150 to
                    // 200 and y 10 to 20, while case 4 spans x 150 to 200 and y 287 down to 277.
                    if (pars.Misto == 0)
                        signatureAppearance.SetVisibleSignature(new Rectangle(0,0,0,0), 1, "Podpis");
                    else
                    {
                        var sz = reader.GetPageSize(1);
                        var pg = new EuroPg(sz.Width, sz.Height);

                        if (pars.Misto == 1)
                            signatureAppearance.SetVisibleSignature(pg.RectFromMM(10, 10, 60, 20), 1, "Podpis");

                        if (pars.Misto == 2)
                            signatureAppearance.SetVisibleSignature(pg.RectFromMM(pg.WidthMM - 60, 10, pg.WidthMM - 10, 20), 1, "Podpis");

                        if (pars.Misto == 3)
                            signatureAppearance.SetVisibleSignature(pg.RectFromMM(10, pg.HeightMM - 10, 60, pg.HeightMM - 20), 1, "Podpis");

                        if (pars.Misto == 4)
                            signatureAppearance.SetVisibleSignature(pg.RectFromMM(pg.WidthMM - 60, pg.HeightMM - 10, pg.WidthMM - 10, pg.HeightMM - 20), 1, "Podpis");

                        signatureAppearance.SignatureGraphic = Image.GetInstance(Properties.Resources.ico_certificate_24_png);
                        signatureAppearance.SignatureRenderingMode = PdfSignatureAppearance.RenderingMode.DESCRIPTION;
                    }
                    // No CRL, OCSP or timestamp clients are used, and an estimated size of 0 lets
                    // iTextSharp choose its default reserve. SignDetached finishes the stamper, so
                    // ms holds the complete signed PDF afterwards.
                    MakeSignature.SignDetached(signatureAppearance, signature, certBC, null, null, null, 0, CryptoStandard.CMS);

                    gui.Proved(() =>
                    {
                        this.wProgr = new wProgress();
                        this.wProgr.Hlaseni = "Příprava vrácení podepsaného dokumentu {0}.".Fmt(pars.Url);
                        this.wProgr.Show(this.gui.Window);
                    });

                    // With a direct store, the signed bytes are saved locally under the same
                    // IdDocStore and only their hash is sent. Otherwise the full bytes are sent
                    // and signedHash stays empty.
                    signedData = Program.MaDirectDocStore ? null : ms.ToArray();
                    if (Program.MaDirectDocStore)
                    {
                        var podepsano = ms.ToArray();
                        Program.DirectDocStore.UlozDocStore(stazeniResp.IdDocStore, podepsano);
                        signedHash = RalraVel.Data.Doc.VerzeDokHash.VratStringHash(podepsano);
                    }
                }

                // Replaces the preparation window with a new one for the upload step.
                gui.Proved(() =>
                {
                  this.wProgr.Close();
                  this.wProgr = new wProgress();
                  this.wProgr.Show(this.gui.Window);
                });

                var vraceniReq = new WSDDPodepsanoReq(pars.Login, pars.UdDaId, signedData, signedHash);
                var vraceniCom = new HttpCom();
                vraceniCom.RequestBegin += () =>
                {
                    gui.Proved(() =>
                    {
                        this.wProgr.Hlaseni = "Vracení podepsaného dokumentu {0} - kontaktuji server.".Fmt(pars.Url);
                    });
                };

                // The return step tracks RequestProgress, the sending side, whereas the download
                // tracked ResponseProgress.
                vraceniCom.RequestProgress += (proc) =>
                {
                    gui.Proved(() =>
                    {
                        this.wProgr.Hlaseni = "Vracení podepsaného dokumentu {0}.".Fmt(pars.Url);
                        this.wProgr.Progress = proc;

                        if (this.wProgr.ChceZrusit)
                            vraceniCom.Cancel();
                    });
                };

                WSDDPodepsanoResp vraceniResp = null;
                try
                {
                    vraceniResp = vraceniCom.PostAndWait<WSDDPodepsanoResp>(pars.Url, vraceniReq);
                }
                catch (HttpComCanceledException)
                {
                    gui.Proved(() =>
                    {
                        this.wProgr.Close();
                    });
                    return;
                }
                catch (HttpComInvalidResponse ex)
                {
                    gui.Proved(() =>
                    {
                        this.wProgr.Close();
                    });
                    var msg = "Při vracení podepsaného dokumentu {0} přišla ze serveru neplatná odpověď.".Fmt(pars.Url);
                    throw new ApplicationException(msg, ex);
                }
                catch (Exception ex)
                {
                    gui.Proved(() =>
                    {
                        this.wProgr.Close();
                    });
                    throw new ApplicationException("Při vracení podepsaného dokumentu {0} došlo k chybě.".Fmt(pars.Url), ex);
                }

                // As with the download, an error reported by the server closes the window and is
                // raised with the server's text.
                if (!string.IsNullOrEmpty(vraceniResp.Err))
                {
                    gui.Proved(() =>
                    {
                        this.wProgr.Close();
                    });
                    throw new ApplicationException(vraceniResp.Err);
                }

                gui.Proved(() =>
                {
                    this.wProgr.Hlaseni = "Podepsaný dokument {0} vrácen.".Fmt(pars.Url);
                });

                gui.Proved(() =>
                {
                    this.wProgr.Close();
                });
            }
        }
    }
}
