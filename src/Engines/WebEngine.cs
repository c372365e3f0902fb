/*
 * Client for the dealer REST service that keeps one authenticated session in the public credential
 * field. Calls must follow an order. Login sends Basic credentials and stores the returned
 * Set-Cookie value in credential.Domain. VerifyOTP sends that cookie with the OTP and replaces
 * Domain with the token from the response's Authorization header. Every later API call sends
 * Domain as its Authorization header and stores the token returned with the response, so each
 * token is used once and then rolled forward. checkStatusCode turns every failed response into an
 * exception, and bodies that parse but lack the expected payload are reread as ErrroResponse and
 * thrown as myWebExceptions.
 */
using ClientDealer.Entities;
using ClientDealer.Entities.WebEntities.CreateCertificareResponse;
using ClientDealer.Entities.WebEntities.Request;
using log4net;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Linq;
using System.Net;
using System.Text;
using ClientDealer.Entities.WebEntities.Response.ErrroResponse;
using ClientDealer._Utility;
using System.Security.Authentication;

namespace ClientDealer.Engines
{
    public class WebEngine
    {
        /// <summary>
        /// One client bound to the configured base URL and shared by every request, so all paths
        /// below are relative to that URL.
        /// </summary>
        private RestClient client;

        /// <summary>
        /// UserName and Password come from Login; Domain is reused to carry the session value: the
        /// cookie after Login, then the current rolling token. It stays null until Login succeeds,
        /// so other methods called earlier fail with a null reference.
        /// </summary>
        public NetworkCredential credential;
        private readonly ILog logger = LogManager.GetLogger("WebEngine");

        /// <summary>
        /// Il costruttore istanza il client che verrà utilizzato durante le operazioni con il servizio web.
        /// </summary>
        /// <param name="c">Configurazione con l'indirizzo base del servizio</param>
        public WebEngine(Configurations c)
        {
            logger.Debug("component initialization: start");
            try
            {
                this.client = new RestClient(c.baseURL);
                // The cookie container keeps cookies set by responses and sends them on later
                // requests through this client.
                this.client.CookieContainer = new System.Net.CookieContainer();
            }
            catch (Exception) { throw; }

            logger.Debug("component initialization: end");
        }

        /// <summary>
        /// Metodo usdao per verificare le credenziali previste, acquisisce un tocken.
        /// </summary>
        /// <param name="credentials">Credenziali immesse dall'utente</param>
        /// <returns>True se le credenziali sono accettate</returns>
        public bool Login(NetworkCredential credentials)
        {
            logger.Debug("Login Request: start");
            logger.Debug("UserName " + credentials.UserName);

            try
            {
                var req = new RestSharp.RestRequest("v1/accessmanager/verifycredentials", Method.POST);

                // Standard Basic scheme: "user:pass" in UTF-8 becomes "Basic dXNlcjpwYXNz".
                byte[] byteOrgCredential = Encoding.UTF8.GetBytes(credentials.UserName + ":" + credentials.Password);
                req.AddHeader("Authorization", "Basic " + System.Convert.ToBase64String(byteOrgCredential));

                var res = client.Post(req);
                // A 401 is handled before checkStatusCode, because that method would turn it into
                // an AuthenticationException instead of a false result.
                if (res.StatusCode.Equals(HttpStatusCode.Unauthorized))
                {
                    logger.Debug("Login Request: negative response");
                    return false;
                }

                checkStatusCode(res);

                // The first Set-Cookie header is kept as the session value; First throws if the
                // response has none, and the exception is logged and rethrown.
                var token = res.Headers.Where(x => x.Name.Equals("Set-Cookie")).Select(x => x.Value).First();
                credential = new NetworkCredential(credentials.UserName, credentials.Password, token.ToString());

                logger.Debug("Login Request: positive response");
                return true;
            }
            catch (Exception e)
            {
                logger.Error("Exception: Message: " + e.Message + "; StackTrace: " + e.StackTrace);

                throw;
            }
        }

