/*
 * Drives the built host program end to end through ExtensionClient. It sends framed requests and
 * checks the decoded replies for the TEST probe, invoice XML signing, PDF signing, error notes,
 * back-to-back messages and logging. Requests are JSON, Base64 encoded and then compressed.
 * Successful replies come back in that same encoding, and errors come back as plain JSON. Encode,
 * SendRequest, MakePdf and AssertSigned are also used by ContractTests and SigningRuleTests.
 */
using com.evtaro.einvoice.core.Utilities;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using Client = ExtensionClient.ExtensionClient;

namespace Security.Tests
{
    /// <summary>Each kind of request through the built host program: a framed message in, a framed reply out.</summary>
    public class HostTests : IDisposable
    {
        /// <summary>
        /// ContractTests also uses this tax code. Each test instance stores a certificate for it
        /// through _cert and removes it in Dispose.
        /// </summary>
        internal const string TaxCode = "0318888802";
        /// <summary>
        /// This is the folder the logging test reads debug.txt and error.txt from.
        /// </summary>
        private static readonly string LogFolder = Path.GetTempPath() + "Esign_log\\";

        private readonly TestCertificate _cert = new TestCertificate(TaxCode);

        public void Dispose() => _cert.Dispose();

        [Fact]
        public void Test_is_answered_OK()
        {
            Assert.Equal("OK", Client.Send("TEST"));
        }

        [Fact]
        public void Invoices_come_back_signed()
        {
            // The invoice carries today's date. SigningRuleTests shows that an older date, such as
            // 2020-01-02, is refused.
            var tt78 = $"<HDon><DLHDon Id=\"data123\"><TTChung><NLap>{XmlSignerTests.Today}</NLap></TTChung></DLHDon></HDon>";
            var reply = SendRequest(new
            {
                TaxCode,
                Signer = 0,
                Eivs = new object[]
                {
                    new { Id = 1, Content = XmlSignerTests.Tt32 },
                    new { Id = 2, Content = tt78, IsBangKe = true, Manifest = tt78 }
                }
            });

            var invoices = reply["Eivs"];
            Assert.All(invoices, invoice => Assert.Equal("OK", (string)invoice["Result"]));
            // The TT32 invoice gets its signature with Id seller. The NLap invoice with DLHDon Id
            // data123 gets NBan-data123, on both its content and its manifest.
            Assert.True(XmlSignerTests.CheckSignature(XmlSignerTests.Load((string)invoices[0]["Content"]), "//s:Signature[@Id='seller']"));
            Assert.True(XmlSignerTests.CheckSignature(XmlSignerTests.Load((string)invoices[1]["Content"]), "//s:Signature[@Id='NBan-data123']"));
            Assert.True(XmlSignerTests.CheckSignature(XmlSignerTests.Load((string)invoices[1]["Manifest"]), "//s:Signature[@Id='NBan-data123']"));
            Assert.Equal("1.0", (string)reply["SignVersion"]);
        }

        [Fact]
        public void Pdf_comes_back_signed()
        {
            // Json.NET writes the byte array as a Base64 string, and ToObject<byte[]> reads it
            // back.
            var reply = SendRequest(new { TaxCode, PdfData = MakePdf(1) });

            Assert.Equal("OK", (string)reply["Result"]);
            AssertSigned(reply["PdfData"].ToObject<byte[]>(), _cert.Certificate.Subject);
        }

        [Fact]
        public void Failures_are_answered_with_their_note()
        {
            var contract = new { Id = 1, X = 50, Y = 50, PageIndex = 1 };
            // The cases are: a compressed string that is not Base64 encoded, a request with no
            // invoices, a tax code with no certificate in the store, and a contract service
            // address that no test serves.
            var cases = new[]
            {
                ("INVALID_CONTENT", "not base64".CompressString()),
                ("INVALID_CONTENT", Encode(new { TaxCode, Eivs = new object[0] })),
                ("CERT_NOTMATCH", Encode(new { TaxCode = "0318888899", Eivs = new[] { new { Content = "<a />" } } })),
                ("SIGN_ERROR", Encode(new { TaxCode, UrlApi = "http://127.0.0.1:9", PdfDatas = new[] { contract } })),
            };

            foreach (var (note, data) in cases)
            {
                Assert.Equal("{\"Result\":\"ERROR\",\"Note\":\"" + note + "\"}", Client.Send(data));
            }
        }

