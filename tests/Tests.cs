using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using FM.Update.Common.Framework.Logging;
using FM.Update.Extensions;
using Microsoft.Win32;
using Mono.Data.Sqlite;
using RfCertificate;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on a new database and points the registry value at it.
    /// </summary>
    public class Database : IDisposable
    {
        readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        readonly string key = (string)typeof(FmServerRepository).GetField("RegistryKey", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        readonly object previous;
        readonly Process server;

        public Database()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlServer.exe");
            server = Process.Start(new ProcessStartInfo("mono", string.Format("\"{0}\" {1} \"{2}\"", program, port, file)) { UseShellExecute = false, RedirectStandardOutput = true });
            server.StandardOutput.ReadLine();
            previous = Registry.GetValue(key, "DatabaseConnectionString", null);
            Registry.SetValue(key, "DatabaseConnectionString", "Server=127.0.0.1," + port + ";User Id=sa;Password=sa");
        }

        public object Query(string sql)
        {
            using (var connection = new SqliteConnection("Data Source=" + file))
            {
                connection.Open();
                return new SqliteCommand(sql, connection).ExecuteScalar();
            }
        }

        public string Thumbprint
        {
            get { return (string)Query("select Value from SystemConfiguration where Id = 'RF.Certificate'"); }
        }

        public void Dispose()
        {
            server.Kill();
            if (previous != null)
                Registry.SetValue(key, "DatabaseConnectionString", previous);
            File.Delete(file);
        }
    }

    public class Tests : IClassFixture<Database>
    {
        readonly Database database;
        readonly string certificateFile = Path.Combine(Path.GetDirectoryName(typeof(RfCertificateExtension).Assembly.Location), "RF_Prod_nytt_krypt.cer");
        readonly IUpdateExtension extension = new CompositionContainer(new AssemblyCatalog(typeof(RfCertificateExtension).Assembly)).GetExportedValue<IUpdateExtension>();
        readonly Logger logger = new Logger();

        public Tests(Database database)
        {
            this.database = database;
        }

        [Fact]
        public void RunInstallsTheCertificateAndRecordsItsThumbprint()
        {
            var certificate = new X509Certificate2(certificateFile);
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(certificate);
            store.Close();

            Assert.True(extension.Run(logger));

            Assert.Equal(new[] { "LogStart", "RF Certificate installed.", "RF Certificate insalled." }, logger.Calls);
            store.Open(OpenFlags.ReadOnly);
            Assert.Single(store.Certificates.Find(X509FindType.FindByThumbprint, certificate.Thumbprint, false));
            Assert.Equal(certificate.Thumbprint, database.Thumbprint);
        }

        [Fact]
        public void RunFailsOnACertificateFileThatCannotBeRead()
        {
            var content = File.ReadAllBytes(certificateFile);
            File.WriteAllText(certificateFile, "not a certificate");
            try
            {
                Assert.False(extension.Run(logger));
                Assert.Equal("RF Certificate failed to install correctly.", logger.Calls[logger.Calls.Count - 1]);
            }
            finally
            {
                File.WriteAllBytes(certificateFile, content);
            }
        }

        [Fact]
        public void TheThumbprintIsRecordedOnlyWhenTheRowExists()
        {
            var repository = new FmServerRepository();

            Assert.True(repository.ReplaceRfCertificateThumbprint("ABC"));
            Assert.Equal("ABC", database.Thumbprint);
            Assert.True(repository.ReplaceRfCertificateThumbprint(null));
            Assert.Equal("", database.Thumbprint);

            database.Query("delete from SystemConfiguration");
            try
            {
                Assert.False(repository.ReplaceRfCertificateThumbprint("ABC"));
                Assert.False(extension.Run(logger));
            }
            finally
            {
                database.Query("insert into SystemConfiguration (Id, Value) values ('RF.Certificate', '')");
            }
        }

        class Logger : IExtensionsLogger
        {
            public readonly List<string> Calls = new List<string>();

            public void LogStart()
            {
                Calls.Add("LogStart");
            }

            public void LogProgress(string message)
            {
                Calls.Add(message);
            }

            public void LogEnd(string message)
            {
                Calls.Add(message);
            }
        }
    }
}
