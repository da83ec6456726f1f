/*
 * Writes a certificate thumbprint into the SystemConfiguration table, reaching the database
 * through a connection string read from the machine registry on each call.
 */
using System.Data.SqlClient;
using Microsoft.Win32;

namespace RfCertificate
{
    public class FmServerRepository
    {
        private const string RegistryKey = @"HKEY_LOCAL_MACHINE\Software\Torsaria\eResept Forskrivningsmodul\Server";

        /// <summary>
        /// Returns true only when exactly one row with Id 'RF.Certificate' is updated; a null
        /// thumbprint is stored as an empty string.
        /// </summary>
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
            // A missing key or value comes back as null.
            var value = Registry.GetValue(key, valueName, null);
            return value != null ? value.ToString() : null;
        }
    }
}
