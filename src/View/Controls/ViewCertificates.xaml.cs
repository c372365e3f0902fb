/*
 * Shows every sale point's certificates in a grid, filtered by the sale point chosen in a combo
 * box. The constructor fetches the sale points and the certificates once and caches the rows in
 * staticCertificates. GetCertficate recounts each sale point's used certificates from those rows,
 * and loadDataGrid filters the cache without further requests. After construction only
 * Revoke_Click calls the service again: it revokes the selected row, refetches and reloads.
 * _salesPointlist starts with a synthetic <All> entry holding zero counts.
 */
using ClientDealer._Utility;
using ClientDealer.Entities;
using ClientDealer.Entities.WebEntities.GetSalePointResponse;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ClientDealer.View.Controls {
    /// <summary>
    /// Logica di interazione per ViewCertificates.xaml
    /// </summary>
    public partial class ViewCertificates : UserControl {
        private Engines.WebEngine we;
        private List<CertificateData> staticCertificates;
        private ILog logger = LogManager.GetLogger("ViewCertificates");

        private string selectedSalePoint = "0";
        /// <summary>
        /// Sale points in combo order with &lt;All&gt; at index 0. GetCertficate writes
        /// usedCertificates into these same objects, so the list must be filled before it runs.
        /// </summary>
        private List<Pdv> _salesPointlist = new List<Pdv>();

        public ViewCertificates(Engines.WebEngine we, string selectedSalePoint) {
            logger.Debug("component initialization: start");
            try {
                using (WaitCursor wait = new WaitCursor()) {
                    try {
                        InitializeComponent();
                        this.we = we;
                        this.selectedSalePoint = selectedSalePoint;

                        //////SALEPOINT
                        logger.Debug("getting sales points..");
                        // Ids are strings, so OrderBy sorts them as text: "10" comes before "9".
                        var pArray = we.GetSalePoint().pdvs.OrderBy(x => x.id).ToList();
                        logger.Debug("request ok.");
                        // Its zero nCertificates add nothing to the totals, and its id is the
                        // value loadDataGrid treats as no filter.
                        _salesPointlist.Add(new Pdv() {
                            id = "<All>",
                            nCertificates = 0,
                            usedCertificates = 0
                        });//ADD ALL
                        _salesPointlist.AddRange(pArray);

                        logger.Debug("getting certificates..");
                        // Runs only after _salesPointlist is filled, because it overwrites
                        // usedCertificates on those entries.
                        this.staticCertificates = GetCertficate();
                        logger.Debug("request ok.");
                        PVcbox.ItemsSource = _salesPointlist.Select(x => x.id).ToList();
                        PVcbox.SelectedIndex = 0;
                        loadDataGrid("<All>");
                    } catch (Exception) {
                        // Disposes the WaitCursor before rethrowing; the outer catch then logs the
                        // exception and rethrows it to the code constructing the control.
                        wait.Dispose();
                        throw;
                    }
                }
            } catch (Exception e) {
                logger.Error($"Exception Message: {e.Message}; StackTrace: {e.StackTrace}");
                throw;
            }
        }

        /// <summary>
        /// Rebinds the grid to a fresh view over staticCertificates and updates the count label,
        /// without a service call; a null or empty filter behaves like &lt;All&gt;.
        /// </summary>
        public void loadDataGrid(string filter) {
            try {
                logger.Debug("loadDataGrid: start");
                //PRENDO I DATI STATICI IN MODO DA NON RICHIEDERE SERVIZI PIU' DI UNA VOLTA
                var cvs = new CollectionViewSource { Source = this.staticCertificates };

                //CONTROLLO CHE IL CAMPO SIA VALORIZZATO --> RECUPERO I DATI
                var items = cvs.View;
                if (string.IsNullOrEmpty(filter) || filter.Equals("<All>")) {
                    // Example: A (nCertificates 5, used 3) and B (2, used 2) plus <All> (0, 0)
                    // give totSP 7 and totUsedSP 5, so the label ends "5/7.". Null
                    // usedCertificates are skipped; a non-numeric one makes int.Parse throw.
                    var totSP = _salesPointlist.Select(x => x.nCertificates).Sum().ToString();
                    var totUsedSP = _salesPointlist.Where(x => x.usedCertificates != null).Select(x => int.Parse(x.usedCertificates.ToString())).Sum().ToString();
                    lblCert.Content = "Certificati (totali) assegnati: " + totUsedSP + "/" + totSP + ".";
                    //SONO TUTTI I CERTIFICATI CHE NON SI TROVANO IN REVOCA
                    items.Filter = item => ((CertificateData)item).PVendita != "-1";
                } else {
                    // First throws when filter is not a listed id; FilterGrid_Click checks that
                    // the id exists before calling.
                    var totSP = _salesPointlist.Where(x => x.id == filter).First().nCertificates.ToString();
                    string totUsedSP;
                    // When the matching entry's usedCertificates is null, First finds nothing and
                    // throws, so the count falls back to "0".
                    try {
                        totUsedSP = _salesPointlist.Where(x => x.id == filter).Where(x => x.usedCertificates != null).First().usedCertificates.ToString();
                    } catch (Exception) {
                        totUsedSP = "0";
                    }
                    lblCert.Content = "Certificati (punto vendita) assegnati: " + totUsedSP + "/" + totSP + ".";
                    //E' GIA' FILTRATO RICEVO DAL PDV
                    items.Filter = item => ((CertificateData)item).PVendita == filter;
                }
                TheGrid.ItemsSource = items;
            } catch (Exception) {
                throw;
            }
        }

        //////////RESTITUISCE I PUNTI VENDITA CON PIU' CERTIFICATI UTILIZZATI CHE ASSEGNATI
        public List<string> getInconsistentSP() {
            // Compares each entry's usedCertificates with nCertificates and returns, in list
            // order, the ids where used is strictly greater, e.g. 4 against 3 but not 3 against 3.
            try {
                logger.Debug("checkIntegrity: start");
                List<Pdv> inconsistentSP = new List<Pdv>();
                foreach (var item in this._salesPointlist) {
                    int usedCerts = 0;
                    int totalCerts = 0;
                    try {
                        // A null value throws on ToString and a non-numeric one in int.Parse; both
                        // are swallowed and count as 0.
                        usedCerts = int.Parse(item.usedCertificates.ToString());
                    } catch (Exception) { }

                    totalCerts = item.nCertificates;
                    if (usedCerts > totalCerts) {
                        logger.Warn($"found inconsistent selling point: PV: {item.id}; usedCertificates: {usedCerts}; total: {totalCerts}");
                        inconsistentSP.Add(item);
                    }

                }
                return inconsistentSP.Select(x => x.id).ToList();
            } catch (Exception) {
                throw;
            }
        }

        //////////// GET DEI CERTIFICATI E PREPARAZIONE PER LA GRIGLIA
        private List<CertificateData> GetCertficate() {
            // Maps each certificate to a row: certificateName to Name, idCertificate to
            // Thumbprint, clientHostname to Computer, expirationDate to Scadenza, idPDV to
            // PVendita. Thumbprint therefore holds the id that Revoke_Click sends to
            // RevokeCertificate.
            try {
                logger.Debug("GetCertficate: start");
                var cArray = new List<CertificateData>();
                foreach (var cert in we.GetCertificates().certificates) {
                    cArray.Add(new CertificateData(cert.certificateName, cert.idCertificate, cert.clientHostname, cert.expirationDate, cert.idPDV));
                }
                //AGGIUNGO, IN MEMORIA, ANCHE I DATI CHE RIGUARDANO I 'CERTIFICATI UTILIZZATI(compartiti)' PER OGNI PUNTO VENDITA
                foreach (var item in this._salesPointlist) {
                    // Overwrites any server value with an int count of rows whose PVendita equals
                    // the id; sale points with no rows get 0.
                    item.usedCertificates = cArray.Where(x => x.PVendita == item.id).Count();
                }
                return cArray;
            } catch (Exception e) {
                logger.Error($"Exception Message: {e.Message}; StackTrace: {e.StackTrace}");
                throw;
            }
        }

        /// <summary>
        /// Asks for confirmation with No as the default button, then revokes the selected row and
        /// refreshes the cache, the counts and the grid for the current combo value.
        /// </summary>
        private void Revoke_Click(object sender, RoutedEventArgs e) {
            try {
                logger.Debug("Revoke_Click: start");
                using (WaitCursor wait = new WaitCursor()) {
                    try {
                        // With no row selected this is null, and reading b.Computer throws; the
                        // generic handler below shows that message.
                        var b = (CertificateData)TheGrid.SelectedItem;
                        var res = System.Windows.MessageBox.Show("Sicuro di voler revocare il certificato installato su " + b.Computer + "? L'operazione non sarà reversibile.", "Revoca certificato", MessageBoxButton.YesNo, MessageBoxImage.Exclamation, MessageBoxResult.No);
                        if (res == MessageBoxResult.Yes) {
                            logger.Debug("Confirmed. Removing cert..");
                            this.we.RevokeCertificate(b.Thumbprint);
                            logger.Debug("Cert removed. Updating table..");
                            // Refetching also recounts usedCertificates, so the label and
                            // getInconsistentSP reflect the revocation.
                            this.staticCertificates = GetCertficate();
                            string filter = PVcbox.SelectedValue.ToString();
                            loadDataGrid(filter);
                            logger.Debug("Tabled updated.");
                            ((OperationForm)Window.GetWindow(this)).setAlertButton();
                            System.Windows.MessageBox.Show("Operazione completata con successo", "Successo", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        }
                    } catch (Exception) {
                        wait.Dispose();
                        throw;
                    }
                }
            } catch (myWebExceptions myE) {
                // myWebExceptions get their own MyMessageBox overload; other exceptions are shown
                // by message with the control and handler names.
                MyMessageBox.Show(myE);
            } catch (Exception ee) {
                MyMessageBox.Show(ee.Message, "ViewCertificates", "Revoke_Click");
            }
        }

        private void FilterGrid_Click(object sender, RoutedEventArgs e) {
            try {
                // Given the && chain below, the warning appears only when SelectedValue is null or
                // its text is empty. Text like "abc" passes, is not found in _salesPointlist and
                // loads <All>.
                var r = new Regex("[0-9]");
                //INPUT CONTROLS
                if (PVcbox.SelectedValue == null || (!r.Match(PVcbox.SelectedValue.ToString()).Success && string.IsNullOrEmpty(PVcbox.SelectedValue.ToString()) && !PVcbox.SelectedValue.ToString().Equals("<All>"))) {
                    System.Windows.MessageBox.Show("Punto vendita non disponibile. " + Environment.NewLine + "Inserire nuovamente l'identificativo PDV desiderato oppure selezionare un elemento dalla lista a disposizione.", "Attenzione", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                //CHECK PER VEDERE SE IL PV ESISTE
                if (_salesPointlist.Where(x => x.id.Equals(PVcbox.SelectedValue.ToString())).Any()) {
                    string filter = PVcbox.SelectedValue.ToString();
                    loadDataGrid(filter);
                } else {
                    loadDataGrid("<All>");
                }
            } catch (myWebExceptions myE) {
                MyMessageBox.Show(myE);
            } catch (Exception ee) {
                MyMessageBox.Show(ee.Message, "ViewCertificates", "FilterGrid_Click");
            }
        }
    }
}