        /// <summary>
        /// Must follow a successful Login. It sends the stored cookie, passes the OTP as the raw
        /// Authorization value, and on success swaps Domain for the token in the Authorization
        /// response header; a 401 returns false and leaves the cookie in place.
        /// </summary>
        public bool VerifyOTP(string OTP)
        {
            logger.Debug("VerifyOTP Request: start");
            try
            {
                var req = new RestSharp.RestRequest("v1/verifyOTP", Method.POST);
                req.AddHeader("Cookie", credential.Domain);
                req.AddHeader("Authorization", OTP);

                var res = client.Post(req);
                if (res.StatusCode.Equals(HttpStatusCode.Unauthorized))
                {
                    logger.Debug("VerifyOTP Request: negative response");
                    return false;
                }
                checkStatusCode(res);

                var token = res.Headers.Where(x => x.Name.Equals("Authorization")).Select(x => x.Value).First();
                credential = new NetworkCredential(credential.UserName, credential.Password, token.ToString());

                logger.Debug("VerifyOTP Request: positive response");
                return true;
            }
            catch (Exception e)
            {
                logger.Error("Exception: Message: " + e.Message + "; StackTrace: " + e.StackTrace);

                throw;
            }
        }

        /// <summary>
        /// Requires VerifyOTP to have stored a token. It asks the service to issue a certificate
        /// for the logged-in idRPDV, this host name and the chosen sale point, and returns the
        /// parsed body containing the certificate.
        /// </summary>
        public CreateCertificareResponse CreateCertificate(string selectedSalePoint)
        {
            logger.Debug("CreateCertificate Request: start");
            logger.Debug("idRPDV: " + credential.UserName);
            logger.Debug("clientHostname: "+System.Environment.MachineName);
            logger.Debug("idPDV: " + selectedSalePoint);

            try
            {
                var _t = new ClientDealer.Entities.WebEntities.CreateCertificateRequest.CreateCertificateRequest()
                {
                    certificate = new ClientDealer.Entities.WebEntities.CreateCertificateRequest.Certificate()
                    {
                        idRPDV = credential.UserName,
                        clientHostname = Environment.MachineName,
                        idPDV = selectedSalePoint
                    }
                };

                var req = new RestSharp.RestRequest("v1/service/rest/EnforcementDealerApi/createCertificate", Method.POST);
                req.AddHeader("Content-Type", "application/json");
                req.AddHeader("Authorization", credential.Domain);
                req.AddJsonBody(_t);

                var res = client.Post(req);
                checkStatusCode(res);

                var response = Newtonsoft.Json.JsonConvert.DeserializeObject<CreateCertificareResponse>(res.Content);
                // A 200 response can still carry an error body. A missing certificate object means
                // the body is reread as ErrroResponse, logged field by field and thrown.
                if (response.certificate == null)
                {
                    var e = JsonConvert.DeserializeObject<ErrroResponse>(res.Content);
                        
                    logger.Error("response.certificate == null");
                    logger.Error("Type: " + e.type);
                    logger.Error("Status: " + e.status);
                    logger.Error("Message: " + e.message);
                    logger.Error("RES contet: " + res.Content);
                    
                    throw new myWebExceptions(e);
                }

                // The token is rotated only after the body is accepted, so on an error Domain
                // keeps the previous token.
                var t = res.Headers.Where(x => x.Name.Equals("Authorization"));
                credential.Domain = t.Select(x => x.Value).First().ToString();

                logger.Debug("CreateCertificate Request: end");
                return response;
            }
            catch (Exception e)
            {
                logger.Error("Exception: Message: " + e.Message + "; StackTrace: " + e.StackTrace);

                throw;
            }
        }

