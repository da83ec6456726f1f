/*
 * Installs a certificate file found beside the assembly into the local machine personal store, as
 * an update extension exported through MEF. Run keeps the logger and calls InstallCertificate,
 * which opens the store, adds the certificate, records its thumbprint in SystemConfiguration, then
 * grants the Network Service account access through an external tool. One result value holds the
 * first failure, and later steps are skipped once it leaves Success, so the run succeeds only when
 * every step does.
 */
using System;
using System.ComponentModel.Composition;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using FM.Update.Common.Framework.Logging;
using FM.Update.Extensions;
using Microsoft.Win32;

namespace RfCertificate
{
    [Export(typeof(IUpdateExtension))]
    public class RfCertificateExtension : IRfCertificateExtension
    {
        private const string RegistryKey = @"HKEY_LOCAL_MACHINE\Software\Torsaria\eResept Forskrivningsmodul\Server";
        private IExtensionsLogger log;

        public string Name
        {
            get { return "Sertifikat i Reseptformidleren"; }
        }

        public bool RunOnce
        {
            get { return false; }
        }

        #region IUpdateExtensionV1 Members

        public bool Run(IExtensionsLogger logger)
        {
            // Kept in a field because InstallCertificate and everything it calls log through it,
            // so it must be set before that call.
            log = logger;

            return InstallCertificate();
        }

        #endregion

        bool InstallCertificate()
        {
            // Each failing step overwrites this, and later steps read it to decide whether to run.
            var resultType = CertificateResultType.Success;
            log.LogStart();

            // Open the Personal Store
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadWrite);
            }
            catch (Exception)
            {
                resultType = CertificateResultType.NoAccess;
                log.LogProgress("The user does not access to the Certificates Store.");
            }

            // Stays null unless the certificate was loaded, which also keeps the access grant
            // below from running.
            string friendlyName = null;

            // Add certificate depending on whether or not a previous result was a successful operation.
            if (resultType != CertificateResultType.NoAccess)
            {
                try
                {
                    var fileName = Path.Combine(GetDirectoryInfo().FullName, "RF_Prod_nytt_krypt.cer");
                    // Loaded with an empty password and with machine key set and persist flags, so
                    // any key lands in the machine store and outlives this object; a load failure
                    // raises CryptographicException, recorded as InvalidPassword below.
                    var cert = new X509Certificate2(fileName, string.Empty, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                    store.Add(cert);
                    log.LogProgress("RF Certificate installed.");

                    friendlyName = cert.FriendlyName;
                    // A false return, meaning not exactly one configuration row changed, marks
                    // ThumbprintNotRecorded even though the certificate stays in the store.
                    if (!ReplaceRfCertificateThumbprint(cert.Thumbprint))
                        resultType = CertificateResultType.ThumbprintNotRecorded;
                }
                catch (System.Security.Cryptography.CryptographicException ce)
                {
                    resultType = CertificateResultType.InvalidPassword;
                    log.LogProgress(string.Format("Certificate could not be installed due to:\n{0}", ce.Message));
                }
                finally
                {
                    // Runs whether or not the add succeeded.
                    store.Close();
                }
            }

            // The grant tool is given this name to find the certificate, so it runs only after a
            // fully successful install with a non-blank name.
            if (resultType == CertificateResultType.Success && !string.IsNullOrWhiteSpace(friendlyName))
            {
                try
                {
                    GiveNetworkServiceUserAccess(friendlyName);
                    log.LogProgress("Access to the new Certificate added to the Network Service user.");
                }
                catch (Exception)
                {
                    resultType = CertificateResultType.PermissionFailed;
                    log.LogProgress("Failed to add access to the certificate for the Network Service user.");
                }
            }

            var success = resultType == CertificateResultType.Success;
            log.LogEnd(success ? "RF Certificate insalled." : "RF Certificate failed to install correctly.");

            return success;
        }

        public bool ReplaceRfCertificateThumbprint(string thumbprint)
        {
            using (var connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                var query = "update SystemConfiguration set Value = @thumbprint where Id = 'RF.Certificate'";
                var command = new SqlCommand(query, connection);
                command.Parameters.AddWithValue("@thumbprint", thumbprint ?? string.Empty);
                return command.ExecuteNonQuery() == 1;
            }
        }

        static string ConnectionString
        {
            get { return GetStringValue(RegistryKey, "DatabaseConnectionString"); }
        }

        static string GetStringValue(string key, string valueName)
        {
            var value = Registry.GetValue(key, valueName, null);
            return value != null ? value.ToString() : null;
        }

        private void GiveNetworkServiceUserAccess(string subject)
        {
            var networkServiceSid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.NetworkServiceSid, null);
            // Translating the well-known SID gives the account name in the system's language, for
            // example NT AUTHORITY\NETWORK SERVICE, and the part after the backslash, NETWORK
            // SERVICE, is what the tool receives.
            var networkServiceName = networkServiceSid.Translate(typeof(System.Security.Principal.NTAccount)).Value;
            var user = networkServiceName.Split('\\')[1];
            var directoryInfo = GetDirectoryInfo();

            // Asks winhttpcertcfg.exe to grant (-g) the account (-a) access to the certificate
            // matching the subject (-s) in the local machine personal store (-c).
            var winhttpProcessStartInfo = new ProcessStartInfo
            {
                Arguments = string.Format("-g -c LOCAL_MACHINE\\MY -s \"{0}\" -a \"{1}\"", subject, user),
                CreateNoWindow = true,
                FileName = Path.Combine(directoryInfo.FullName, "winhttpcertcfg.exe"),
                UseShellExecute = true
            };

            var process = new Process { StartInfo = winhttpProcessStartInfo };
            process.Start();
            // Blocks until the tool finishes, so the outcome is logged only after the grant has
            // run. A nonzero exit code means the grant failed.
            process.WaitForExit();
            var exitCode = process.ExitCode;
            process.Close();
            // Throwing lets InstallCertificate record PermissionFailed.
            if (exitCode != 0)
                throw new InvalidOperationException("winhttpcertcfg.exe exited with code " + exitCode);
        }

        /// <summary>
        /// Both the certificate file and the grant tool are expected in this folder, the one
        /// holding the executing assembly.
        /// </summary>
        private static DirectoryInfo GetDirectoryInfo()
        {
            return Directory.GetParent(Assembly.GetExecutingAssembly().Location);
        }

        /// <summary>
        /// Every value other than Success ends in the same failure message and a false return.
        /// </summary>
        private enum CertificateResultType
        {
            Success = 0,
            InvalidPassword = 1,
            NoAccess = 2,
            PermissionFailed = 3,
            ThumbprintNotRecorded = 4,
        }
    }
}
