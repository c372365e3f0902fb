/*
 * Checks against the local gateway process that a certificate is found by CheckCertificate once it
 * has been issued for sale point 1001 and installed with its root and intermediate chain, and is
 * no longer found after removeOldCert. The credential carries the current Windows user name.
 */
using ClientDealer._Utility;
using ClientDealer.Engines;
using System;
using Xunit;

namespace ClientDealer.Tests {
    [Collection("gateway")]
    public class CertificateManagerTests {
        private readonly GatewayFixture gateway;

        public CertificateManagerTests(GatewayFixture gateway) {
            this.gateway = gateway;
        }

        [Fact]
        public void An_installed_certificate_is_found_until_removed() {
            var we = gateway.Authorised("dealer1", "Prova.2026!");
            var cred = new MyNetworkCredential(Environment.UserName, "", "", IntPtr.Zero);
            var cm = new CertificateManager(we.credential.UserName);

            var response = we.CreateCertificate("1001");
            cm.InstallCertificate(cred, response.certificate.keyStore, response.rootCertificates, response.intermediateCertificates);
            Assert.True(cm.CheckCertificate(cred));

            cm.removeOldCert(cred);
            Assert.False(cm.CheckCertificate(cred));
        }
    }
}
