/*
 * Error reply with the usual type/status/message header; the three certificate counters are typed
 * as object, so each can hold null or any payload value.
 */
namespace ClientDealer.Entities.WebEntities.Response.ErrroResponse {
    public class ErrroResponse {
        public string type {
            get; set;
        }
        public string status {
            get; set;
        }
        public string message {
            get; set;
        }
        public object totalCertificates {
            get; set;
        }
        public object usedCertificates {
            get; set;
        }
        public object availableCertificates {
            get; set;
        }
    }
}
