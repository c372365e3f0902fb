/*
 * Request body for creating a certificate: one nested Certificate carrying idRPDV, idPDV and the
 * client hostname.
 */
namespace ClientDealer.Entities.WebEntities.CreateCertificateRequest {
    public class CreateCertificateRequest {
        public Certificate certificate {
            get; set;
        }
    }

    public class Certificate {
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