        public ClientDealer.Entities.WebEntities.GetSalePointResponse.GetSalePointResponse GetSalePoint()
        {
            logger.Debug("GetSalePoint Request: start");
            logger.Debug("idRPDV: " + credential.UserName);

            try
            {
                // The request carries only idRPDV, taken from the logged-in user name.
                var _t = new GetSalePointRequest() { certificate = new ClientDealer.Entities.WebEntities.Request.Certificate { idRPDV = credential.UserName } };

                var req = new RestSharp.RestRequest("v1/service/rest/EnforcementDealerApi/getSalePoints", Method.POST);
                req.AddHeader("Content-Type", "application/json");
                req.AddHeader("Authorization", credential.Domain);
                req.AddJsonBody(_t);

                var res = client.Post(req);
                checkStatusCode(res);

                var response = Newtonsoft.Json.JsonConvert.DeserializeObject<ClientDealer.Entities.WebEntities.GetSalePointResponse.GetSalePointResponse>(res.Content);
                // Same rule as CreateCertificate: a null pdvs list means the 200 body is an error
                // description.
                if(response.pdvs == null)
                {
                    var e = JsonConvert.DeserializeObject<ErrroResponse>(res.Content);

                    logger.Error("response.pdvs == null");
                    logger.Error("Type: " + e.type);
                    logger.Error("Status: " + e.status);
                    logger.Error("Message: " + e.message);
                    logger.Error("RES contet: " + res.Content);
                    
                    throw new myWebExceptions(e);
                }

                var t = res.Headers.Where(x => x.Name.Equals("Authorization"));
                credential.Domain = t.Select(x => x.Value).First().ToString();

                logger.Debug("GetSalePoint Request: start");
                return response;
            }
            catch (Exception e)
            {
                logger.Error("Exception: Message: " + e.Message + "; StackTrace: " + e.StackTrace);
                throw;
            }
        }

