/*
 * Runs a two-step sign-in and then hands over to the main window. Login_Click checks the user name
 * and password against patterns from Configurations and then through lm.CheckLogin. On success,
 * setStep(true) locks the credential fields and opens the OTP field. OTP_Click checks the code the
 * same way, returns the controls to the credential step and shows the SetSalePoint dialog. Only a
 * confirmed sale point opens OperationForm with the same WebEngine and closes this window.
 * Failures are logged and shown through MyMessageBox.
 */
using ClientDealer._Utility;
using ClientDealer.Engines;
using ClientDealer.Entities;
using log4net;
using System;
using System.Net;
using System.Windows;

namespace ClientDealer.View
{
    /// <summary>
    /// Interaction logic for LoginForm.xaml: credentials, then the OTP, then the sale point.
    /// </summary>
    public partial class LoginForm : Window
    {
        private static readonly ILog logger = LogManager.GetLogger("LoginForm");
        /// <summary>
        /// conf, we and lm are built once in the constructor and shared by both steps; the same
        /// WebEngine is then passed on to SetSalePoint and OperationForm.
        /// </summary>
        private Configurations conf;
        private WebEngine we;
        private LoginManager lm;

        public LoginForm()
        {
            logger.Debug($"component initialization: start");
            try
            {
                InitializeComponent();
                conf = new Configurations();
                we = new WebEngine(conf);
                lm = new LoginManager(we);
                Versione.Content = $"Versione {conf.versione}";
                logger.Debug("component initialization: end");
            }
            catch (Exception bug)
            {
                logger.Error($"Exception: Message: {bug.Message}; StackTrace: {bug.StackTrace}");
                // A bare throw keeps the original stack trace, so whoever creates the window sees
                // the real failure after it has been logged.
                throw;
            }
        }

        /// <summary>
        /// Comando per la verifica delle credenziali
        /// </summary>
        private void Login_Click(object sender, RoutedEventArgs e)
        {
            logger.Debug($"Login_Click: start");
            try
            {
                // The || chain short-circuits: a user name or password that fails its pattern
                // never reaches CheckLogin, and every kind of failure shows the same message.
                if (!conf.UsernameR.IsMatch(Username.Text) || !conf.PasswordR.IsMatch(Password.Password)
                    || !lm.CheckLogin(new NetworkCredential(Username.Text, Password.Password)))
                {
                    MessageBox.Show($"Credenziali errate!", $"Attenzione", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }
                setStep(true);
                logger.Debug($"Login_Click: end");
            }
            catch (myWebExceptions bug)
            {
                // Gateway errors get the service-error box; the next catch handles everything else
                // with the class and method name.
                logger.Error($"myWebExceptions: Message: {bug.Message}; StackTrace: {bug.StackTrace}");
                MyMessageBox.Show(bug);
            }
            catch (Exception bug)
            {
                logger.Error($"Exception: Message: {bug.Message}; StackTrace: {bug.StackTrace}");
                MyMessageBox.Show(bug.Message, "LoginForm", "Login_Click");
            }
        }

        /// <summary>
        /// Comando per la verifica dell'OTP e la scelta del punto vendita
        /// </summary>
        private void OTP_Click(object sender, RoutedEventArgs e)
        {
            logger.Debug($"OTP_Click: start");
            try
            {
                if (!conf.OTPr.IsMatch(OTP.Text) || !lm.CheckOTP(OTP.Text))
                {
                    MessageBox.Show($"Codice OTP errato!", $"Attenzione", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    return;
                }

                // The OTP is spent: a cancelled choice starts again from the credentials.
                setStep(false);
                SetSalePoint setSalePoint = new SetSalePoint(conf, we);
                // When ready is false no dialog opens, and the window stays on the credential step
                // set just above.
                if (setSalePoint.ready)
                {
                    setSalePoint.ShowDialog();
                    if (setSalePoint.getStatus())
                    {
                        // Opening OperationForm before Close keeps a window open throughout, so
                        // under WPF's default OnLastWindowClose shutdown mode the application does
                        // not end; a cancelled dialog leaves this window open for a new login.
                        new OperationForm(we, setSalePoint.getCurrentSalePoint()).Show();
                        Close();
                    }
                }
                logger.Debug($"OTP_Click: end");
            }
            catch (myWebExceptions bug)
            {
                logger.Error($"myWebExceptions: Message: {bug.Message}; StackTrace: {bug.StackTrace}");
                MyMessageBox.Show(bug);
            }
            catch (Exception bug)
            {
                logger.Error($"Exception: Message: {bug.Message}; StackTrace: {bug.StackTrace}");
                MyMessageBox.Show(bug.Message, "LoginForm", "OTP_Click");
            }
        }

        /// <summary>
        /// Abilita l'inserimento dell'OTP (true) o delle credenziali (false)
        /// </summary>
        private void setStep(bool otp)
        {
            // One flag drives both groups: true disables the credential fields and Login and
            // enables the OTP pair, false does the reverse, so exactly one step is usable at a
            // time.
            Username.IsEnabled = Password.IsEnabled = LoginButton.IsEnabled = !otp;
            OTP.IsEnabled = OTPButton.IsEnabled = otp;
            // Cleared in both directions, so a spent or half-typed code is never left for the next
            // attempt.
            OTP.Text = "";
        }
    }
}
