/*
 * A modal window for choosing a sale point from the list returned by WebEngine.GetSalePoint. The
 * constructor loads and sorts the list and sets ready to false if loading failed, showing the
 * error instead of throwing. The select button closes with isOK true only when the chosen value
 * matches a loaded id. Cancel resets the choice to "0". Callers read ready, getStatus,
 * getCurrentSalePoint and getSalePointList after the window closes.
 */
using ClientDealer._Utility;
using ClientDealer.Engines;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ClientDealer.View
{
    /// <summary>
    /// Interaction logic for SetSalePoint.xaml
    /// </summary>
    public partial class SetSalePoint : Window
    {
        private static readonly ILog logger = LogManager.GetLogger("LoginForm");
        private Entities.Configurations conf;
        private WebEngine we;

        /// <summary>
        /// Set to true only by a validated selection and read back through getStatus.
        /// </summary>
        private bool isOK = false;

        /// <summary>
        /// Public flag the caller checks after construction. It is false when loading the list
        /// threw, because the window still gets built in that case.
        /// </summary>
        public bool ready;

        /// <summary>
        /// "0" is the value both before any choice and after cancelling.
        /// </summary>
        private string currentSalePoint { get; set; } = "0";

        private List<Entities.WebEntities.GetSalePointResponse.Pdv> PDVlist;

        public SetSalePoint(Entities.Configurations conf, WebEngine we)
        {
            logger.Debug($"component initialization: start");

            try
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
                InitializeComponent();

                this.conf = conf;
                this.we = we;

                // Sorted by id. The combo box shows only the ids, while the full objects stay in
                // PDVlist for lookup and for getSalePointList.
                PDVlist = getPdlList().OrderBy(x => x.id).ToList();
                PVcbox.ItemsSource = PDVlist.Select(x => x.id).ToList();

                ready = true;
                logger.Debug("component initialization: end");
            }
            catch (myWebExceptions bug)
            {
                // Errors are reported here, not rethrown, so the caller has to check ready.
                ready = false;
                logger.Error(
                    $"myWebExceptions: " +
                    $"Message: {bug.Message}; " +
                    $"StackTrace: {bug.StackTrace}");

                MyMessageBox.Show(bug);
            }
            catch (Exception bug)
            {
                ready = false;
                logger.Error(
                    $"Exception: " +
                    $"Message: {bug.Message}; " +
                    $"StackTrace: {bug.StackTrace}");
                MyMessageBox.Show(bug.Message, "CertificateManager", "Login_Click");
            }

            // Runs on both success and failure paths.
            logger.Debug("component initialization: end");
        }

        #region External methods

        /// <summary>
        /// Metodo per avere il punto vendita selezionato
        /// </summary>
        /// <returns> String </returns>
        public string getCurrentSalePoint()
        {
            logger.Debug($"getCurrentSalePoint");
            return currentSalePoint;
        }

        public List<Entities.WebEntities.GetSalePointResponse.Pdv> getSalePointList()
        {
            logger.Debug($"getSalePointList");
            return PDVlist;
        }

        /// <summary>
        /// Metodo per ottenere lo stato del controllo dati
        /// </summary>
        /// <returns> bool </returns>
        public bool getStatus()
        {
            logger.Debug($"getStatus");
            return isOK;
        }

        #endregion External methods

        /// <summary>
        /// Metodo per ottenere lista pdl
        /// </summary>
        private List<Entities.WebEntities.GetSalePointResponse.Pdv> getPdlList()
        {
            logger.Debug("getPdlList: begin");
            
            // The wait cursor covers only the web request. The explicit Dispose in the catch
            // restores it before the error reaches the constructor's handlers.
            using (var wait = new WaitCursor()) 
            {
                try 
                {
                    return we.GetSalePoint().pdvs.ToList();
                }
                catch 
                {
                    wait.Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// Comando per chiusura popup senza conferma
        /// </summary>
        private void AnnullaButton_Click(object sender, RoutedEventArgs e)
        {
            logger.Debug($"CancelButton_Click");
            try
            {
                // Resets the choice, so a cancelled window always reports "0" and false.
                currentSalePoint = "0";
                isOK = false;
                Close();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Comando per chiusura popup con conferma
        /// </summary>
        private void SelezionaButton_Click(object sender, RoutedEventArgs e)
        {
            logger.Debug($"SelectButton_Click");
            try
            {
                // Index -1 means no list item is selected. That branch shows the same warning as
                // an unmatched value and keeps the window open.
                if (PVcbox.SelectedIndex != -1)
                {
                    // Checks that the selected value is still one of the loaded ids before storing
                    // it as a string.
                    if (PDVlist.Where(x => x.id.Equals(PVcbox.SelectedValue)).Any()) 
                    {
                        currentSalePoint = PVcbox.SelectedValue.ToString();
                        isOK = true;
                        Close();
                    }
                    else
                    {
                        MessageBox.Show(
                            $"Punto vendita non disponibile. {Environment.NewLine}" +
                            $"Inserire nuovamente l'identificativo PDV desiderato oppure selezionare un elemento dalla lista a disposizione." ,
                            $"Attenzione", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                }
                else
                {
                    MessageBox.Show(
                        $"Punto vendita non disponibile. {Environment.NewLine}" +
                        $"Inserire nuovamente l'identificativo PDV desiderato oppure selezionare un elemento dalla lista a disposizione." ,
                        $"Attenzione", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
