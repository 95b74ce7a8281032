/*
 * Tests that HttpsTlsCertificateManager takes its certificate from the data dir's PKCS#12 file
 * before the password-protected zip package, that unreadable or missing files end in a
 * LanlalixException with reason InvHttpsServerCert, and that announcing a new certificate restarts
 * the running HTTPS server with it. LoadFrom swaps the two files and clears the manager's cached
 * certificate so that GetTlsCert reads the files again. Afterwards it always restores CertOne, so
 * that later tests find the usual state.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;
using dorvaRen;
using ICSharpCode.SharpZipLib.Zip;
using syroTra;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Where the HTTPS certificate comes from, and what a change of it does to the HTTPS server.
    /// </summary>
    public class CertificateTests : ServiceTest
    {
        public CertificateTests() { }

        /// <summary>
        /// A transfer package: a zip, protected with the password, whose entry "1" is the PKCS#12.
        /// </summary>
        public static byte[] Package(byte[] pkcs12, string password, string entryName = "1")
        {
            // The certificate is not the first entry: a three-byte "readme" comes before it. The
            // inner using disposes the zip stream, which finishes the archive before ToArray reads
            // the bytes; ToArray still works on a closed MemoryStream.
            using (var output = new MemoryStream())
            {
                using (var zip = new ZipOutputStream(output))
                {
                    zip.Password = password;
                    zip.PutNextEntry(new ZipEntry("readme"));
                    zip.Write(new byte[] { 1, 2, 3 }, 0, 3);
                    zip.PutNextEntry(new ZipEntry(entryName));
                    zip.Write(pkcs12, 0, pkcs12.Length);
                }
                return output.ToArray();
            }
        }

        private static string Serial(byte[] pkcs12)
        {
            // Certificates are compared by serial number, read with the same password the manager
            // uses.
            return new X509Certificate2(pkcs12, HttpsTlsCertificateManager.CERT_PW).GetSerialNumberString();
        }

        /// <summary>
        /// Loads the certificate anew from the files given, then puts d.p12 back.
        /// </summary>
        private static X509Certificate2 LoadFrom(byte[] p12, byte[] dat)
        {
            File.Delete(TestHost.P12File);
            File.Delete(TestHost.DatFile);
            if (p12 != null)
                File.WriteAllBytes(TestHost.P12File, p12);
            if (dat != null)
                File.WriteAllBytes(TestHost.DatFile, dat);
            HttpsTlsCertificateManager manager = HttpsTlsCertificateManager.Instance;
            // Clearing the cached certificate makes GetTlsCert load from the files just written
            // instead of returning the certificate it already holds.
            manager._x509Certificate = null;
            try
            {
                return manager.GetTlsCert();
            }
            finally
            {
                // The restore runs even when loading threw: it clears the cache, drops the
                // package, writes CertOne back and loads it, so the manager again holds CertOne.
                manager._x509Certificate = null;
                File.Delete(TestHost.DatFile);
                File.WriteAllBytes(TestHost.P12File, TestHost.CertOne);
                manager.GetTlsCert();
            }
        }

        [Fact]
        public void P12WinsOverThePackageAndThePackageIsReadWithThePasswordList()
        {
            // The package uses the third password of PWD_TLS_CERT_ZIP_LIST, so the second
            // assertion needs the manager to try that list rather than only its first entry.
            byte[] package = Package(TestHost.CertTwo, ParameterManager.PWD_TLS_CERT_ZIP_LIST[2]);

            Assert.Equal(Serial(TestHost.CertOne), LoadFrom(TestHost.CertOne, package).GetSerialNumberString());
            Assert.Equal(Serial(TestHost.CertTwo), LoadFrom(null, package).GetSerialNumberString());
        }

        [Fact]
        public void BrokenCertificateFilesGiveInvHttpsServerCert()
        {
            byte[] withoutEntry = Package(TestHost.CertTwo, ParameterManager.PWD_TLS_CERT_ZIP_LIST[1], "2");
            byte[] unknownPassword = Package(TestHost.CertTwo, "not in the list");

            // There are four cases: a PKCS#12 file of garbage bytes alone, a package whose
            // certificate sits under entry "2" instead of "1", a package with a password that is
            // not in the list, and no files at all. Each case must throw with InvHttpsServerCert.
            foreach (var files in new[] { new[] { new byte[] { 1, 2, 3 }, null }, new[] { null, withoutEntry }, new[] { null, unknownPassword }, new byte[][] { null, null } })
            {
                var ex = Assert.Throws<LanlalixException>(() => LoadFrom(files[0], files[1]));
                Assert.Equal(LanlalixException.EReason.InvHttpsServerCert, ex.Reason);
            }
        }

        [Fact]
        public void CertificateChangeRestartsHttpsWithTheNewCertificate()
        {
            string restarts = Clients.Request("/");
            // Keeps the 8 characters from "(rs: " onward, which include the start of the restart
            // counter. After the change this exact text must be gone from the page, so the counter
            // has moved.
            restarts = restarts.Substring(restarts.IndexOf("(rs: "), 8);
            HttpsTlsCertificateManager manager = HttpsTlsCertificateManager.Instance;
            try
            {
                // Announces CertTwo through the change notification directly, without any files,
                // and then checks the handshake, the restart counter and the page.
                manager.HttpsSslCertificateChanged(new X509Certificate2(TestHost.CertTwo, HttpsTlsCertificateManager.CERT_PW));
                Assert.Equal(Serial(TestHost.CertTwo), Clients.HttpsCertificateSerial());
                Assert.DoesNotContain(restarts, Clients.Request("/"));
                Assert.Contains(Serial(TestHost.CertTwo) + " (ok: 1)", Clients.Request("/"));
            }
            finally
            {
                // Announces CertOne the same way, so later tests again meet the HTTPS server with
                // its usual certificate.
                manager.HttpsSslCertificateChanged(new X509Certificate2(TestHost.CertOne, HttpsTlsCertificateManager.CERT_PW));
            }
        }
    }
}
