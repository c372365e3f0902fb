/*
 * Main window for the sale point chosen at login. The constructor fills the install tab and the
 * view tab with controls that share the authenticated WebEngine. It keeps the ViewCertificates
 * control so setAlertButton can ask it which sale points use more certificates than they were
 * assigned. That list is stored, so the button's text and its click message name the same sale
 * points.
 */
using ClientDealer.Engines;
using ClientDealer.View.Controls;
using log4net;
using System;
using System.Collections.Generic;
using System.Windows;

namespace ClientDealer.View
{
    /// <summary>
    /// Interaction logic for OperationForm.xaml: the main window after login, for the chosen sale
    /// point.
    /// </summary>
    public partial class OperationForm : Window
    {
        private static readonly ILog logger = LogManager.GetLogger("OperationForm");
        private ViewCertificates viewCertificates;
        private List<string> inconsistentSP = new List<string>();

        public OperationForm(WebEngine we, string salePoint)
        {
            logger.Debug($"component initialization: start");
            try
            {
                InitializeComponent();
                Title += $" - punto vendita {salePoint}";
                InstallTab.Content = new InstallCertificate(we, salePoint);
                // Must be assigned before setAlertButton runs, since that method reads
                // viewCertificates.
                viewCertificates = new ViewCertificates(we, salePoint);
                ViewTab.Content = viewCertificates;
                setAlertButton();
                logger.Debug("component initialization: end");
            }
            catch (Exception bug)
            {
                logger.Error($"Exception: Message: {bug.Message}; StackTrace: {bug.StackTrace}");
                throw;
            }
        }

        /// <summary>
        /// Mostra l'avviso quando ci sono punti vendita con più certificati utilizzati che assegnati
        /// </summary>
        public void setAlertButton()
        {
            logger.Debug($"setAlertButton: start");
            inconsistentSP = viewCertificates.getInconsistentSP();
            AlertButton.Content = $"Attenzione: punti vendita con più certificati utilizzati che assegnati: {string.Join(", ", inconsistentSP)}";
            // For a list of 1001 and 1002 the button reads "...: 1001, 1002" and is shown; an
            // empty list collapses it, so the text with nothing after the colon is never visible.
            AlertButton.Visibility = inconsistentSP.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AlertButton_Click(object sender, RoutedEventArgs e)
        {
            // Uses the list from the last setAlertButton call, not a fresh query, so it matches
            // the button text.
            MessageBox.Show(
                $"I punti vendita {string.Join(", ", inconsistentSP)} hanno più certificati utilizzati che assegnati. " +
                $"Revocare i certificati in eccesso dalla sezione \"I miei certificati\".",
                $"Attenzione", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
