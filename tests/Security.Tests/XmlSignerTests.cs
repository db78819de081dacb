/*
 * Tests EinvoiceSignLib's XML signing without the host. Each document format is signed with a test
 * certificate. The signature must sit at the expected path, verify with SignedXml and cover its
 * SigningTime. VerifyXmlFile is checked against an authority-issued certificate, a tampered
 * document, an unsigned one and a self-signed certificate. Load, CheckSignature, Today and Tt32
 * are shared with HostTests and SigningRuleTests.
 */
using EinvoiceSignLib;
using System;
using System.Security.Cryptography.Xml;
using System.Xml;
using Xunit;

namespace Security.Tests
{
    public class XmlSignerTests
    {
        private const string Inv = "xmlns:inv=\"http://laphoadon.gdt.gov.vn/2014/09/invoicexml/v1\"";
        /// <summary>
        /// Today is used as the date in sample documents, inside the test certificate's validity,
        /// so date checks pass.
        /// </summary>
        internal static readonly string Today = DateTime.Now.ToString("yyyy-MM-dd");
        internal static readonly string Tt32 = $"<inv:invoice {Inv}><inv:invoiceData id=\"data\"><inv:invoiceSeries>AA/26E</inv:invoiceSeries><inv:signedDate>{Today}</inv:signedDate></inv:invoiceData></inv:invoice>";

        /// <summary>
        /// XmlSigner.Sign takes the certificate object directly, so nothing is put in the store.
        /// </summary>
        private readonly TestCertificate _cert = new TestCertificate("0318888801", inStore: false);

        // Each kind of document, who signs it, and where its signature must land.
        [Theory]
        [InlineData("<HDon><DLHDon Id=\"data68\"><TTChung><TDLap>{0}</TDLap></TTChung></DLHDon></HDon>", "seller", "/HDon/DSCKS/NBan/s:Signature[@Id='NBan']")]
        [InlineData("<HDon><DLHDon Id=\"data68\"><TTChung><TDLap>{0}</TDLap></TTChung></DLHDon></HDon>", "buyer", "/HDon/DSCKS/NMua/s:Signature[@Id='NMua']")]
        [InlineData("<HDon><DLHDon Id=\"data123\"><TTChung><NLap>{0}</NLap></TTChung></DLHDon></HDon>", "seller", "/HDon/DSCKS/NBan/s:Signature[@Id='NBan-data123']")]
        [InlineData("<HDon><DLHDon Id=\"data123\"><TTChung><NLap>{0}</NLap></TTChung></DLHDon></HDon>", "buyer", "/HDon/DSCKS/NMua/s:Signature[@Id='NMua']")]
        [InlineData("<HDon><DLHDon id=\"data92\"><TTChung><NLap>{0}</NLap></TTChung></DLHDon></HDon>", "seller", "/HDon/DSCKS/NBan/s:Signature[@Id='NBan']")]
        [InlineData("<TKhai><DLTKhai Id=\"data123\" /></TKhai>", "seller", "/TKhai/DSCKS/NNT/s:Signature[@Id='NNT-data123']")]
        [InlineData("<TKhai><DLTKhai Id=\"data123\" /><DSCKS><NNT /><CCKSKhac /></DSCKS></TKhai>", "seller", "/TKhai/DSCKS/NNT/s:Signature[@Id='NNT-data123']")]
        [InlineData("<BLai><DLBLai Id=\"data123\" /></BLai>", "seller", "/BLai/DSCKS/TCTPhi/s:Signature[@Id='TCTPhi-data123']")]
        [InlineData("<CTu><DLCTu Id=\"data123\" /></CTu>", "seller", "/CTu/DSCKS/TCTTNhap/s:Signature[@Id='TCTTNhap-data123']")]
        [InlineData("<BTHop><DLBTHop Id=\"data123\"><TTChung><TCCTTNhap>1</TCCTTNhap></TTChung></DLBTHop></BTHop>", "seller", "/BTHop/DSCKS/TChuc/s:Signature[@Id='TChuc-data123']")]
        [InlineData("<TDiep><TTChung><MLTDiep>206</MLTDiep></TTChung><DLieu Id=\"dataMTT123\" /></TDiep>", "seller", "/TDiep/CKSNNT/s:Signature[@Id='NNT-dataMTT123']")]
        [InlineData("<TDiep><TTChung><MLTDiep>1007</MLTDiep></TTChung><DLieu Id=\"dataMTT123\"><HDon><DLHDon Id=\"data123\" /></HDon></DLieu></TDiep>", "seller", "/TDiep/CKSNNT/s:Signature[@Id='NNT-dataMTT123']")]
        [InlineData("<ChangePassword><DLHDon Id=\"data123\"><NewPassword>x</NewPassword></DLHDon></ChangePassword>", "seller", "/ChangePassword/DSCKS/NBan/s:Signature[@Id='NBan-data123']")]
        [InlineData("<inv:invoice " + Inv + "><inv:invoiceData id=\"data\"><inv:signedDate>{0}</inv:signedDate></inv:invoiceData></inv:invoice>", "seller", "/inv:invoice/s:Signature[@Id='seller']")]
        [InlineData("<BienLai><GiayPhepVao /><NgayThuPhi>{0}</NgayThuPhi><DLieu Id=\"data\" /></BienLai>", "seller", "/BienLai/s:Signature[@Id='seller']")]
        public void Sign_places_a_valid_signature_for_each_format(string xml, string signer, string signaturePath)
        {
            // Placeholder {0} becomes today's date. Rows without it pass through unchanged.
            var doc = Load(string.Format(xml, Today));

            var signed = Load(XmlSigner.Sign(doc, _cert.Certificate, "data", signer));

            Assert.True(CheckSignature(signed, signaturePath));

            // the signing time is covered by the signature too
            var signingTimes = signed.GetElementsByTagName("SigningTime");
            signingTimes[signingTimes.Count - 1].InnerText = "2000-01-01T00:00:00";
            Assert.False(CheckSignature(signed, signaturePath));
        }

