/*
 * Holds one read-only grid row per certificate; the constructor sets all five string values once.
 */
namespace ClientDealer.Entities {
    internal class CertificateData {
        public string Name {
            get;
        }
        public string Thumbprint {
            get;
        }
        public string Computer {
            get;
        }
        public string Scadenza {
            get;
        }
        public string PVendita {
            get;
        }

        /// <summary>
        /// Parameter names differ from the property names: Machine fills Computer and Expiration
        /// fills Scadenza.
        /// </summary>
        public CertificateData(string Name, string ThumbPrint, string Machine, string Expiration, string PVendita) {
            this.Name = Name;
            this.Thumbprint = ThumbPrint;
            this.Computer = Machine;
            this.Scadenza = Expiration;
            this.PVendita = PVendita;
        }
    }
}
