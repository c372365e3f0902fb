/*
 * Request body for listing certificates; its only content is a nested Certificate carrying idRPDV.
 */
namespace ClientDealer.Entities.WebEntities.GetCertificatesRequest {
    public class GetCertificatesRequest {
        public Certificate certificate {
            get; set;
        }
    }

    public class Certificate {
        public string idRPDV {
            get; set;
        }
    }

}
