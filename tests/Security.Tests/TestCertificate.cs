/*
 * Makes RSA-2048 certificates whose CN ends in MST:<tax code>, the form that SigningRuleTests
 * shows the core matching against a request's tax code. Each is either self-signed or issued by a
 * TestAuthority with its CRL distribution point. Unless inStore is false, the certificate stays in
 * CurrentUser\My until Dispose. The assembly attribute runs tests one at a time because they share
 * that store.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;

// The tests share the user's certificate store: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>A certificate whose subject holds the tax code, self-signed or issued by a test authority, kept in CurrentUser\My until disposed.</summary>
    internal sealed class TestCertificate : IDisposable
    {
        public X509Certificate2 Certificate { get; }

        public TestCertificate(string taxCode, bool inStore = true, TestAuthority issuer = null)
        {
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=Cong ty Thu MST:" + taxCode, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                if (issuer != null)
                {
                    // Only issued certificates carry the CRL address, so only they can be checked
                    // for revocation.
                    request.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension(new[] { issuer.CrlUrl }));
                }

                // request.Create returns the public certificate only, so the key is attached with
                // CopyWithPrivateKey. CreateSelfSigned already holds it.
                using (var made = issuer == null
                    ? request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1))
                    : request.Create(issuer.Certificate, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1), Guid.NewGuid().ToByteArray()).CopyWithPrivateKey(rsa))
                {
                    // Round-tripping through PFX gives a certificate with its own exportable key,
                    // which still works after the rsa instance is disposed.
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
