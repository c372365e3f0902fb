/*
 * Sale point request body whose nested Certificate carries only idRPDV.
 */
namespace ClientDealer.Entities.WebEntities.Request {
    public class GetSalePointRequest {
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
