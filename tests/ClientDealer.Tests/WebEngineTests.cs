/*
 * Exercises WebEngine against the gateway process of GatewayFixture. Every test shares that one
 * process, so certificates created here stay in its memory for the rest of the collection and
 * count against the quotas.
 */
using ClientDealer._Utility;
using ClientDealer.Engines;
using ClientDealer.Entities;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using Xunit;

namespace ClientDealer.Tests {
    [Collection("gateway")]
    public class WebEngineTests {
        private readonly GatewayFixture gateway;

        public WebEngineTests(GatewayFixture gateway) {
            this.gateway = gateway;
        }

        [Fact]
        public void Login_and_OTP_refuse_wrong_values_and_then_authorise() {
            var we = new WebEngine(new Configurations());
            // A wrong password is expected to give false, not an exception.
            Assert.False(we.Login(new NetworkCredential("dealer1", "Sbagliata1")));

            var otp = gateway.Login(we, "dealer1", "Prova.2026!");
            // Adding one modulo 1000000 always yields a different six-digit code: 999999 becomes
            // 000000.
            Assert.False(we.VerifyOTP(((int.Parse(otp) + 1) % 1000000).ToString("D6")));
            // The gateway drops the session only when the OTP matches, so the right code still
            // works after a wrong one.
            Assert.True(we.VerifyOTP(otp));
            Assert.NotEmpty(we.GetSalePoint().pdvs);
        }

        [Fact]
        public void A_token_the_gateway_does_not_know_is_refused() {
            var we = gateway.Authorised("dealer1", "Prova.2026!");
            we.credential.Domain = "sconosciuto";
            Assert.Throws<AuthenticationException>(() => we.GetCertificates());
        }

        [Fact]
        public void GetSalePoint_returns_the_sale_points_with_their_quotas() {
            var pdvs = gateway.Authorised("dealer1", "Prova.2026!").GetSalePoint().pdvs;
            // Sorted so the assertion does not depend on the order in which the gateway lists the
            // sale points.
            Assert.Equal(new[] { "1001:2", "1002:1" }, pdvs.Select(p => p.id + ":" + p.nCertificates).OrderBy(x => x));
        }

        [Fact]
        public void CreateCertificate_past_the_sale_point_quota_gives_the_gateway_message() {
            var we = gateway.Authorised("dealer2", "Segreta_99");
            we.CreateCertificate("2001");
            // The gateway checks the sale point quota before the overall total, so the second
            // certificate on 2001 gets this per-sale-point message.
            var e = Assert.Throws<myWebExceptions>(() => we.CreateCertificate("2001"));
            Assert.Equal("Numero massimo certificati del punto vendita 2001 raggiunto.", e.Message);
        }

        [Fact]
        public void A_revoked_certificate_stays_listed_with_idPDV_minus_one() {
            var we = gateway.Authorised("dealer1", "Prova.2026!");
            var id = we.CreateCertificate("1002").certificate.idCertificate;
            Assert.Equal("1002", we.GetCertificates().certificates.Single(c => c.idCertificate == id).idPDV);

            we.RevokeCertificate(id);
            // Revoking sets idPDV to "-1", but getCertificates still lists every certificate of
            // the user.
            Assert.Equal("-1", we.GetCertificates().certificates.Single(c => c.idCertificate == id).idPDV);
            Assert.Throws<myWebExceptions>(() => we.RevokeCertificate("sconosciuto"));
        }
    }
}
