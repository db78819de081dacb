/*
 * Signs an invoice XML document with an X.509 certificate as an enveloped XML-DSig signature and
 * writes the Signature element back into the document under a DSCKS list. Sign68 builds a
 * SignedXml with two references: one to the caller's target Id and one to a DataObject that
 * AddProperties fills with a signing time and certificate identifiers. It then computes the
 * signature, and GenerateXMLSign places it in the NBan or NMua slot chosen by the signer argument.
 * The document passed in is changed in place and also returned as a string.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace EinvoiceSignLib
{
    public static class SignatureHelper68
    {
        /// <summary>
        /// These slot names under DSCKS also serve as the Signature Id, so the object reference
        /// becomes, for example, "#Object-NBan".
        /// </summary>
        private const string defaultSigner = "NBan";
        private const string defaultSignerBuyer = "NMua";
        private const string SignaturePropertiesId = "SignedProperties";
        /// <summary>
        ///  Ký điện tử (áp dụng TT 32)
        ///  2019-03-15
        /// </summary>
        /// <param name="signingCertificate">Chứng thư số</param>
        /// <param name="xmlDocument">Xml hóa đơn</param>
        /// <param name="uri">Đường dẫn cẩn cứ để ký</param>
        /// <param name="signer">signer seller/buyer/other</param>
        /// <returns>Xml đã ký</returns>
        public static string Sign68(X509Certificate2 signingCertificate, XmlDocument xmlDocument, string uri, string signer)
        {
            // The suffix is added before any reference is built, so a uri of "#data" signs the
            // element whose Id is "data68". If no such element exists, ComputeSignature throws.
            uri += "68";

            // The Id is "NBan" when signer is null, empty or "seller", and "NMua" for any other
            // value. The same Id is reused for the object reference, the property Target and the
            // DataObject Id.
            var signedXml = new SignedXml(xmlDocument)
            {
                Signature = { Id = string.IsNullOrEmpty(signer) || signer == "seller" ? defaultSigner : defaultSignerBuyer },
                SigningKey = signingCertificate.PrivateKey
            };

            // The enveloped transform removes any Signature element from the referenced content
            // before digesting, so the signature can later sit inside the content it covers.
            var reference = new Reference { Uri = uri };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);

            // This must resolve to the DataObject that AddProperties adds with Id "Object-" plus
            // the Signature Id, so AddProperties has to run before ComputeSignature.
            var referenceObject = new Reference { Uri = "#Object-" + signedXml.Signature.Id };
            referenceObject.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(referenceObject);

            var keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(signingCertificate));
            signedXml.KeyInfo = keyInfo;

            //Thêm thuộc tính
            AddProperties(xmlDocument, signedXml, signingCertificate, signedXml.Signature.Id);

            //Tạo chữ ký
            signedXml.ComputeSignature();

            //Ghi chữ ký
            XmlElement xmlDigitalSignature = signedXml.GetXml();
            //Ghi vào hóa đơn điện tử
            GenerateXMLSign(xmlDocument, xmlDigitalSignature, signer);
            //Trả về nội dung
            return xmlDocument.OuterXml;
        }

        /// <summary>
        /// The signer argument is the Signature Id, which becomes Target "#NBan" or "#NMua" on both
        /// QualifyingProperties and SignatureProperty.
        /// </summary>
        private static void AddProperties(XmlDocument document, SignedXml signedXml, X509Certificate2 signingCertificate, string signer)
        {
            // The document must contain a TDLap element; otherwise the indexer returns null and
            // reading InnerText throws.
            var ngayLap = document.GetElementsByTagName("TDLap")[0].InnerText;
            // Add XMLDSig "Object" element to hold XAdES data.
            XmlElement objectElement = document.CreateElement("Object");

            //Add the QualifyingProperties element to the Object element
            XmlElement qualifyingPropertiesElement = document.CreateElement("QualifyingProperties");
            qualifyingPropertiesElement.SetAttribute("Target", "#" + signer);
            objectElement.AppendChild(qualifyingPropertiesElement);

            //Add the SignedProperties element
            XmlElement signedPropertiesElement = document.CreateElement("SignatureProperties");
            qualifyingPropertiesElement.AppendChild(signedPropertiesElement);
            // AppendChild moves a node that already has a parent, so after this line
            // SignatureProperties sits under Object and no longer under QualifyingProperties.
            objectElement.AppendChild(signedPropertiesElement);

            var signaturePropertyElement = document.CreateElement("SignatureProperty");
            signaturePropertyElement.SetAttribute("Id", "SignatureProperty-" + signer);
            signaturePropertyElement.SetAttribute("Target", "#" + signer);
            signedPropertiesElement.AppendChild(signaturePropertyElement);

            var signingTimeElement = document.CreateElement("SigningTime");
            // The date text becomes part of the format string. With TDLap in yyyy-MM-dd form, its
            // digits and dashes pass through literally, giving that date, a T, then the current
            // time as HH:mm:ss.
            signingTimeElement.InnerText = DateTime.Now.ToString(ngayLap + "THH:mm:ss");
            signaturePropertyElement.AppendChild(signingTimeElement);

            var signingCertificateElement = document.CreateElement("SigningCertificate");
            signaturePropertyElement.AppendChild(signingCertificateElement);

            //Cert
            var certElement = document.CreateElement("Cert");
            signingCertificateElement.AppendChild(certElement);

            var certDigestElement = document.CreateElement("CertDigest");
            certElement.AppendChild(certDigestElement);

            // xử lý theo java
            var digestMethodElement = document.CreateElement("DigestMethod", SignedXml.XmlDsigNamespaceUrl);
            XmlAttribute algorithmAttribute = document.CreateAttribute("Algorithm");
            // The URI names SHA-1, which matches GetCertHash below, since that method returns the
            // certificate's SHA-1 hash.
            algorithmAttribute.InnerText = "http://www.w3.org/2000/09/xmldsig#" + "sha1";
            digestMethodElement.Attributes.Append(algorithmAttribute);
            certDigestElement.AppendChild(digestMethodElement);

            // Giá trị mã hóa
            var digestValueElement = document.CreateElement("DigestValue", SignedXml.XmlDsigNamespaceUrl);
            digestValueElement.InnerText = Convert.ToBase64String(signingCertificate.GetCertHash());
            certDigestElement.AppendChild(digestValueElement);

            var issuerSerialElement = document.CreateElement("IssuerSerial");
            certElement.AppendChild(issuerSerialElement);

            var x509IssuerNameElement = document.CreateElement("X509IssuerName", SignedXml.XmlDsigNamespaceUrl);
            x509IssuerNameElement.InnerText = signingCertificate.Issuer;
            issuerSerialElement.AppendChild(x509IssuerNameElement);

            var x509SerialNumberElement = document.CreateElement("X509SerialNumber", SignedXml.XmlDsigNamespaceUrl);
            x509SerialNumberElement.InnerText = signingCertificate.SerialNumber;
            issuerSerialElement.AppendChild(x509SerialNumberElement);

            // Add the object
            var xadesObject = new DataObject();
            // SelectNodes(".") yields a list holding only SignatureProperties, so the DataObject
            // content is that element and its subtree.
            xadesObject.Data = signedPropertiesElement.SelectNodes(".");
            // This Id must equal the second Reference built in Sign68.
            xadesObject.Id = "Object-" + signer;
            signedXml.AddObject(xadesObject);
        }

        /// <summary>
        /// GenerateXMLSign phòng trường hợp thẻ NBan đã tồn tại trong xml
        /// </summary>
        /// <param name="xmlDocument">Hóa đơn điện tử</param>
        /// <param name="signedXml">Xml chữ ký</param>
        /// <param name="signer">seller/buyer</param>
        private static void GenerateXMLSign(XmlDocument xmlDocument, XmlElement signedXml, string signer)
        {
            // Any signer other than null, empty or "seller" is treated as the buyer.
            bool isIPublisher = string.IsNullOrEmpty(signer) || signer == "seller";
            // "//DSCKS" matches the first DSCKS anywhere in the document; a new one is appended to
            // the root only when none exists.
            XmlNode xmlnode = xmlDocument.SelectSingleNode("//DSCKS");
            if (xmlnode == null)
            {
                xmlnode = xmlDocument.CreateElement("DSCKS");
                xmlDocument.DocumentElement.AppendChild(xmlnode);
            }
            // ký nguoi ban
            if (xmlDocument.SelectSingleNode("//DSCKS/NBan") == null)
            {
                // A missing NBan is created even for a buyer signature, so after the call the
                // DSCKS paths to NBan, NMua and CCKSKhac all exist.
                var ndb = xmlDocument.CreateElement(defaultSigner);
                xmlnode.AppendChild(ndb);
                if (isIPublisher)
                {
                    ndb.AppendChild(signedXml);
                }
            }
            else if (isIPublisher)
            {
                // An existing slot receives the signature as a further child, so signing twice as
                // seller adds a second Signature instead of replacing the first.
                xmlDocument.SelectSingleNode("//DSCKS/NBan").AppendChild(signedXml);
            }
            // ký nguoi mua
            if (xmlDocument.SelectSingleNode("//DSCKS/NMua") == null)
            {
                var ndm = xmlDocument.CreateElement(defaultSignerBuyer);
                xmlnode.AppendChild(ndm);
                if (!isIPublisher)
                {
                    ndm.AppendChild(signedXml);
                }
            }
            else if (!isIPublisher)
            {
                xmlDocument.SelectSingleNode("//DSCKS/NMua").AppendChild(signedXml);
            }

            // ck khac
            if (xmlDocument.SelectSingleNode("//DSCKS/CCKSKhac") == null)
            {
                // CCKSKhac is only created empty; this class never places a signature in it.
                var ndb = xmlDocument.CreateElement("CCKSKhac");
                xmlnode.AppendChild(ndb);
            }
        }
    }
}
