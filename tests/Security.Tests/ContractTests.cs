/*
 * Runs e-contract signing end to end. The built host fetches PDFs from the contract service
 * program, signs them and posts them back. Each test instance starts that service on a free
 * loopback port over a fresh temp folder, with a test certificate for HostTests.TaxCode in the
 * store. Dispose kills the service, removes the certificate and deletes the folder. One test
 * checks the page and position of each signature. The other checks that the same service under a
 * different host name is refused.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Security.Tests
{
    /// <summary>E-contract signing through the built host program, against the contract-service stand-in on a loopback port.</summary>
    public class ContractTests : IDisposable
    {
        /// <summary>
        /// Puts a certificate for HostTests.TaxCode into CurrentUser\My so the host can find one
        /// for the request's tax code.
        /// </summary>
        private readonly TestCertificate _cert = new TestCertificate(HostTests.TaxCode);
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
        private readonly string _url;
        private readonly Process _service;

        public ContractTests()
        {
            // Binding port 0 lets the OS pick a free loopback port. The listener is stopped at
            // once so the service can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _url = "http://127.0.0.1:" + port;

            var path = typeof(ContractTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ContractServicePath").Value;
            _service = Process.Start(new ProcessStartInfo("dotnet", new[] { path, "--urls", _url, "--folder", _folder }) { RedirectStandardOutput = true });
            // Polls every 100 ms until a TCP connect succeeds. After 300 tries, about 30 seconds,
            // the constructor fails the test.
            for (var tries = 0; !Listening(port); tries++)
            {
                Assert.True(tries < 300, "the contract service did not start");
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // The service is killed before the folder is deleted because the service serves files
            // from that folder.
            _service.Kill();
            _cert.Dispose();
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void Contracts_are_fetched_signed_where_asked_and_sent_back()
        {
            File.WriteAllBytes(Path.Combine(_folder, "1.pdf"), HostTests.MakePdf(2));
            File.WriteAllBytes(Path.Combine(_folder, "2.pdf"), HostTests.MakePdf(1));
            // Contract 1 goes on page 2 of a two-page PDF and contract 2 near the top of a
            // one-page A4 (842 high). A wrong page or position therefore shows up in the check
            // below.
            var contracts = new[] { new { Id = 1, X = 60, Y = 80, PageIndex = 2 }, new { Id = 2, X = 340, Y = 700, PageIndex = 1 } };

            var reply = HostTests.SendRequest(new { HostTests.TaxCode, UrlApi = _url, PdfDatas = contracts });

            // Message is the service's list of kept files, joined with ", " in the order the
            // contracts were sent.
            Assert.Equal(("success", "1.signed.pdf, 2.signed.pdf"), ((string)reply["Notify"]["Type"], (string)reply["Notify"]["Message"]));
            foreach (var (contract, answer) in contracts.Zip(reply["PdfDatas"]))
            {
                // PdfData comes back null because the signed PDF goes to the service, not into the
                // reply.
                Assert.Equal(("OK", null), ((string)answer["Result"], (string)answer["PdfData"]));
                var fields = HostTests.AssertSigned(File.ReadAllBytes(Path.Combine(_folder, contract.Id + ".signed.pdf")), _cert.Certificate.Subject);
                // GetFieldPositions gives page, llx, lly, urx, ury. The first three must equal
                // PageIndex, X and Y, since EContractSignPDF puts the box's lower left corner at
                // X, Y.
                var position = fields.GetFieldPositions(fields.GetSignatureNames().Last());
                Assert.Equal(new float[] { contract.PageIndex, contract.X, contract.Y }, position.Take(3));
            }
        }

        [Fact]
        public void The_service_account_goes_only_to_the_configured_service_host()
        {
            File.WriteAllBytes(Path.Combine(_folder, "1.pdf"), HostTests.MakePdf(1));
            // This UrlApi differs from the working one only in its host name and still reaches the
            // same service.
            var data = HostTests.Encode(new { HostTests.TaxCode, UrlApi = _url.Replace("127.0.0.1", "localhost"), PdfDatas = new[] { new { Id = 1, X = 60, Y = 80, PageIndex = 1 } } });

            // The request is expected to be answered SIGN_ERROR, and no signed copy may be
            // written.
            Assert.Equal("{\"Result\":\"ERROR\",\"Note\":\"SIGN_ERROR\"}", ExtensionClient.ExtensionClient.Send(data));
            Assert.False(File.Exists(Path.Combine(_folder, "1.signed.pdf")));
        }

        /// <summary>
        /// Returns true once a TCP connection to the port opens. A SocketException means nothing is
        /// listening yet.
        /// </summary>
        private static bool Listening(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
