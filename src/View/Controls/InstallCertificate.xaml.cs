/*
 * Lets the user request and install a client certificate for this machine and a chosen sale point,
 * after checking server-side quotas. The constructor loads the sale points from WebEngine, shows
 * the host, user and sale point, and calls Refresh. Refresh runs checkCriteria, which either
 * enables the install area or shows the returned reason in the alert area. ChangeUser_Click can
 * swap the credential that Install_Click later uses. Install_Click removes stale local
 * certificates if needed, requests a new one, installs it, and always ends with Refresh.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Linq;
using log4net;
using ClientDealer.Engines;
using ClientDealer._Utility;
using System.Security.Permissions;
using ClientDealer.Entities.WebEntities.GetCertificatesResponse;
using ClientDealer.Entities.WebEntities.CreateCertificareResponse;
using ClientDealer.Entities.WebEntities.GetSalePointResponse;

namespace ClientDealer.View.Controls
{
    /// <summary>
    /// Interaction logic for InstallCertificate.xaml
    /// </summary>
    public partial class InstallCertificate : UserControl
    {
        private static readonly ILog logger = LogManager.GetLogger("InstallCertificate");
        private CertificateManager cm;
        private WebEngine we;
        private MyNetworkCredential cred;
        /// <summary>
        /// Loaded once in the constructor. checkCriteria reads the per-point certificate quota from
        /// it, and it is not reloaded after an install.
        /// </summary>
        private List<Pdv> salesPointlist;
        /// <summary>
        /// Last checkCriteria result. An empty string means installation is allowed; any other
        /// value is the reason shown in Alertlbl.
        /// </summary>
        private string AllowInstall = "";
        /// <summary>
        /// Sale point id used for the criteria checks and passed to CreateCertificate. Compared as
        /// a string against certificate and sale point ids.
        /// </summary>
        private string selectedSalePoint = "0";

        public InstallCertificate(WebEngine we, string selectedSalePoint)
        {
            logger.Debug($"component initialization: start");

            try
            {
                using (var wait = new WaitCursor()) 
                {
                    try 
                    {
                        InitializeComponent();
                        this.we = we;
                        this.selectedSalePoint = selectedSalePoint;
                        // Must be filled before Refresh below, because checkCriteria looks up
                        // nCertificates in this list.
                        salesPointlist = we.GetSalePoint().pdvs.ToList();

                        Host.Content = Environment.MachineName;
                        // Starts with the current Windows user, empty password and domain, and a
                        // zero token. ChangeUser_Click may replace it later.
                        cred = new MyNetworkCredential(Environment.UserName, "", "", IntPtr.Zero);
                        User.Content = Environment.UserName;
                        PDVCurrent.Content = this.selectedSalePoint;

                        // Keyed by the WebEngine login name, not by the Windows user in cred.
                        cm = new CertificateManager(we.credential.UserName);

                        Refresh();
                        logger.Debug("component initialization: end");
                    }
                    catch (Exception bug)
                    {
                        // Disposes the wait cursor before rethrowing. The using block disposes it
                        // again on exit.
                        wait.Dispose();
                        logger.Error(
                            $"Exception: " +
                            $"Message: {bug.Message}; " +
                            $"StackTrace: {bug.StackTrace}");
                        // Logged here and again by the outer catch, then passed to whoever
                        // constructs the control.
                        throw;
                    }
                }
            }
            catch (Exception bug)
            {
                logger.Error(
                    $"Exception: " +
                    $"Message: {bug.Message}; " +
                    $"StackTrace: {bug.StackTrace}");
                throw;
            }
        }

        /// <summary>
        /// Metodo per il reflush della pagina
        /// </summary>
        private void Refresh()
        {
            logger.Debug($"Refresh page: start");
            try
            {
                // Exceptions from checkCriteria land in the catch below. The areas then keep their
                // previous state and a message box shows the error.
                AllowInstall = checkCriteria(we, cm);

                /*
                 * Se diversa da null mostro il messaggio di errore. 
                 * Nel caso di errori di colleamento a internet,
                 * ignoro il controllo e l'utente potra tentare di nuovo
                 */
                if (!string.IsNullOrEmpty(AllowInstall))
                {
                    // When installing is not allowed, the button is disabled as well as hidden.
                    // The else branch only changes visibility.
                    Install_Button.IsEnabled = false;
                    Install_Area.Visibility = Visibility.Collapsed;
                    Alert_Area.Visibility = Visibility.Visible;
                    Alertlbl.Content = AllowInstall;
                }
                else
                {
                    Install_Area.Visibility = Visibility.Visible;
                    Alert_Area.Visibility = Visibility.Collapsed;
                }
                logger.Debug($"Refresh page: end");
            }
            catch (Exception bug)
            {
                logger.Error($"Exception: Message: {bug.Message}; StackTrace: {bug.StackTrace}");
                MyMessageBox.Show(bug.Message, "CertificateManager", "Refresh");
            }
        }

        /// <summary>
        /// Metodo per il controllo delle macchine configurate
        /// </summary>
        /// <returns> Messaggio di errore se necessita altrimenti null </returns>
        private string checkCriteria(WebEngine we, CertificateManager cm)
        {
            logger.Debug($"checkCriteria page: start");

            try 
            {
                // A single server snapshot feeds all three checks below, which run in order; the
                // first failing check returns its message.
                GetCertificatesResponse certificateResponse = we.GetCertificates();

                /* CRITERIO */
                bool exist = certificateResponse.certificates
                    .Where(x => x.clientHostname == Environment.MachineName && x.idPDV.Equals(selectedSalePoint))
                    .Any();

                // First check: a certificate with this exact hostname and sale point id already
                // exists on the server.
                if (exist) 
                {
                    logger.Warn($"checkCriteria ok, response: Certificato già associato.");
                    return $"Certificato già associato.";
                }

                int nCertificates = 0;
                try
                {
                    // If no sale point matches, First throws and the empty catch leaves
                    // nCertificates at 0. The next check then always blocks, because 0 <= any
                    // count.
                    nCertificates = salesPointlist
                        .Where(x => x.id == selectedSalePoint)
                        .First()
                        .nCertificates;
                }
                catch (Exception)
                {

                }

                // Per-point quota. For example, with nCertificates = 2 and two server certificates
                // for this point, 2 <= 2 blocks the install; with three allowed, it passes.
                if (nCertificates <= certificateResponse.certificates.Where(x => x.idPDV == selectedSalePoint).Count())
                {
                    logger.Warn($"checkCriteria ok, response: Numero massimo certificati punto vendita raggiunto.");
                    return $"Numero massimo certificati punto vendita ({selectedSalePoint}) raggiunto.";
                }

                // Account-wide quota from the server counters. For example, used 5 and total 5
                // blocks the install.
                if (certificateResponse.usedCertificates >= certificateResponse.totalCertificates)
                {
                    logger.Warn($"checkCriteria ok, response: Numero massimo certificati raggiunto.");
                    return $"Numero massimo certificati raggiunto.";
                }

                logger.Debug($"checkCriteria ok, response: allow!");
                // Empty string, not null, is what Refresh treats as allowed.
                return "";
            }
            catch (Exception bug)
            {
                logger.Error(
                    $"Exception: " +
                    $"Message: {bug.Message}; " +
                    $"StackTrace: {bug.StackTrace}");
                throw;
            }
        }

        /// <summary>
        /// Metodo per richiesta nuove credenziali
        /// </summary>
        private void ChangeUser_Click(object sender, RoutedEventArgs e)
        {
            logger.Debug($"ChangeUser_Click: start");

            try
            {
                NewCredentialPopUp newCredentialPopUp = new NewCredentialPopUp();
                // Blocks until the popup closes. isAuth is 1 only after a successful Windows logon
                // there; closing it any other way leaves isAuth at 0.
                newCredentialPopUp.ShowDialog();

                if (newCredentialPopUp.isAuth == 1)
                {
                    // The new credential, including its logon token, is what Install_Click passes
                    // to CertificateManager. The original credential is discarded.
                    cred = newCredentialPopUp.cred;
                    User.Content = cred.cred.UserName;
                    MessageBox.Show($"Nuove credenziali caricate correttamente", "INFO", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show($"Operazione annullata!", "INFO", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                logger.Debug($"ChangeUser_Click: end");
            }
            catch (myWebExceptions bug)
            {
                logger.Error(
                    $"Exception: " +
                    $"Message: {bug.Message}; " +
                    $"StackTrace: {bug.StackTrace}");

                MyMessageBox.Show(bug);
                return;
            }
            catch (Exception bug)
            {
                logger.Error(
                    $"Exception: " +
                    $"Message: {bug.Message}; " +
                    $"StackTrace: {bug.StackTrace}");
                MyMessageBox.Show(bug.Message, "CertificateManager", "Install_Click");
                return;
            }
        }

        /// <summary>
        /// Metodo per eseguire l'installazione del cert
        /// </summary>
        private void Install_Click(object sender, RoutedEventArgs e)
        {
            logger.Debug($"Install_Click: start");
            try
            {
                using (var wait = new WaitCursor()) 
                {
                    try 
                    {
                        // Asks CertificateManager, using the current credential, whether earlier
                        // certificates are present. The answer only changes the prompt text and
                        // whether removal runs.
                        bool earlyCertsDetected = cm.CheckCertificate(cred);

                        MessageBoxResult result;
                        if (earlyCertsDetected)
                        {
                            logger.Debug("existing old certs..");
                            
                            // Both prompts default to No, so pressing Enter does not install.
                            result = MessageBox.Show(
                                $"Sono stati rilevati precedenti certificati non più validi. " +
                                $"L'installazione provvederà alla loro rimozione. {Environment.NewLine}" +
                                $"Confermi di voler installare un certificato sulla macchina corrente ({Environment.MachineName}) per l'utenza \"{cred.cred.UserName}\"?",
                                $"Installazione", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                        }
                        else
                        {
                            result = MessageBox.Show(
                                $"Confermi di voler installare un certificato sulla macchina corrente ({Environment.MachineName}) per l'utenza \"{cred.cred.UserName}\"?",
                                $"Installazione", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
                        }
                        
                        if (result == MessageBoxResult.Yes)
                        {
                            logger.Debug("confirm to install!");

                            // Old certificates are removed only after confirmation, and before the
                            // new one is requested. A failure in the request or install therefore
                            // leaves no old certificate behind.
                            if (earlyCertsDetected)
                            {
                                //rimozione vecchi certificati
                                cm.removeOldCert(cred);
                            }

                            // The server creates the certificate for selectedSalePoint. After this
                            // call it counts against the quotas even if the local install below
                            // fails.
                            logger.Debug("getting cert..");
                            //Effettua la richiesta del certificato
                            CreateCertificareResponse certResponse = we.CreateCertificate(selectedSalePoint);
                            logger.Debug("cert ok.");
                            
                            try
                            {
                                // The server response carries the key store plus root and
                                // intermediate chain certificates, all passed as strings to the
                                // installer.
                                string keyStore = certResponse.certificate.keyStore;
                                string[] rootCertificates = certResponse.rootCertificates;
                                string[] intermediateCertificates = certResponse.intermediateCertificates;
                                
                                logger.Debug("installing cert..");
                                cm.InstallCertificate(cred, keyStore, rootCertificates, intermediateCertificates);
                                
                                logger.Debug("cert installed!");
                                MessageBox.Show($"Certificato installato", $"Successo", MessageBoxButton.OK, MessageBoxImage.Information);
                            }
                            catch (Exception bug)
                            {
                                logger.Error(
                                    $"Exception: " +
                                    $"Message: {bug.Message}; " +
                                    $"StackTrace: {bug.StackTrace}");
                                
                                // Explains that a certificate that was created but not installed
                                // must be removed by hand before retrying. The rethrow then
                                // reaches the outer handlers.
                                MessageBox.Show(
                                    $"Si è verificato un errore durante l'installazione del certificato. " +
                                    $"Per poter ripetere la procedura è necessario provvedere alla sua rimozione nella sezione \"i miei certificati\".", 
                                    $"Errore", MessageBoxButton.OK, MessageBoxImage.Warning);
                                throw;
                            }
                        }
                        else
                        {
                            MessageBox.Show($"Annullato", $"Installazione", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                    }
                    catch (Exception bug)
                    {
                        logger.Error(
                            $"Exception: " +
                            $"Message: {bug.Message}; " +
                            $"StackTrace: {bug.StackTrace}");
                        // Restores the cursor before the error leaves the using block, as in the
                        // constructor.
                        wait.Dispose();
                        throw;
                    }
                }
                logger.Debug($"Install_Click: end");
            }
            catch (myWebExceptions bug)
            {
                logger.Error(
                    $"Exception: " +
                    $"Message: {bug.Message}; " +
                    $"StackTrace: {bug.StackTrace}");

                MyMessageBox.Show(bug);
                return;
            }
            catch (Exception bug)
            {
                logger.Error(
                    $"Exception: " +
                    $"Message: {bug.Message}; " +
                    $"StackTrace: {bug.StackTrace}");
                MyMessageBox.Show(bug.Message, "CertificateManager", "Install_Click");
                return;
            }
            finally 
            {
                // Runs after success, cancel and every caught error, including the early returns.
                // The page then re-evaluates the criteria, for example showing "Certificato già
                // associato." after a successful install.
                using (var wait = new WaitCursor()) 
                {
                    logger.Debug("refreshing..");
                    Refresh();
                }
            }
        }
    }
}
