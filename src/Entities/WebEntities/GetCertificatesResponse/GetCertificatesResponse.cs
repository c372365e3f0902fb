/*
 * Reply to the certificate list request: a status header, three certificate counters and the
 * certificate array that ViewCertificates turns into CertificateData rows.
 */
namespace ClientDealer.Entities.WebEntities.GetCertificatesResponse {

    public class GetCertificatesResponse {
        public string type {
            get; set;
        }
        public string status {
            get; set;
        }
        public string message {
            get; set;
        }
        public int totalCertificates {
            get; set;
        }
        public int usedCertificates {
            get; set;
        }
        public int availableCertificates {
            get; set;
        }
        /// <summary>
        /// ViewCertificates loops over this array directly, so a null value makes its foreach
        /// throw.
        /// </summary>
        public Certificate[] certificates {
            get; set;
        }
    }

    /// <summary>
    /// Only idCertificate, certificateName, expirationDate, clientHostname and idPDV are copied
    /// into grid rows; idRPDV is not read there.
    /// </summary>
    public class Certificate {
        public string idCertificate {
            get; set;
        }
        public string certificateName {
            get; set;
        }
        public string expirationDate {
            get; set;
        }
        public string idRPDV {
            get; set;
        }
        public string idPDV {
            get; set;
        }
        public string clientHostname {
            get; set;
        }
    }

}