        public ClientDealer.Entities.WebEntities.GetCertificatesResponse.GetCertificatesResponse GetCertificates()
        {
            logger.Debug("GetCertificates Request: start");
            logger.Debug("idRPDV: " + credential.UserName);

            try
            {
                var _t = new ClientDealer.Entities.WebEntities.GetCertificatesRequest.GetCertificatesRequest()
                {
                    certificate = new ClientDealer.Entities.WebEntities.GetCertificatesRequest.Certificate()
                    {
                        idRPDV = credential.UserName
                    }
                };

                var req = new RestSharp.RestRequest("v1/service/rest/EnforcementDealerApi/getCertificates", Method.POST);
                req.AddHeader("Content-Type", "application/json");
                req.AddHeader("Authorization", credential.Domain);
                req.AddJsonBody(_t);

                var res = client.Post(req);
                checkStatusCode(res);

                var response = Newtonsoft.Json.JsonConvert.DeserializeObject<ClientDealer.Entities.WebEntities.GetCertificatesResponse.GetCertificatesResponse>(res.Content);
                // A missing certificates list is thrown as myWebExceptions without the
                // field-by-field logging of the other calls.
                if(response.certificates == null)
                {
                    var e = JsonConvert.DeserializeObject<ErrroResponse>(res.Content);
                    throw new myWebExceptions(e);
                }

                var t = res.Headers.Where(x => x.Name.Equals("Authorization"));
                credential.Domain = t.Select(x => x.Value).First().ToString();


                logger.Debug("GetCertificates Request: end");
                return response;
            }
            catch (Exception e)
            {
                logger.Error("Exception: Message: " + e.Message + "; StackTrace: " + e.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Revokes one certificate by id for the logged-in idRPDV, always giving keyCompromise as
        /// the reason. It returns nothing and signals every failure by throwing.
        /// </summary>
        public void RevokeCertificate(string idCertificate)
        {
            logger.Debug("RevokeCertificate Request: start");
            logger.Debug("idRPDV: " + credential.UserName);
            logger.Debug("revokeReason: keyCompromise");
            logger.Debug("idCertificate: " + idCertificate);



            try
            {
                var _t = new ClientDealer.Entities.WebEntities.RevokeCertificateRequest.RevokeCertificateRequest()
                {
                    certificate = new ClientDealer.Entities.WebEntities.RevokeCertificateRequest.Certificate()
                    {
                        idCertificate = idCertificate,
                        idRPDV = credential.UserName,
                        revokeReason = "keyCompromise"
                    }
                };

                var req = new RestSharp.RestRequest("v1/service/rest/EnforcementDealerApi/revokeCertificate", Method.POST);
                req.AddHeader("Content-Type", "application/json");
                req.AddHeader("Authorization", credential.Domain);
                req.AddJsonBody(_t);

                var res = client.Post(req);
                checkStatusCode(res);

                // Unlike the other calls, the token is rotated before the body is checked, so
                // Domain is updated even when the revocation is then rejected.
                var t = res.Headers.Where(x => x.Name.Equals("Authorization"));
                credential.Domain = t.Select(x => x.Value).First().ToString();

                var response = JsonConvert.DeserializeObject<ClientDealer.Entities.WebEntities.RevokeCertificateResponse.RevokeCertificateResponse>(res.Content);
                if (response.certificate == null)
                {
                    var e = JsonConvert.DeserializeObject<ErrroResponse>(res.Content);

                    logger.Error("response.certificate == null");
                    logger.Error("Type: " + e.type);
                    logger.Error("Status: " + e.status);
                    logger.Error("Message: " + e.message);
                    logger.Error("RES contet: " + res.Content);
                    
                    throw new myWebExceptions(e);
                }

                // Status is matched as a substring: "OK" passes, and so does any value containing
                // it, while "KO" fails and is thrown as myWebExceptions.
                if (response.status.Contains("OK") == false)
                {
                    var e = JsonConvert.DeserializeObject<ErrroResponse>(res.Content);
                    throw new myWebExceptions(e);
                }
                else
                    logger.Debug("RevokeCertificate Request: end");
            }
            catch (Exception e)
            {
                logger.Error("Exception: Message: " + e.Message + "; StackTrace: " + e.StackTrace);

                throw;
            }
        }

        /// <summary>
        /// Shared response gate for every call. It returns silently only on a clean 200 and
        /// otherwise throws one of three exception kinds, so callers can tell an authentication
        /// failure, a server error and everything else apart.
        /// </summary>
        private void checkStatusCode(IRestResponse res)
        {
            logger.Debug("checkStatusCode: start");
            // Any status other than 200 fails, including 201 or 204. A transport failure such as
            // an unreachable host sets ErrorException and is also caught here.
            if (res.ErrorException != null || res.ErrorMessage != null || res.StatusCode != System.Net.HttpStatusCode.OK)
            {
                logger.Warn("checkStatusCode: request KO..");

                if (res.StatusCode.Equals(HttpStatusCode.Unauthorized))
                {
                    logger.Error("checkStatusCode: Unauthorized.");
                    throw new AuthenticationException("Credenziali o token di autenticazione non riconosciuti.");
                }
                // For a 500 the raw body text is passed to myWebExceptions unparsed.
                if (res.StatusCode.Equals(HttpStatusCode.InternalServerError))
                {
                    logger.Error("checkStatusCode: InternalServerError.");
                    throw new myWebExceptions(res.Content);
                }

                logger.Warn("checkStatusCode: generic error.");

                // "-" stands in when there is no transport exception. For example, a 404 without
                // one produces the message "Message: -. StackTrace: -" followed by the body.
                var err1 = "-";
                var err2 = "-";

                if (res.ErrorException != null)
                {
                    err1 = res.ErrorException.Message;
                    err2 = res.ErrorException.StackTrace;
                }

                logger.Error("Exception: Message: " + err1 + "; StackTrace: " + err2);
                throw new Exception("Errore durante l'esecuzione della richeista. Message: " + err1 + ". StackTrace: " + err2 + " \n Altre info: " + res.Content);
            }

            logger.Debug("checkStatusCode: reuqest OK");
        }
    }
}
