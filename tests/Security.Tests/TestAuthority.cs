/*
 * Sets up a throwaway certificate authority. Its self-signed RSA certificate may sign certificates
 * and CRLs and is added to CurrentUser\Root, so chains ending at it are trusted. An HttpListener
 * on a loopback port answers every request with the current CRL. TestCertificate puts CrlUrl into
 * the certificates this authority issues. Revoke rebuilds the CRL so later fetches see the entry.
 * Dispose stops the listener and removes the root.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace Security.Tests
{
    /// <summary>A certificate authority trusted in CurrentUser\Root until disposed, serving its revocation list on a loopback port.</summary>
    internal sealed class TestAuthority : IDisposable
    {
        private readonly RSA _key = RSA.Create(2048);
        private readonly HttpListener _listener = new HttpListener();
        private readonly CertificateRevocationListBuilder _revoked = new CertificateRevocationListBuilder();
        private byte[] _crl;

        public X509Certificate2 Certificate { get; }
        public string CrlUrl { get; }

        public TestAuthority()
        {
            var request = new CertificateRequest("CN=Test CA " + Guid.NewGuid(), _key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Marks the certificate as a CA with no path length limit, and marks the extension
            // critical.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            // Validity starts two days back, before the issued certificates' start of one day
            // back.
            Certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-2), DateTimeOffset.Now.AddYears(2));
            // Reloading from RawData gives the root store a copy without the private key.
            WithRoot(store => store.Add(X509CertificateLoader.LoadCertificate(Certificate.RawData)));

            // Binds port 0 to learn a free port, then releases it for the HttpListener to take.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            CrlUrl = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/ca.crl";
            port.Stop();
            Publish();
            // The prefix is the URL with ca.crl removed. Any path under it is served, and Serve
            // sends the CRL for all of them.
            _listener.Prefixes.Add(CrlUrl.Replace("ca.crl", ""));
            _listener.Start();
            Task.Run(Serve);
        }

        public void Revoke(X509Certificate2 certificate)
        {
            // The revocation time is an hour back, so the entry is already in effect when the list
            // is checked.
            _revoked.AddEntry(certificate, DateTimeOffset.Now.AddHours(-1));
            Publish();
        }

        public void Dispose()
        {
            _listener.Close();
            WithRoot(store => store.Remove(X509CertificateLoader.LoadCertificate(Certificate.RawData)));
        }

        /// <summary>
        /// The CRL is signed by this authority with number 1 and a next update seven days out. It
        /// replaces the bytes that Serve sends.
        /// </summary>
        private void Publish() => _crl = _revoked.Build(Certificate, 1, DateTimeOffset.Now.AddDays(7), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                context.Response.OutputStream.Write(_crl);
                context.Response.Close();
            }
        }

        private static void WithRoot(Action<X509Store> action)
        {
            using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                action(store);
            }
        }
    }
}
