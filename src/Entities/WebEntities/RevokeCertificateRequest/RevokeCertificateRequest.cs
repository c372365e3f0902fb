/*
 * Revocation request body: the certificate id, a revocation reason and idRPDV, nested under
 * certificate.
 */
namespace ClientDealer.Entities.WebEntities.RevokeCertificateRequest {
    public class RevokeCertificateRequest {
        public Certificate certificate {
            get; set;
        }
    }

    public class Certificate {
        public string idCertificate {
            get; set;
        }
        public string revokeReason {
            get; set;
        }
        public string idRPDV {
            get; set;
        }
    }
}