        [Fact]
        public void Messages_sent_back_to_back_are_each_answered()
        {
            // the first holds accented text, so its byte count is more than its character count
            var replies = Client.SendAll("Hóa đơn", Encode(new { TaxCode, Eivs = new object[0] }));

            // StartsWith is used because the note of this reply may carry more after
            // INVALID_CONTENT.
            Assert.StartsWith("{\"Result\":\"ERROR\",\"Note\":\"INVALID_CONTENT", replies[0]);
            Assert.Equal("{\"Result\":\"ERROR\",\"Note\":\"INVALID_CONTENT\"}", replies[1]);
        }

        [Fact]
        public void Steps_and_errors_are_logged()
        {
            // The log files grow across runs, so only the text written after these byte lengths is
            // checked.
            var debugLength = LogLength("debug.txt");
            var errorLength = LogLength("error.txt");

            Client.Send("TEST");
            Client.Send(Encode(new { TaxCode, Eivs = new object[0] }));

            Assert.Contains("Enter Test func", LogSince("debug.txt", debugLength));
            Assert.Contains("INVALID_CONTENT", LogSince("error.txt", errorLength));
        }

        /// <summary>
        /// The steps run in this order (serialize, Base64 encode, compress) so that the host can
        /// undo them in reverse.
        /// </summary>
        internal static string Encode(object request) => JsonConvert.SerializeObject(request).Base64Encode().CompressString();

        internal static JObject SendRequest(object request)
        {
            var reply = Client.Send(Encode(request));
            // A reply starting with '{' is the host's plain error form. Passing it as the message
            // shows its note when the assertion fails.
            Assert.False(reply.StartsWith("{"), reply);
            return JObject.Parse(reply.DecompressString().Base64Decode());
        }

        /// <summary>
        /// iText skips NewPage while the current page is empty. The first call therefore adds no
        /// blank page, and the PDF has one A4 page per loop pass.
        /// </summary>
        internal static byte[] MakePdf(int pages)
        {
            using (var output = new MemoryStream())
            {
                var document = new Document(PageSize.A4);
                PdfWriter.GetInstance(document, output);
                document.Open();
                for (var page = 1; page <= pages; page++)
                {
                    document.NewPage();
                    document.Add(new Paragraph("Contract page " + page));
                }

                document.Close();
                return output.ToArray();
            }
        }

        /// <summary>Checks that the last signature covers the whole PDF, verifies, and was made by the given subject.</summary>
        internal static AcroFields AssertSigned(byte[] pdf, string subject)
        {
            var fields = new PdfReader(pdf).AcroFields;
            var name = fields.GetSignatureNames().Last();
            var signature = fields.VerifySignature(name);
            // This fails if anything was appended after the signature, so all of the returned PDF
            // is what was signed.
            Assert.True(fields.SignatureCoversWholeDocument(name));
            Assert.True(signature.Verify());
            // SubjectDN is BouncyCastle's rendering of the signer's subject. It is compared with
            // the .NET Subject string of the test certificate.
            Assert.Equal(subject, signature.SigningCertificate.SubjectDN.ToString());
            return fields;
        }

        /// <summary>
        /// A missing file counts as length 0, so the whole log is checked on a first run.
        /// </summary>
        private static int LogLength(string file) => File.Exists(LogFolder + file) ? File.ReadAllBytes(LogFolder + file).Length : 0;

        /// <summary>
        /// The offset is in bytes, so bytes are skipped before decoding rather than characters
        /// after it.
        /// </summary>
        private static string LogSince(string file, int length) => Encoding.UTF8.GetString(File.ReadAllBytes(LogFolder + file).Skip(length).ToArray());
    }
}
