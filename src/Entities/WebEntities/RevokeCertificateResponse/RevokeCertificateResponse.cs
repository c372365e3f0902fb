/*
 * Reply to a revocation: a status header plus the revoked certificate's details, including
 * certificateContent as a string.
 */
namespace ClientDealer.Entities.WebEntities.RevokeCertificateResponse {
    public class RevokeCertificateResponse {
        public string type {
            get; set;
        }
        public string status {
            get; set;
        }
        public string message {
            get; set;
        }
        public Certificate certificate {
            get; set;
        }
    }

    /// <summary>
    /// Compared with the creation reply's Certificate, this one has certificateContent in place of
    /// keyStore and lacks idPDV and isValid.
    /// </summary>
    public class Certificate {
        public string idCertificate {
            get; set;
        }
        public string certificateName {
            get; set;
        }
        public string attivationDate {
            get; set;
        }
        public string expirationDate {
            get; set;
        }
        public string idRPDV {
            get; set;
        }
        public string clientHostname {
            get; set;
        }
        public string certificateContent {
            get; set;
        }
    }
}
