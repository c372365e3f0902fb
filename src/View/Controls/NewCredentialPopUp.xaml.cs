/*
 * A modal dialog that checks a Windows username, domain and password with the Win32 LogonUser
 * call. On success it stores them with the logon token in cred and closes itself. Callers read
 * isAuth and cred after ShowDialog returns; isAuth stays 0 when the window is cancelled or closed.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;

namespace ClientDealer.View.Controls
{
    /// <summary>
    /// Interaction logic for NewCredentialPopUp.xaml
    /// </summary>
    public partial class NewCredentialPopUp : Window
    {
        /// <summary>
        /// Win32 values for the default logon provider and an interactive logon.
        /// </summary>
        const int LOGON32_PROVIDER_DEFAULT = 0;
        const int LOGON32_LOGON_INTERACTIVE = 2;
        /// <summary>
        /// Raw return value of LogonUser. Callers treat 1 as authenticated; it starts at 0, and
        /// cred stays null unless that check passes.
        /// </summary>
        public int isAuth;
        public _Utility.MyNetworkCredential cred;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int LogonUser(
            String lpszUserName,
            String lpszDomain,
            String lpszPassword,
            int dwLogonType,
            int dwLogonProvider,
            ref IntPtr phToken);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private extern static bool CloseHandle(IntPtr handle);

        public NewCredentialPopUp()
        {
            InitializeComponent();
            isAuth = 0;
        }

        /// <summary>
        /// Comando per controllo credenziali
        /// </summary>
        [System.Security.Permissions.PermissionSetAttribute(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
        private void CheckButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                IntPtr token = IntPtr.Zero;
                // token is filled by LogonUser only on success, and on success it is handed to the
                // credential object.
                isAuth = LogonUser(Username.Text, Dominio.Text, Password.Password, LOGON32_LOGON_INTERACTIVE, LOGON32_PROVIDER_DEFAULT, ref token);

                // A failed logon keeps the window open, so the user can correct the fields and try
                // again.
                if (isAuth == 1)
                {
                    cred = new _Utility.MyNetworkCredential(Username.Text, Password.Password, Dominio.Text, token);
                    // Closing here makes ShowDialog return in the caller with isAuth already 1.
                    Close();
                }
                else
                {
                    MessageBox.Show($"Credenziali errate!", $"Attenzione", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Comando per chiusura popup
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Close();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Comando per visualizzare il messaggio di aiuto
        /// </summary>
        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MessageBox.Show(
                    $"Il parametro è necessario solamente per utenze di dominio. " +
                    $"Nel caso di utenze locali utilizzare il carattere di default '.' " +
                    $"oppure specificare l'hostanme della macchina.",
                    $"Info", MessageBoxButton.OK, MessageBoxImage.Question);
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
