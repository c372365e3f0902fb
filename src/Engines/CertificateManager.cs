/*
 * Installs, checks and removes the client certificate for one idRPDV on this machine, along with
 * the chain certificates it needs. The constructor fixes the subject searched for and the PFX
 * password, both derived from idRPDV. Each public method may first impersonate the user behind a
 * Windows token and rebuild the CurrentUser personal store, so the work lands in that user's
 * store. Its finally block then disposes the impersonation context to return the thread to its own
 * identity. TheStore and impersonationContext are instance state that every call overwrites, so
 * calls on one instance should not overlap.
 */
using ClientDealer._Utility;
using log4net;
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace ClientDealer.Engines
{
    public class CertificateManager
    {
        /// <summary>
        /// Personal store of the current user, replaced with a new instance whenever a non-zero
        /// token is passed in; InstallCertificate and removeOldCert close and dispose it at the
        /// end, and only the token branch of each method builds a fresh one.
        /// </summary>
        private X509Store TheStore;
        private string idRPDV;
        private NetworkCredential lockCert;
        /// <summary>
        /// Set only when a caller passes a non-zero token; every method's finally block disposes
        /// it, which ends the impersonation started in that method.
        /// </summary>
        private WindowsImpersonationContext impersonationContext;
        private readonly ILog logger = LogManager.GetLogger("CertificateManager");
        /// <summary>
        /// A null idRPDV makes ToLower throw inside the try, so the error is logged and rethrown
        /// and no instance is created.
        /// </summary>
        internal CertificateManager(string idRPDV)
        {
            logger.Debug("class initialization: start");
            try
            {
                this.idRPDV = idRPDV;
                // The password is the lowercased idRPDV and is later used to open the PFX in
                // InstallCertificate, e.g. idRPDV "ABC123" gives password "abc123"; the user name
                // stays empty.
                this.lockCert = new NetworkCredential(string.Empty, idRPDV.ToLower());
                this.TheStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            }
            catch (Exception e)
            {
                logger.Error("Exception: Message: " + e.Message + "; StackTrace: " + e.StackTrace);
                throw;
            }
            logger.Debug("class initialization: end");
        }

        internal bool CheckCertificate(MyNetworkCredential cred)
        {
            logger.Debug("CheckCertificate: start");
            try
            {

                // A zero token means no impersonation: the store created in the constructor, or by
                // an earlier call, is used under the process identity.
                if (cred.token != System.IntPtr.Zero)
                {
                    this.impersonationContext = System.Security.Principal.WindowsIdentity.Impersonate(cred.token);
                    this.TheStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);  // needs reinitalization of TheStore object
                }
                this.TheStore.Open(OpenFlags.ReadOnly);

                // Subject is idRPDV joined to the machine name, e.g. "ABC123" on host "PC01"
                // searches for "ABC123_PC01".
                var searchForSubject = idRPDV + "_" + Environment.MachineName;
                // FindBySubjectName matches by substring within the subject name, and validOnly
                // false also counts expired or untrusted certificates, so any stored match makes
                // the check pass.
                X509Certificate2Collection certFcollection = this.TheStore.Certificates.Find(X509FindType.FindBySubjectName, searchForSubject, false);
                
                this.TheStore.Close();

                logger.Debug("CheckCertificate: end");
                return certFcollection.Count > 0;
            }
            catch (Exception e)
            {
                logger.Error("Exception: Message: " + e.Message + "; StackTrace: " + e.StackTrace);
                throw;
            }
            finally
            {
                logger.Debug("CheckCertificate: end");
                // Disposing reverts the thread to its own identity; the empty catch swallows any
                // failure here, including when no context was started by this call.
                try { this.impersonationContext.Dispose(); }
                catch (Exception) {}
            }
        }

        /// <summary>
        /// Installs in three steps: root certificates into the machine Root store, intermediates
        /// into the machine CertificateAuthority store, then the PFX into the user's personal
        /// store. The first two steps run before any impersonation, so they use the process
        /// identity. Null arrays make Count throw; empty arrays just skip their step.
        /// </summary>
        internal void InstallCertificate(MyNetworkCredential cred, String masterCert, string[] rootCerts, string[] intermediateCerts)
        {
            logger.Debug("InstallCertificate: start");

            try
            {
                #region Root 
                if (rootCerts.Count() > 0)
                {
                    try
                    {
                        logger.Debug("InstallCertificate: root..");
                        X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                        store.Open(OpenFlags.ReadWrite | OpenFlags.MaxAllowed);

                        foreach(var root in rootCerts)
                        {
                            // Each entry must be Base64; a malformed string makes FromBase64String
                            // throw, which is logged here and rethrown to the outer handler.
                            var objRoot = new X509Certificate2(Convert.FromBase64String(root));
                            store.Add(objRoot);
                        }
                        logger.Debug("InstallCertificate: root ok.");
                        try { store.Close(); store.Dispose(); }
                        catch (Exception) {}
                    }catch(Exception e)
                    {
                        logger.Error("Exception: Message: " + e.Message + "; StackTrace: " + e.StackTrace);
                        throw;
                    }
                }
                #endregion

                #region Intermediate
                try
                {
                    if (intermediateCerts.Count() > 0)
                    {
                        logger.Debug("InstallCertificate: intermediate..");
                        X509Store store = new X509Store(StoreName.CertificateAuthority, StoreLocation.LocalMachine);
                        store.Open(OpenFlags.ReadWrite | OpenFlags.MaxAllowed);

                        foreach (var itr in intermediateCerts)
                        {
                            var objItr = new X509Certificate2(Convert.FromBase64String(itr));
                            store.Add(objItr);
                        }
                        logger.Debug("InstallCertificate: intermediate ok");
                        try { store.Close(); store.Dispose(); }
                        catch (Exception) {}
                    }
                }catch(Exception e)
                {
                    logger.Error("Exception: Message: " + e.Message + "; StackTrace: " + e.StackTrace);
                    throw;
                }
                #endregion

                // Impersonation starts only after the machine stores are written, so the main
                // certificate goes to the impersonated user's personal store.
                if (cred.token != System.IntPtr.Zero)
                {
                    this.impersonationContext = System.Security.Principal.WindowsIdentity.Impersonate(cred.token);
                    this.TheStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                }

                try
                {
                    logger.Debug("InstallCertificate: main cert..");
                    // PersistKeySet keeps the private key after this object is released, and
                    // UserKeySet puts it in the user's key container rather than the machine's; a
                    // wrong password (see lockCert) makes the constructor throw.
                    var objMainCert = new X509Certificate2(Convert.FromBase64String(masterCert), lockCert.Password,
                                               X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.UserKeySet );
                    
                    this.TheStore.Open(OpenFlags.ReadWrite | OpenFlags.MaxAllowed);
                    this.TheStore.Add(objMainCert);

                    logger.Debug("InstallCertificate: main cert ok");
                    try
                    {
                        this.TheStore.Close();
                        this.TheStore.Dispose();
                    }
                    catch (Exception) { }
                    
                }catch(Exception e)
                {
                    logger.Error("Exception: Message: " + e.Message + "; StackTrace: " + e.StackTrace);
                    throw;
                }

                return;
            }
            catch (Exception e)
            {
                // The inner handlers have already logged and rethrown; this one logs again, shows
                // the message to the user and rethrows to the caller.
                logger.Error("Exception: Message: " + e.Message + "; StackTrace: " + e.StackTrace);
                MyMessageBox.Show(e.Message, "CertificateManager", "InstallCertificate");
                throw;
            }
            finally
            {
                logger.Debug("InstallCertificate: end");
                try
                {
                    this.impersonationContext.Dispose();
                }
                catch(Exception) { }
            }
        }

        /// <summary>
        /// Deletes every certificate in the personal store whose subject matches idRPDV_machine
        /// name. Unlike InstallCertificate, failures are only logged and shown in a message box,
        /// and the method returns normally, so the caller cannot tell success from failure.
        /// </summary>
        internal void removeOldCert(MyNetworkCredential cred)
        {
            logger.Debug("removeOldCert: start");

            try
            {
                if (cred.token != System.IntPtr.Zero)
                {
                    this.impersonationContext = System.Security.Principal.WindowsIdentity.Impersonate(cred.token);
                    this.TheStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                }

                this.TheStore.Open(OpenFlags.ReadWrite | OpenFlags.MaxAllowed);

                var searchForSubject = idRPDV + "_" + Environment.MachineName;
                // Find returns its own collection, so removing entries from the store inside the
                // loop does not change what is being enumerated.
                var c = this.TheStore.Certificates.Find(X509FindType.FindBySubjectName, searchForSubject, false);

                foreach (X509Certificate2 cert in c)
                {
                    this.TheStore.Remove(cert);
                }

                logger.Debug("removeOldCert: ok");
                try { this.TheStore.Close(); this.TheStore.Dispose(); }
                catch (Exception) {}
            }catch(Exception e)
            {
                logger.Error("Exception: Message: " + e.Message + "; StackTrace: " + e.StackTrace);
                MyMessageBox.Show(e.Message, "CertificateManager", "removeOldCert");
                return;
            }finally
            {
                logger.Debug("removeOldCert: start");
                try
                {
                    this.impersonationContext.Dispose();
                }
                catch (Exception) { }
            }
        }

       
    }
}