        [Fact]
        public void VerifyXmlFile_accepts_a_signed_document_and_refuses_a_changed_one()
        {
            using (var authority = new TestAuthority())
            using (var cert = new TestCertificate("0318888808", inStore: false, issuer: authority))
            {
                var signed = Load(XmlSigner.Sign(Load(Tt32), cert.Certificate, "data", "seller"));
                Assert.True(XmlSigner.VerifyXmlFile(signed));
                Assert.Equal(cert.Certificate.Thumbprint, XmlSigner.GetCertByXML(signed, "seller").Thumbprint);

                // Changing the series from AA/26E to BB/26E after signing must break verification.
                signed.GetElementsByTagName("inv:invoiceSeries")[0].InnerText = "BB/26E";
                Assert.False(XmlSigner.VerifyXmlFile(signed));
                Assert.False(XmlSigner.VerifyXmlFile(Load(Tt32)));
            }

            // a certificate that no trusted authority issued
            Assert.False(XmlSigner.VerifyXmlFile(Load(XmlSigner.Sign(Load(Tt32), _cert.Certificate, "data", "seller"))));
        }

        [Fact]
        public void The_director_reads_a_multi_invoice_cash_register_message_once()
        {
            // A TDiep with MLTDiep 1007 must be read as the multi-invoice cash register case and
            // not as the single one.
            var director = new DirectorSignatureEiv { SignatureEiv = new ConcreteBuilder(Load("<TDiep><TTChung><MLTDiep>1007</MLTDiep></TTChung></TDiep>")) };

            var data = director.GetSetDataSignatureEiv();

            Assert.Equal((true, false), (data.isMTTMulti, data.isMTTSingle));
        }

        internal static XmlDocument Load(string xml)
        {
            // PreserveWhitespace keeps text nodes exactly as signed, so digests still match after
            // loading.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml);
            return doc;
        }

        internal static bool CheckSignature(XmlDocument doc, string signaturePath)
        {
            // The prefixes s and inv are the ones used in the signature paths passed by the tests.
            var names = new XmlNamespaceManager(doc.NameTable);
            names.AddNamespace("s", SignedXml.XmlDsigNamespaceUrl);
            names.AddNamespace("inv", "http://laphoadon.gdt.gov.vn/2014/09/invoicexml/v1");
            var signature = (XmlElement)doc.SelectSingleNode(signaturePath, names);
            // A null here means the signature was not placed at the expected path.
            Assert.NotNull(signature);
            // SignedXml built on the whole document resolves Reference URIs by Id within it.
            // CheckSignature() with no arguments uses the key in the signature's KeyInfo, so it
            // checks integrity but not trust.
            var signedXml = new SignedXml(doc);
            signedXml.LoadXml(signature);
            return signedXml.CheckSignature();
        }
    }
}
