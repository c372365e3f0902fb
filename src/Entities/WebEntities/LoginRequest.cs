/*
 * Login body built from a NetworkCredential, copying its UserName and Password into username and
 * password.
 */
using System.Net;

namespace ClientDealer.Entities.WebEntities {
    internal class LoginRequest {
        public string username {
            get; set;
        }

        public string password {
            get; set;
        }

        public LoginRequest(NetworkCredential credentials) {
            this.username = credentials.UserName;
            this.password = credentials.Password;
        }
    }
}
