/*
 * Login reply carrying only a token string.
 */
namespace ClientDealer.Entities.WebEntities {
    internal class LoginResponse {
        public string token {
            get; set;
        }
    }
}
