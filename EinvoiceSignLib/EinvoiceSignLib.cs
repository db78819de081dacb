/*
 * Produces enveloped XML digital signatures for invoice documents, and checks that certificate
 * dates and document dates agree. XmlSigner.Sign checks its inputs and asks a builder for a
 * SignatureEiv. The flags on that object send the call to SignAll, to SignatureHelper92.Sign92, or
 * to the 78 or 68 helpers. Sign92 and SignAll each sign two references: the invoice data, and a
 * DataObject that holds the signing time and certificate details. Sign92 files the finished
 * signature under DSCKS, while SignAll appends it to the root. The remaining public methods read
 * signatures or dates back out of a document and swallow exceptions, returning a fixed fallback
 * result.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace EinvoiceSignLib
{
    /// <summary>
    /// Signs with a Signature Id of NBan or NMua and places the signature inside the document's
    /// DSCKS block instead of at the root.
    /// </summary>
    public static class SignatureHelper92
    {
        /// <summary>
        /// Used as Signature Id and container name when signer is null, empty or exactly "seller";
        /// defaultSignerBuyer covers every other value.
        /// </summary>
        private const string defaultSigner = "NBan";
        private const string defaultSignerBuyer = "NMua";
        private const string SignaturePropertiesId = "SignedProperties";

        /// <summary>
        /// Changes xmlDocument in place and returns its OuterXml. The order matters: AddProperties
        /// must register the DataObject that the second reference points to before ComputeSignature
        /// digests both references. The Signature element is only placed into the document
        /// afterwards.
        /// </summary>
        public static string Sign92(X509Certificate2 signingCertificate, XmlDocument xmlDocument, string uri, string signer)
        {
            // Appends the literal suffix to the caller's id, so "#data" is resolved as "#data92".
            // An element with that Id must exist, or ComputeSignature throws.
            uri = uri + "92";
            var signedXml = new SignedXml(xmlDocument);
            // The comparison is case-sensitive, so "Seller" takes the NMua branch.
            signedXml.Signature.Id = string.IsNullOrEmpty(signer) || signer == "seller" ? defaultSigner : defaultSignerBuyer;
            signedXml.SigningKey = signingCertificate.PrivateKey;

            var reference = new Reference { Uri = uri };

            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());

            signedXml.AddReference(reference);

            // Targets the DataObject that AddProperties builds from the same Signature Id, for
            // example "#Object-NBan". Renaming either side breaks the link.
            var referenceObject = new Reference { Uri = "#Object-" + signedXml.Signature.Id };
            referenceObject.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(referenceObject);

            var keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(signingCertificate));
            signedXml.KeyInfo = keyInfo;

            // The Signature Id is passed as signer, so the Target attributes inside the properties
            // point back at this signature.
            AddProperties(xmlDocument, signedXml, signingCertificate, signedXml.Signature.Id);
            signedXml.ComputeSignature();
            XmlElement xmlDigitalSignature = signedXml.GetXml();
            // SignedXml was created from xmlDocument, so GetXml builds the element in that
            // document's context and it can be appended without importing.
            GenerateXMLSign(xmlDocument, xmlDigitalSignature, signer);
            return xmlDocument.OuterXml;
        }

        /// <summary>
        /// Builds a SignatureProperties element holding the signing time and the certificate's
        /// SHA-1 hash, issuer and serial number. It wraps that element in a DataObject with Id
        /// "Object-" + signer, which the second reference signs.
        /// </summary>
        private static void AddProperties(XmlDocument document, SignedXml signedXml, X509Certificate2 signingCertificate, string signer)
        {
            // The date comes from the first NLap element, else from the first TDLap. If neither
            // exists, nodeDateSign stays null and reading its InnerText throws a
            // NullReferenceException.
            XmlNode nodeDateSign = document.GetElementsByTagName("NLap")[0];

            if (nodeDateSign == null)
                nodeDateSign = document.GetElementsByTagName("TDLap")[0];

            // Object section
            XmlElement xmlObject = document.CreateElement("Object");

            XmlElement xmlQualifyingProperties = document.CreateElement("QualifyingProperties");
            xmlQualifyingProperties.SetAttribute("Target", "#" + signer);
            xmlObject.AppendChild(xmlQualifyingProperties);

            XmlElement xmlSignedProperties = document.CreateElement("SignatureProperties");
            xmlQualifyingProperties.AppendChild(xmlSignedProperties);
            xmlObject.AppendChild(xmlSignedProperties);

            // SignedProperties section
            XmlElement xmlSignedPropertie = document.CreateElement("SignatureProperty");
            xmlSignedPropertie.SetAttribute("Id", "SignatureProperty-" + signer);
            xmlSignedPropertie.SetAttribute("Target", "#" + signer);
            xmlSignedProperties.AppendChild(xmlSignedPropertie);

            XmlElement xmlTime = document.CreateElement("SigningTime");
            // The date text is spliced into a custom format string, so its digits and dashes are
            // copied literally and THH:mm:ss adds the current local time. The result is the
            // document's date with the clock time of signing.
            xmlTime.InnerText = DateTime.Now.ToString($"{nodeDateSign.InnerText}THH:mm:ss");
            xmlSignedPropertie.AppendChild(xmlTime);

            XmlElement xmlSigningCert = document.CreateElement("SigningCertificate");
            xmlSignedPropertie.AppendChild(xmlSigningCert);

            XmlElement xmlCert = document.CreateElement("Cert");
            xmlSigningCert.AppendChild(xmlCert);

            XmlElement xmlCertDigest = document.CreateElement("CertDigest");
            xmlCert.AppendChild(xmlCertDigest);

            XmlElement xmlDigestMethod = document.CreateElement("DigestMethod", SignedXml.XmlDsigNamespaceUrl);
            XmlAttribute digestMethodAlgorithmAttr = document.CreateAttribute("Algorithm");
            digestMethodAlgorithmAttr.InnerText = "http://www.w3.org/2000/09/xmldsig#sha1";
            xmlDigestMethod.Attributes.Append(digestMethodAlgorithmAttr);
            xmlCertDigest.AppendChild(xmlDigestMethod);

            XmlElement xmlDigestValue = document.CreateElement("DigestValue", SignedXml.XmlDsigNamespaceUrl);
            // GetCertHash returns the certificate's SHA-1 hash, which matches the sha1
            // DigestMethod declared above.
            xmlDigestValue.InnerText = Convert.ToBase64String(signingCertificate.GetCertHash());
            xmlCertDigest.AppendChild(xmlDigestValue);

            XmlElement xmlIssuerSerial = document.CreateElement("IssuerSerial");
            xmlCert.AppendChild(xmlIssuerSerial);

            XmlElement X509IssuerName = document.CreateElement("X509IssuerName", SignedXml.XmlDsigNamespaceUrl);
            X509IssuerName.InnerText = signingCertificate.Issuer;
            xmlIssuerSerial.AppendChild(X509IssuerName);

            XmlElement xmlSerialNumber = document.CreateElement("X509SerialNumber", SignedXml.XmlDsigNamespaceUrl);
            xmlSerialNumber.InnerText = signingCertificate.SerialNumber;
            xmlIssuerSerial.AppendChild(xmlSerialNumber);

            // SelectNodes(".") yields a one-node list holding SignatureProperties. The DataObject
            // wraps it in its own Object element that carries the Id.
            DataObject dataObject = new DataObject
            {
                Data = xmlSignedProperties.SelectNodes("."),
                Id = "Object-" + signer
            };
            signedXml.AddObject(dataObject);
        }

        /// <summary>
        /// Creates DSCKS under the root and its NBan, NMua and CCKSKhac children when they are
        /// missing, so all three exist after every call. The signature goes under NBan for a seller
        /// signer and under NMua otherwise.
        /// </summary>
        private static void GenerateXMLSign(XmlDocument xmlDocument, XmlElement signedXml, string signer)
        {
            bool isSeller = string.IsNullOrEmpty(signer) || signer == "seller";
            // Look for Signatures
            XmlNode xmlSignatures = xmlDocument.SelectSingleNode("//DSCKS");
            // DSCKS is searched for anywhere in the document, but when it is absent it is created
            // as the last child of the root.
            if (xmlSignatures == null)
            {
                xmlSignatures = xmlDocument.CreateElement("DSCKS");
                xmlDocument.DocumentElement.AppendChild(xmlSignatures);
            }

            // Existing children of NBan are kept, and a new seller signature is appended after
            // them.
            if (xmlDocument.SelectSingleNode("//DSCKS/NBan") == null)
            {
                XmlElement xmlSigBan = xmlDocument.CreateElement(defaultSigner);
                xmlSignatures.AppendChild(xmlSigBan);
                if (isSeller)
                {
                    xmlSigBan.AppendChild(signedXml);
                }
            }
            else
            {
                if (isSeller)
                {
                    xmlDocument.SelectSingleNode("//DSCKS/NBan").AppendChild(signedXml);
                }
            }

            // Mirrors the NBan branch: an empty NMua is still created for a seller signature.
            if (xmlDocument.SelectSingleNode("//DSCKS/NMua") == null)
            {
                XmlElement xmlSigMua = xmlDocument.CreateElement(defaultSignerBuyer);
                xmlSignatures.AppendChild(xmlSigMua);
                if (!isSeller)
                {
                    xmlSigMua.AppendChild(signedXml);
                }
            }
            else
            {
                if (!isSeller)
                {
                    xmlDocument.SelectSingleNode("//DSCKS/NMua").AppendChild(signedXml);
                }
            }

            // This method only makes sure CCKSKhac exists and never puts anything in it.
            if (xmlDocument.SelectSingleNode("//DSCKS/CCKSKhac") == null)
            {
                XmlElement xmlSigCKSKhac = xmlDocument.CreateElement("CCKSKhac");
                xmlSignatures.AppendChild(xmlSigCKSKhac);
            }
        }
    }
    /// <summary>
    /// Entry point for signing and for the date and signature checks. SignAll uses the caller's
    /// signer string as the Signature Id and appends the signature to the root.
    /// </summary>
    public static class XmlSigner
    {
        /// <summary>
        /// Changes xmldoc in place and returns it as a string. Exceptions are thrown before any
        /// work if uri is null or empty, or if the certificate has no private key.
        /// </summary>
        public static string Sign(XmlDocument xmldoc, X509Certificate2 cert, string uri, string signer)
        {
            if (string.IsNullOrEmpty(uri))
                throw new Exception("Chưa cung cấp thông tin id thẻ invoiceData");

            if (!cert.HasPrivateKey)
                throw new Exception("Chứng thư không có khóa bí mật");

            // Makes the reference a same-document one: "data" becomes "#data", and a value already
            // starting with # is kept.
            if (uri?.StartsWith("#") != true)
                uri = "#" + uri;

            // The flags on the returned SignatureEiv decide every branch below.
            IBuilder builder = new ConcreteBuilder(xmldoc);
            SignatureEiv data = builder.GetSetDataSignatureEiv();

            // Replaces the caller's uri with "#dataMTT" for every branch.
            if (data.isMTTSingle)
                uri = "#dataMTT";

            // Flags are tested in this order, so isSignTT32 wins over isSignTT92, which wins over
            // isSignTT78. If none is set, the TT68 helper is used.
            if (data.isSignTT32)
                return XmlSigner.SignAll(xmldoc, cert, uri, signer, data.isBienLaiCangVu);
            else if (data.isSignTT92)
                return SignatureHelper92.Sign92(cert, xmldoc, uri, signer);
            else if (data.isSignTT78)
            {
                string strSignTT78 = SignatureHelper78.Sign(cert, xmldoc, uri, signer, data);

                // Makes a second signature over #dataMTT on the same xmldoc, after setting
                // isMTTSingle on the shared data object. The first result string is discarded and
                // the second is returned.
                if (data.isMTTMulti)
                {
                    data.isMTTSingle = true;
                    uri = "#dataMTT";
                    return SignatureHelper78.Sign(cert, xmldoc, uri, signer, data);
                }

                return strSignTT78;
            }
            else // Sign TT68
                return SignatureHelper68.Sign68(cert, xmldoc, uri, signer);
        }
        /// <summary>
        /// The Signature Id is the signer string exactly, for example "seller", which is the Id
        /// VerifyXmlFile looks up.
        /// </summary>
        private static string SignAll(XmlDocument xmldoc, X509Certificate2 cert, string uri, string signer, bool isBienLaiCangVu = false)
        {
            if (string.IsNullOrEmpty(uri))
                throw new Exception("Chưa cung cấp thông tin id thẻ invoiceData");

            if (!cert.HasPrivateKey)
                throw new Exception("Chứng thư không có khóa bí mật");

            if (!uri.StartsWith("#"))
                uri = "#" + uri;

            var signedXml = new SignedXml(xmldoc);
            signedXml.Signature.Id = signer;
            signedXml.SigningKey = cert.PrivateKey;

            // Thêm canonical method theo yêu cầu
            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
            // The document reference first strips the enveloped signature and then applies
            // inclusive C14N, matching the SignedInfo canonicalization set above.
            var reference = new Reference(uri);
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            XmlDsigC14NTransform canonicalizationMethod = new XmlDsigC14NTransform();
            reference.AddTransform(canonicalizationMethod);

            signedXml.AddReference(reference);
            // Targets the DataObject that AddProperties registers with Id "Object-" + signer.
            Reference reference1 = new Reference { Uri = "#Object-" + signer };
            reference1.AddTransform(new XmlDsigEnvelopedSignatureTransform());

            signedXml.AddReference(reference1);

            KeyInfo keyInfo = new KeyInfo();
            var subjectKey = new KeyInfoX509Data(cert);
            // KeyInfo carries the certificate and its subject name, which lets GetCertByXML
            // recover the certificate later.
            subjectKey.AddSubjectName(cert.SubjectName.Name);
            keyInfo.AddClause(subjectKey);

            signedXml.KeyInfo = keyInfo;

            AddProperties(xmldoc, signedXml, cert, signer, isBienLaiCangVu);

            signedXml.ComputeSignature();
            XmlElement xmlDigitalSignature = signedXml.GetXml();
            // Appended as the last child of the root. The enveloped transform keeps it out of the
            // digest when it lies inside the referenced element.
            xmldoc.DocumentElement.AppendChild(xmlDigitalSignature);
            // save xml
            return xmldoc.OuterXml;
        }

        /// <summary>
        /// Same properties layout as the TT92 version. The date comes from NgayThuPhi or
        /// inv:signedDate, or from today for certain template codes and series.
        /// </summary>
        private static void AddProperties(XmlDocument document, SignedXml signedXml, X509Certificate2 signingCertificate, string signer, bool isBienLaiCangVu = false)
        {
            // SignatureProperties
            XmlElement xmlObject = document.CreateElement("Object");
            // Thêm Id theo yêu cầu
            xmlObject.SetAttribute("Id", "Signinforid");

            XmlElement xmlQualifyingProperties = document.CreateElement("QualifyingProperties");
            xmlQualifyingProperties.SetAttribute("Target", "#" + signer);
            xmlObject.AppendChild(xmlQualifyingProperties);

            XmlElement xmlSignedProperties = document.CreateElement("SignatureProperties");
            xmlQualifyingProperties.AppendChild(xmlSignedProperties);
            xmlObject.AppendChild(xmlSignedProperties);

            // SignedProperties section
            XmlElement xmlSignedPropertie = document.CreateElement("SignatureProperty");
            xmlSignedPropertie.SetAttribute("Id", "SignatureProperty-" + signer);
            xmlSignedPropertie.SetAttribute("Target", "#" + signer);
            xmlSignedProperties.AppendChild(xmlSignedPropertie);

            // Only the first matching element is read. If it is missing, InnerText throws and the
            // exception reaches the caller, since nothing here catches it.
            var tempSigningDate = isBienLaiCangVu ? document.GetElementsByTagName("NgayThuPhi")[0].InnerText : document.GetElementsByTagName("inv:signedDate")[0].InnerText;

            //MTT 01 áp dụng NĐ70
            if (document.GetElementsByTagName("inv:templateCode")[0]?.InnerText != null && document.GetElementsByTagName("inv:templateCode")[0].InnerText.Trim().Length == 1)
            {
                var invoiceSeries = document.GetElementsByTagName("inv:invoiceSeries")[0]?.InnerText;
                if (!string.IsNullOrEmpty(invoiceSeries))
                {
                    // Case-insensitive test of the series' first non-space character. When
                    // inv:templateCode trims to one character, a series starting with C or K makes
                    // today's date the signing date.
                    var firstSeriesChar = invoiceSeries.Trim().Substring(0, 1)?.ToUpper(); // "C", "K"
                    if (firstSeriesChar == "C" || firstSeriesChar == "K")
                        tempSigningDate = DateTime.Now.ToString("yyyy-MM-dd");
                }
            }

            XmlElement xmlTime = document.CreateElement("SigningTime");
            // The date text stays literal inside the format string; only the time part comes from
            // the clock.
            xmlTime.InnerText = DateTime.Now.ToString($"{tempSigningDate}THH:mm:ss");
            xmlSignedPropertie.AppendChild(xmlTime);

            XmlElement xmlSigningCert = document.CreateElement("SigningCertificate");
            xmlSignedPropertie.AppendChild(xmlSigningCert);

            XmlElement xmlCert = document.CreateElement("Cert");
            xmlSigningCert.AppendChild(xmlCert);

            XmlElement xmlCertDigest = document.CreateElement("CertDigest");
            xmlCert.AppendChild(xmlCertDigest);

            XmlElement xmlDigestMethod = document.CreateElement("DigestMethod", SignedXml.XmlDsigNamespaceUrl);
            XmlAttribute digestMethodAlgorithmAttr = document.CreateAttribute("Algorithm");
            digestMethodAlgorithmAttr.InnerText = "http://www.w3.org/2000/09/xmldsig#sha1";
            xmlDigestMethod.Attributes.Append(digestMethodAlgorithmAttr);
            xmlCertDigest.AppendChild(xmlDigestMethod);

            XmlElement xmlDigestValue = document.CreateElement("DigestValue", SignedXml.XmlDsigNamespaceUrl);
            xmlDigestValue.InnerText = Convert.ToBase64String(signingCertificate.GetCertHash());
            xmlCertDigest.AppendChild(xmlDigestValue);

            XmlElement xmlIssuerSerial = document.CreateElement("IssuerSerial");
            xmlCert.AppendChild(xmlIssuerSerial);

            XmlElement X509IssuerName = document.CreateElement("X509IssuerName", SignedXml.XmlDsigNamespaceUrl);
            X509IssuerName.InnerText = signingCertificate.Issuer;
            xmlIssuerSerial.AppendChild(X509IssuerName);

            XmlElement xmlSerialNumber = document.CreateElement("X509SerialNumber", SignedXml.XmlDsigNamespaceUrl);
            xmlSerialNumber.InnerText = signingCertificate.SerialNumber;
            xmlIssuerSerial.AppendChild(xmlSerialNumber);

            // The DataObject Id must equal the second reference's Uri without its leading #.
            DataObject dataObject = new DataObject
            {
                Data = xmlSignedProperties.SelectNodes("."),
                Id = "Object-" + signer
            };
            signedXml.AddObject(dataObject);
        }
        /// <summary>
        /// Loads the first element in document order whose Id is seller, whatever its name. Returns
        /// false when no such element exists or no seller certificate can be found; otherwise
        /// returns what CheckSignature reports.
        /// </summary>
        public static bool VerifyXmlFile(XmlDocument xmlDoc)
        {
            var signedXml = new SignedXml(xmlDoc);
            // Tìm phần tử Signature có Id = seller nếu không tìm thấy thì trả về false
            var sigElement = (XmlElement)xmlDoc.SelectSingleNode("//*[@Id='seller']");
            // check signature of document
            if (sigElement == null)
                return false;
            // load signature element to document
            signedXml.LoadXml(sigElement);
            // check the signature with its certificate, which must chain to a trusted root
            var certificate = GetCertByXML(xmlDoc, "seller");
            return certificate != null && signedXml.CheckSignature(certificate, false);
        }

        /// <summary>
        /// Returns false only when the certificate becomes effective after the document date; equal
        /// dates pass. Any exception, such as a missing date element or unparsable text, is
        /// swallowed and the method returns true.
        /// </summary>
        public static bool ValidateNgayHoaDon(XmlDocument xmldoc, X509Certificate2 cert)
        {
            try
            {
                // GetEffectiveDateString gives NotBefore as text in the current culture; it is
                // parsed back and reduced to a date.
                var effCert = DateTime.Parse(cert.GetEffectiveDateString()).Date;

                XmlNode iHD = xmldoc.SelectSingleNode("//DLHDon");
                if (iHD != null)
                {
                    var attrId = iHD.Attributes["Id"]?.Value;
                    if (string.IsNullOrEmpty(attrId))
                        attrId = iHD?.Attributes["id"]?.Value; // Standard GDT

                    // For these three Id values the date comes from NLap, otherwise from TDLap,
                    // both parsed strictly as yyyy-MM-dd.
                    if (attrId == "data92" || attrId == "data123" || attrId == "data78")
                    {
                        DateTime TimeSign = DateTime.ParseExact(xmldoc.GetElementsByTagName("NLap")[0].InnerText, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                        if (effCert > TimeSign)
                            return false;
                    }
                    else
                    {
                        DateTime signDate = DateTime.ParseExact(xmldoc.GetElementsByTagName("TDLap")[0].InnerText, "yyyy-MM-dd", CultureInfo.InvariantCulture);

                        if (effCert > signDate)
                            return false;
                    }
                    return true;
                }

                // Documents without DLHDon fall back to inv:invoiceIssuedDate, parsed leniently in
                // the current culture.
                var invoiceDate = DateTime.Parse(xmldoc.GetElementsByTagName("inv:invoiceIssuedDate")[0].InnerText).Date;
                if (effCert > invoiceDate)
                    return false;
            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// Returns an error code, or an empty string when the checks pass or any exception occurs.
        /// </summary>
        public static string ValidateNgayHoaDonTT78(XmlDocument xmldoc, DateTime signDate)
        {
            try
            {
                var today = DateTime.Now.Date;
                var dateSignature = signDate.Date;

                // Only dates are compared, so a signDate on any earlier day returns this code,
                // while today or a later day passes.
                if (today > dateSignature) // Sign vào ngày sau ngày hợp lệ
                {
                    return "CERT_NHTLHNSV"; // Ngày ký hiển thị trên hóa đơn lớn hơn ngày ký số (CERT_NHTLHNSV)
                }

                XmlNode iHD = xmldoc.SelectSingleNode("//DLHDon");
                if (iHD != null)
                {
                    var attrId = iHD.Attributes["Id"]?.Value;
                    if (string.IsNullOrEmpty(attrId))
                        attrId = iHD?.Attributes["id"]?.Value; // Standard GDT

                    // Only these three Id values get the NLap check; an NLap later than today
                    // returns the second code.
                    if (attrId == "data92" || attrId == "data123" || attrId == "data78")
                    {
                        DateTime TimeSign = DateTime.ParseExact(xmldoc.GetElementsByTagName("NLap")[0].InnerText, "yyyy-MM-dd", CultureInfo.InvariantCulture);
                        if (today < TimeSign)
                            return "CERT_NHTNHNHD"; // NGÀY ĐƯỢC ĐIỀN NHỎ HƠN NGÀY HIỆN TẠI
                    }
                }
            }
            catch
            {
            }
            return string.Empty;
        }

        /// <summary>
        /// isBienBan reports whether a non-empty inv:NGAY_BIEN_BAN exists. If the element is
        /// missing, the null lookup throws inside the try, so the method returns true with
        /// isBienBan left false.
        /// </summary>
        public static bool ValidateNgayBienBan(XmlDocument xmldoc, X509Certificate2 cert, ref bool isBienBan)
        {
            try
            {
                // Biên bản điều chỉnh  không có ngày ký, và lấy ngày hiện tại
                isBienBan = false;
                if (!string.IsNullOrEmpty(xmldoc.GetElementsByTagName("inv:NGAY_BIEN_BAN")[0].InnerText))
                {
                    isBienBan = true;
                    // If a seller signature with a certificate is already present, the date
                    // comparison is skipped.
                    if (GetCertByXML(xmldoc, "seller") != null) // Kiểm tra ký seller, ko kiểm tra ngày hiệu lực 
                        return true;

                    var effCert = DateTime.Parse(cert.GetEffectiveDateString()).Date;
                    var dateSign = DateTime.Parse(xmldoc.GetElementsByTagName("inv:NGAY_BIEN_BAN")[0].InnerText).Date;

                    if (effCert > dateSign)
                        return false;
                }
            }
            catch
            {
            }
            return true;
        }

        /// <summary>
        /// Later matches overwrite signingCert, because only the inner loop breaks. So the result
        /// is the first X509Data certificate of the last matching Signature element. Returns null
        /// when nothing matches or any exception occurs.
        /// </summary>
        public static X509Certificate2 GetCertByXML(XmlDocument xmlDoc, string signatureId)
        {
            try
            {
                var signedXml = new SignedXml(xmlDoc);
                var nodeList = xmlDoc.GetElementsByTagName("Signature");

                X509Certificate2 signingCert = null;
                // An empty signatureId matches every Signature element. Otherwise the element's Id
                // is lowercased before an exact comparison, so signatureId must be lowercase:
                // "seller" matches Id "Seller", but "NMua" never matches.
                bool isNeedSearch = !string.IsNullOrEmpty(signatureId);
                foreach (XmlNode node in nodeList)
                {
                    // Check current Signature element's id
                    if (!isNeedSearch || node.Attributes["Id"]?.Value.ToLower().Equals(signatureId) == true) //NMua
                    {
                        // The same SignedXml instance is reloaded for each matching node, which
                        // replaces its KeyInfo.
                        signedXml.LoadXml(node as XmlElement);

                        // Get cert base on SignedXml
                        foreach (KeyInfoClause clause in signedXml.KeyInfo)
                        {
                            if (clause is KeyInfoX509Data x509Data && x509Data.Certificates.Count > 0)
                            {
                                signingCert = (X509Certificate2)x509Data.Certificates[0];
                                break;
                            }
                        }
                    }
                }
                return signingCert;
            }
            catch
            {
                return null;
            }
        }
    }
}
