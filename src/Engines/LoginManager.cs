/*
 * Wraps the WebEngine login and one-time-password checks. Each method shows a WaitCursor for the
 * duration of the call and logs the boolean result at debug level. On any exception it logs the
 * message and stack trace, then rethrows the exception unchanged. Both methods use the WebEngine
 * passed to the constructor.
 */
using ClientDealer._Utility;
using log4net;
using System;
using System.Net;

namespace ClientDealer.Engines {
    public class LoginManager {
        private WebEngine we;
        private ILog logger = LogManager.GetLogger("LoginManager");

        public LoginManager(WebEngine we) {
            logger.Debug("class initialization: start");
            this.we = we;
            logger.Debug("class initialization: end");
        }

        public bool CheckLogin(NetworkCredential creds) {
            logger.Debug("CheckLogin: start");
            using (WaitCursor wait = new WaitCursor()) {
                try {
                    // A false result is returned like any other value; only exceptions take the
                    // error path below.
                    var res = this.we.Login(creds);
                    logger.Debug($"CheckLogin: request ok, response: {res}");
                    return res;
                } catch (Exception e) {
                    logger.Error($"Exception: Message: {e.Message}; StackTrace: {e.StackTrace}");
                    // Disposes the WaitCursor before the rethrow leaves the using block.
                    wait.Dispose();
                    throw;
                }
            }
        }

        public bool CheckOTP(string OTP) {
            logger.Debug("CheckOTP: start");
            using (WaitCursor wait = new WaitCursor()) {
                try {
                    var res = this.we.VerifyOTP(OTP);
                    logger.Debug($"CheckOTP: request ok, response: {res}");
                    return res;
                } catch (Exception e) {
                    logger.Error($"Exception: Message: {e.Message}; StackTrace: {e.StackTrace}");
                    wait.Dispose();
                    throw;
                }
            }
        }
    }
}
