/*
 * Reply listing sale points; ViewCertificates sorts pdvs by id and puts its own <All> entry first.
 */
namespace ClientDealer.Entities.WebEntities.GetSalePointResponse {
    public class GetSalePointResponse {
        public string type {
            get; set;
        }
        public string status {
            get; set;
        }
        public string message {
            get; set;
        }
        public Pdv[] pdvs {
            get; set;
        }
    }

    public class Pdv {
        public string id {
            get; set;
        }
        public int nCertificates {
            get; set;
        }
        /// <summary>
        /// Declared as object; ViewCertificates overwrites it with an int count and reads it back
        /// through int.Parse of ToString.
        /// </summary>
        public object usedCertificates {
            get; set;
        }      
    }

}
