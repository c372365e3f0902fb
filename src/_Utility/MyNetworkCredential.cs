using System;
using System.Net;

namespace ClientDealer._Utility {
    /// <summary>
    /// The Windows user a certificate is installed for: its credentials and, when it is not the
    /// logged-in user, the LogonUser token that CertificateManager impersonates.
    /// </summary>
    public class MyNetworkCredential {
        public NetworkCredential cred;
        public IntPtr token;

        public MyNetworkCredential(string user, string password, string domain, IntPtr token) {
            this.cred = new NetworkCredential(user, password, domain);
            this.token = token;
        }
    }
}
