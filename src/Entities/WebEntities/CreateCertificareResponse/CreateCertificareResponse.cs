/*
 * Shapes the reply to a certificate creation request: a type/status/message header, the created
 * certificate, three certificate counters and two arrays of chain certificates. All members are
 * public settable properties, so a serializer matching by property name binds each payload key to
 * the name as written; renaming one changes that binding.
 */
namespace ClientDealer.Entities.WebEntities.CreateCertificareResponse {
    public class CreateCertificareResponse {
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
        public int totalCertificates {
            get; set;
        }
        public int usedCertificates {
            get; set;
        }
        public int availableCertificates {
            get; set;
        }
        public string[] rootCertificates {
            get; set;
        }
        public string[] intermediateCertificates {
            get; set;
        }
    }

    /// <summary>
    /// Unlike the Certificate classes in the other request and response namespaces, this one also
    /// carries attivationDate, keyStore and isValid, and isValid is a string rather than a bool.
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
        public string idPDV {
            get; set;
        }
        public string clientHostname {
            get; set;
        }

        public string keyStore {
            get; set;
        }

        public string isValid {
            get; set;
        }
    }
}
