using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

// The tests share the user's certificate store: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>A self-signed certificate whose subject holds the tax code, kept in CurrentUser\My until disposed.</summary>
    internal sealed class TestCertificate : IDisposable
    {
        public X509Certificate2 Certificate { get; }

        public TestCertificate(string taxCode, bool inStore = true)
        {
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=Cong ty Thu MST:" + taxCode, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (var made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1)))
                {
                    Certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
                }
            }

            if (inStore)
            {
                WithStore(store => store.Add(Certificate));
            }
        }

        public void Dispose() => WithStore(store => store.Remove(Certificate));

        private static void WithStore(Action<X509Store> action)
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                action(store);
            }
        }
    }
}
