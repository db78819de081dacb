/*
 * Checks the rules that Token.GetCertificate and DataProcessing.ProcessMessage apply before
 * signing, without a host process. A stored certificate must be found by tax code with or without
 * a dash, and some tax codes pair only with particular certificates. A revoked certificate must be
 * refused. An invoice whose dates fail the checks must come back as ERROR with a specific note.
 */
using com.evtaro.einvoice.core;
using com.evtaro.einvoice.core.Utilities;
using Newtonsoft.Json.Linq;
using System;
using Xunit;

namespace Security.Tests
{
    /// <summary>The certificate's tax code and the dates that a signing request must pass, through the core's own request handling.</summary>
    public class SigningRuleTests
    {
        private const string Inv = "xmlns:inv=\"http://laphoadon.gdt.gov.vn/2014/09/invoicexml/v1\"";

        /// <summary>
        /// The second case stores 0318888804001 in the certificate and asks for 0318888804-001, so
        /// the match must hold with the dash added.
        /// </summary>
        [Theory]
        [InlineData("0318888803-001", "0318888803-001")]
        [InlineData("0318888804001", "0318888804-001")]
        public void The_certificate_is_found_by_tax_code_with_or_without_dash(string certificateTaxCode, string requestTaxCode)
        {
            using (var cert = new TestCertificate(certificateTaxCode))
            {
                Assert.Equal(cert.Certificate.Thumbprint, Token.GetCertificate(requestTaxCode).Certificate.Thumbprint);
            }
        }

        [Fact]
        public void A_test_tax_code_and_a_test_certificate_go_only_together()
        {
            using (new TestCertificate("0318888805"))
            {
                // With only a 0318888805 certificate stored, a request for 0301472278 finds no
                // match.
                Assert.Equal("CERT_NOTMATCH", Assert.Throws<Exception>(() => Token.GetCertificate("0301472278")).Message);
            }

            using (new TestCertificate("0101300111"))
            {
                // With a 0101300111 certificate stored, the 0301472278 request succeeds and the
                // 0318888805 request fails.
                Assert.Equal(SignatureError.Ok, Token.GetCertificate("0301472278").Error);
                Assert.Equal("CERT_NOTMATCH", Assert.Throws<Exception>(() => Token.GetCertificate("0318888805")).Message);
            }
        }

        [Fact]
        public void A_revoked_certificate_is_refused()
        {
            // The certificate carries the authority's CRL address. After Revoke the served list
            // names it, so the lookup fails with CERT_CRL.
            using (var authority = new TestAuthority())
            using (var cert = new TestCertificate("0318888807", issuer: authority))
            {
                authority.Revoke(cert.Certificate);
                Assert.Equal("CERT_CRL", Assert.Throws<Exception>(() => Token.GetCertificate("0318888807")).Message);
            }
        }

        [Theory]
        [InlineData("<HDon><DLHDon Id=\"data123\"><TTChung><NLap>2020-01-02</NLap></TTChung></DLHDon></HDon>", 0, "CERT_INSPIRE")]
        [InlineData("<inv:invoice " + Inv + "><inv:NGAY_BIEN_BAN>2020-01-02</inv:NGAY_BIEN_BAN></inv:invoice>", 0, "CERT_BB_INSPIRE")]
        [InlineData("<HDon><DLHDon Id=\"data123\"><TTChung><NLap>{0}</NLap></TTChung></DLHDon></HDon>", -3, "CERT_NHTLHNSV")]
        [InlineData("<HDon><DLHDon Id=\"data123\"><TTChung><NLap>{1}</NLap></TTChung></DLHDon></HDon>", 3, "CERT_NHTNHNHD")]
        public void Invoice_dates_are_checked(string xml, int invoiceDayFromToday, string note)
        {
            // With 0 the XML holds a fixed 2020-01-02 date, before the test certificate's
            // validity, and NGAY_HOA_DON is MinValue. With -3 NLap is today and NGAY_HOA_DON is
            // three days earlier. With 3 both are three days ahead.
            var invoiceDate = DateTime.Now.Date.AddDays(invoiceDayFromToday);
            var content = string.Format(xml, XmlSignerTests.Today, invoiceDate.ToString("yyyy-MM-dd"));
            var request = new { TaxCode = "0318888806", Eivs = new[] { new { Content = content, NGAY_HOA_DON = invoiceDayFromToday == 0 ? DateTime.MinValue : invoiceDate } } };

            using (new TestCertificate("0318888806"))
            {
                // Wraps the request in the same {"data": encoded} shape that the host's Program
                // reads from a client.
                var result = DataProcessing.ProcessMessage(new JObject { ["data"] = HostTests.Encode(request) });

                Assert.Equal(("ERROR", note), (result.Result, result.Note));
            }
        }
    }
}
