/*
 * Signs the XML of invoices and related tax documents as enveloped XML-DSig signatures, taking the
 * document kind from the flags on a SignatureEiv. Sign picks the Signature Id from those flags and
 * references both the target element and a signed-properties DataObject. It then computes the
 * signature and dispatches to one GenerateXMLSign* method, which writes it into a fixed slot
 * element. AddProperties and AddPropertiesTT123 register the DataObject that holds a SigningTime.
 * The placement methods create missing container and slot elements before appending, and the
 * document is changed in place and returned as OuterXml.
 */
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace EinvoiceSignLib
{
    public static class SignatureHelper78
    {
        /// <summary>
        /// These names serve both as the Signature Id prefixes chosen in Sign and as the slot
        /// elements the placement methods create under DSCKS.
        /// </summary>
        private const string defaultSigner = "NBan";
        private const string defaultSignerTB = "NNT"; // thông báo đăng ký tờ khai, báo tổng hợp đăng ký HĐ hoặc bảng tổng hợp
        private const string defaultSignerBL = "TCTPhi"; //biên lai
        private const string defaultSignerTTNCN = "TCTTNhap"; //chứng từ thuế TNCN
        private const string defaultSignerBkeTTNCN = "TChuc"; //bảng kê chứng từ thuế TNCN
        private const string defaultSignerBuyer = "NMua";
        private const string defaultSignerBuyerBL = "TCNBLai"; //biên lai
        /// <summary>
        /// Ký điện tử
        /// 2019-07-15
        /// </summary>
        /// <param name="signingCertificate">Chứng thư số</param>
        /// <param name="xmlDocument">Xml hóa đơn</param>
        /// <param name="uri">Đường dẫn cẩn cứ để ký</param>
        /// <param name="signer">signer seller/buyer/other</param>
        /// <param name="objSign"></param>
        /// <returns>Xml đã ký</returns>
        public static string Sign(X509Certificate2 signingCertificate, XmlDocument xmlDocument, string uri, string signer, SignatureEiv objSign)
        {
            // A uri of "#data" becomes "#data123". The element with that Id must exist in the
            // document, or ComputeSignature throws.
            uri += "123";//data123 ==> thu 123
            // The checks run in this order, so a document flagged both as a notice and as a
            // receipt gets the NNT prefix. With no flag set, the prefix stays NBan.
            var signerReal = defaultSigner;
            if (objSign.isTBaoToKhai || objSign.isMTTSingle)
            {
                signerReal = defaultSignerTB;
            }
            else if (objSign.isBienLai)
            {
                signerReal = defaultSignerBL;
            }
            else if (objSign.isChungTuTNCN)
            {
                signerReal = defaultSignerTTNCN;
            }
            else if (objSign.isBkeChungTuTNCN)
            {
                signerReal = defaultSignerBkeTTNCN;
            }
            // Example: prefix NBan with uri "#data123" gives the seller Id "NBan-data123".
            signerReal = signerReal + "-" + uri.Replace("#", "");

            // The buyer Id carries no uri suffix: it is TCNBLai for receipts and NMua otherwise.
            string signerBuyer = objSign.isBienLai ? defaultSignerBuyerBL : defaultSignerBuyer;

            // A signer that is null, empty or "seller" selects the seller Id built above; any
            // other value selects the buyer Id.
            SignedXml signedXml = new SignedXml(xmlDocument)
            {
                Signature = { Id = string.IsNullOrEmpty(signer) || signer == "seller" ? signerReal : signerBuyer },
                SigningKey = signingCertificate.PrivateKey
            };

            var reference = new Reference { Uri = uri };
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);

            // This must match the DataObject Id, "Object-" plus this Signature Id, set by
            // AddProperties or AddPropertiesTT123, so one of those must run before
            // ComputeSignature.
            var referenceObject = new Reference { Uri = "#Object-" + signedXml.Signature.Id };
            referenceObject.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(referenceObject);

            var keyInfo = new KeyInfo();
            var x509Data = new KeyInfoX509Data(signingCertificate);
            // Besides the certificate, the X509Data clause also carries the subject name string.
            x509Data.AddSubjectName(signingCertificate.SubjectName.Name);
            keyInfo.AddClause(x509Data);
            signedXml.KeyInfo = keyInfo;

            //Thêm thuộc tính
            if (objSign.isTBaoToKhai || objSign.isMTTSingle)
            {
                // Documents flagged isTBaoToKhai or isMTTSingle use AddPropertiesTT123; every
                // other kind uses AddProperties.
                AddPropertiesTT123(xmlDocument, signedXml, signingCertificate, signedXml.Signature.Id);
            }
            else
            {
                AddProperties(xmlDocument, signedXml, signingCertificate, signedXml.Signature.Id);
            }

            //Tạo chữ ký
            signedXml.ComputeSignature();

            //Ghi chữ ký
            XmlElement xmlDigitalSignature = signedXml.GetXml();

            //Ghi vào hóa đơn điện tử
            if (objSign.isTBaoToKhai)
            {
                // Placement is chosen in a different order from the Id prefix. isMTTSingle is
                // checked only after the receipt and personal income tax flags, and the
                // password-change case applies only when no document-kind flag is set.
                GenerateXMLSignTT123(xmlDocument, xmlDigitalSignature, signer);
            }
            else if (objSign.isBienLai)
            {
                GenerateXMLSignBienLai(xmlDocument, xmlDigitalSignature, signer);
            }
            else if (objSign.isChungTuTNCN)
            {
                GenerateXMLSignThueTNCN(xmlDocument, xmlDigitalSignature, signer);
            }
            else if (objSign.isBkeChungTuTNCN)
            {
                GenerateXMLSignBkeThueTNCN(xmlDocument, xmlDigitalSignature, signer);
            }
            else if (objSign.isMTTSingle)
            {
                GenerateXMLSignMayTinhTien(xmlDocument, xmlDigitalSignature, signer);
            }
            else if (objSign.isChangePassWord)
            {
                GenerateXMLSignChangpass(xmlDocument, xmlDigitalSignature, signer);
            }
            else
            {
                // In the default case, the signature goes under the DSCKS found beneath an HDon
                // element.
                GenerateXMLSign(xmlDocument, xmlDigitalSignature, signer, "//HDon");
            }

            //Trả về nội dung
            return xmlDocument.OuterXml;
        }

        /// <summary>
        /// Adds a DataObject with Id "Object-" plus the Signature Id. Its content is a
        /// SignatureProperties element holding one SignatureProperty, targeted at "#" plus that Id,
        /// which carries the SigningTime. No certificate block is added here.
        /// </summary>
        private static void AddProperties(XmlDocument document, SignedXml signedXml, X509Certificate2 signingCertificate, string signer)
        {
            // Add XMLDSig "Object" element to hold XAdES data.
            XmlElement objectElement = document.CreateElement("Object");

            objectElement.SetAttribute("Id", "Signinforid");

            //Add the QualifyingProperties element to the Object element
            XmlElement qualifyingPropertiesElement = document.CreateElement("QualifyingProperties");
            qualifyingPropertiesElement.SetAttribute("Target", "#" + signer);
            objectElement.AppendChild(qualifyingPropertiesElement);
            //Add the SignedProperties element
            XmlElement signedPropertiesElement = document.CreateElement("SignatureProperties");
            qualifyingPropertiesElement.AppendChild(signedPropertiesElement);
            objectElement.AppendChild(signedPropertiesElement);

            var signaturePropertyElement = document.CreateElement("SignatureProperty");
            signaturePropertyElement.SetAttribute("Id", "SignatureProperty-" + signer);
            signaturePropertyElement.SetAttribute("Target", "#" + signer);
            signedPropertiesElement.AppendChild(signaturePropertyElement);

            var signingTimeElement = document.CreateElement("SigningTime");
            // The inner call formats today's date as yyyy-MM-dd, and the outer format string keeps
            // those digits and dashes as literals. The result is the current date, a T and the
            // current HH:mm:ss time.
            signingTimeElement.InnerText = System.DateTime.Now.ToString(System.DateTime.Now.ToString("yyyy-MM-dd") + "THH:mm:ss");
            signaturePropertyElement.AppendChild(signingTimeElement);

            // Add the object
            var xadesObject = new DataObject();
            // The DataObject content is this SignatureProperties element alone.
            xadesObject.Data = signedPropertiesElement.SelectNodes(".");
            xadesObject.Id = "Object-" + signer;
            signedXml.AddObject(xadesObject);
        }

        /// <summary>
        /// GenerateXMLSign phòng trường hợp thẻ NBan đã tồn tại trong xml
        /// </summary>
        /// <param name="xmlDocument">Hóa đơn điện tử</param>
        /// <param name="signedXml">Xml chữ ký</param>
        /// <param name="signer">seller/buyer</param>
        /// <param name="keyXML"></param>
        private static void GenerateXMLSign(XmlDocument xmlDocument, XmlElement signedXml, string signer, string keyXML = "//HDon")
        {
            // With the default keyXML these paths become "//HDon//DSCKS/NBan" and so on, so only
            // slots below an element matched by keyXML are found.
            string keyNBAN = keyXML + "//DSCKS/NBan";
            string keyNMUA = keyXML + "//DSCKS/NMua";
            string key = keyXML + "//DSCKS";
            string keyCCKS = keyXML + "//DSCKS//CCKSKhac";

            bool isIPublisher = string.IsNullOrEmpty(signer) || signer == "seller";
            // When DSCKS is absent, keyXML must match an element; otherwise xmlnodeHDon is null
            // and the AppendChild below throws.
            XmlNode xmlnodeHDon = xmlDocument.SelectSingleNode(keyXML);
            XmlNode xmlnode = xmlDocument.SelectSingleNode(key);
            if (xmlnode == null)
            {
                xmlnode = xmlDocument.CreateElement("DSCKS");
                xmlnodeHDon.AppendChild(xmlnode);
                // The container is read back through the same scoped path after it is attached.
                xmlnode = xmlDocument.SelectSingleNode(key);
            }

            // ký nguoi ban
            if (xmlDocument.SelectSingleNode(keyNBAN) == null)
            {
                var ndb = xmlDocument.CreateElement(defaultSigner);
                if (isIPublisher)
                {
                    // Here the signature is attached to the new slot before the slot joins the
                    // document, which gives the same tree as attaching it afterwards.
                    ndb.AppendChild(signedXml);
                }
                xmlnode.AppendChild(ndb);
            }
            else if (isIPublisher)
            {
                // An existing slot gets the signature as another child, so re-signing adds a
                // second Signature beside the first.
                xmlDocument.SelectSingleNode(keyNBAN).AppendChild(signedXml);
            }

            // ký nguoi mua
            if (xmlDocument.SelectSingleNode(keyNMUA) == null)
            {
                var ndm = xmlDocument.CreateElement(defaultSignerBuyer);
                if (!isIPublisher)
                {
                    ndm.AppendChild(signedXml);
                }
                xmlnode.AppendChild(ndm);
            }
            else if (!isIPublisher)
            {
                xmlDocument.SelectSingleNode(keyNMUA).AppendChild(signedXml);
            }
            // ck khac
            if (xmlDocument.SelectSingleNode(keyCCKS) == null)
            {
                // CCKSKhac is created empty; none of these placement methods write a signature
                // into it.
                var ndb = xmlDocument.CreateElement("CCKSKhac");
                xmlnode.AppendChild(ndb);
            }
        }

        /// <summary>
        /// GenerateXMLSign phòng trường hợp thẻ TCTPhi đã tồn tại trong xml
        /// </summary>
        /// <param name="xmlDocument">Hóa đơn điện tử</param>
        /// <param name="signedXml">Xml chữ ký</param>
        /// <param name="signer">seller/buyer</param>
        private static void GenerateXMLSignBienLai(XmlDocument xmlDocument, XmlElement signedXml, string signer)
        {
            // Receipts send a seller-side signature to TCTPhi and any other signer to TCNBLai.
            // Unlike GenerateXMLSign, DSCKS is searched across the whole document and, if missing,
            // appended to the root element.
            bool isIPublisher = string.IsNullOrEmpty(signer) || signer == "seller";
            XmlNode xmlnode = xmlDocument.SelectSingleNode("//DSCKS");
            if (xmlnode == null)
            {
                xmlnode = xmlDocument.CreateElement("DSCKS");
                xmlDocument.DocumentElement.AppendChild(xmlnode);
            }

            // ký thu phi
            if (xmlDocument.SelectSingleNode("//DSCKS/TCTPhi") == null)
            {
                // The TCTPhi slot is created even when the signature belongs to TCNBLai, so both
                // slots exist after the call.
                var ndb = xmlDocument.CreateElement(defaultSignerBL);
                if (isIPublisher)
                {
                    ndb.AppendChild(signedXml);
                }
                xmlnode.AppendChild(ndb);
            }
            else if (isIPublisher)
            {
                xmlDocument.SelectSingleNode("//DSCKS/TCTPhi").AppendChild(signedXml);
            }

            // ký nguoi đóng
            if (xmlDocument.SelectSingleNode("//DSCKS/TCNBLai") == null)
            {
                var ndm = xmlDocument.CreateElement(defaultSignerBuyerBL);
                if (!isIPublisher)
                {
                    ndm.AppendChild(signedXml);
                }
                xmlnode.AppendChild(ndm);
            }
            else if (!isIPublisher)
            {
                xmlDocument.SelectSingleNode("//DSCKS/TCNBLai").AppendChild(signedXml);
            }

            // ck khac
            if (xmlDocument.SelectSingleNode("//DSCKS/CCKSKhac") == null)
            {
                var ndb = xmlDocument.CreateElement("CCKSKhac");
                xmlnode.AppendChild(ndb);
            }
        }

        /// <summary>
        /// GenerateXMLSign phòng trường hợp thẻ TCTTNhap đã tồn tại trong xml
        /// </summary>
        /// <param name="xmlDocument">Hóa đơn điện tử</param>
        /// <param name="signedXml">Xml chữ ký</param>
        /// <param name="signer">seller/buyer</param>
        private static void GenerateXMLSignThueTNCN(XmlDocument xmlDocument, XmlElement signedXml, string signer)
        {
            // This case has only the TCTTNhap slot. A signer other than null, empty or "seller"
            // leaves the signature out of the document, and only the missing slots are created.
            bool isIPublisher = string.IsNullOrEmpty(signer) || signer == "seller";
            XmlNode xmlnode = xmlDocument.SelectSingleNode("//DSCKS");
            if (xmlnode == null)
            {
                xmlnode = xmlDocument.CreateElement("DSCKS");
                xmlDocument.DocumentElement.AppendChild(xmlnode);
            }

            // ký cơ quan thuế
            if (xmlDocument.SelectSingleNode("//DSCKS/TCTTNhap") == null)
            {
                var ndb = xmlDocument.CreateElement(defaultSignerTTNCN);
                if (isIPublisher)
                {
                    ndb.AppendChild(signedXml);
                }
                xmlnode.AppendChild(ndb);
            }
            else if (isIPublisher)
            {
                xmlDocument.SelectSingleNode("//DSCKS/TCTTNhap").AppendChild(signedXml);
            }
            // ck khac
            if (xmlDocument.SelectSingleNode("//DSCKS/CCKSKhac") == null)
            {
                var ndb = xmlDocument.CreateElement("CCKSKhac");
                xmlnode.AppendChild(ndb);
            }
        }

        /// <summary>
        /// GenerateXMLSign phòng trường hợp thẻ TChuc đã tồn tại trong xml
        /// </summary>
        /// <param name="xmlDocument">Hóa đơn điện tử</param>
        /// <param name="signedXml">Xml chữ ký</param>
        /// <param name="signer">seller/buyer</param>
        private static void GenerateXMLSignBkeThueTNCN(XmlDocument xmlDocument, XmlElement signedXml, string signer)
        {
            // Same shape as the voucher case, with the single TChuc slot and the same handling of
            // a non-seller signer.
            bool isIPublisher = string.IsNullOrEmpty(signer) || signer == "seller";
            XmlNode xmlnode = xmlDocument.SelectSingleNode("//DSCKS");
            if (xmlnode == null)
            {
                xmlnode = xmlDocument.CreateElement("DSCKS");
                xmlDocument.DocumentElement.AppendChild(xmlnode);
            }

            // ký tổ chức
            if (xmlDocument.SelectSingleNode("//DSCKS/TChuc") == null)
            {
                var ndb = xmlDocument.CreateElement(defaultSignerBkeTTNCN);
                if (isIPublisher)
                {
                    ndb.AppendChild(signedXml);
                }
                xmlnode.AppendChild(ndb);
            }
            else if (isIPublisher)
            {
                xmlDocument.SelectSingleNode("//DSCKS/TChuc").AppendChild(signedXml);
            }
            // ck khac
            if (xmlDocument.SelectSingleNode("//DSCKS/CCKSKhac") == null)
            {
                var ndb = xmlDocument.CreateElement("CCKSKhac");
                xmlnode.AppendChild(ndb);
            }
        }

        private static void GenerateXMLSignChangpass(XmlDocument xmlDocument, XmlElement signedXml, string signer)
        {
            // Reuses the invoice placement scoped to the ChangePassword element, giving a DSCKS
            // below it with NBan, NMua and CCKSKhac; at least one ChangePassword element must
            // exist when DSCKS is missing.
            GenerateXMLSign(xmlDocument, signedXml, signer, "//ChangePassword");
        }

        /// <summary>
        /// Produces the same SigningTime property as AddProperties. The only difference is that
        /// SignatureProperties stays a child of QualifyingProperties and is not also appended to
        /// Object.
        /// </summary>
        private static void AddPropertiesTT123(XmlDocument document, SignedXml signedXml, X509Certificate2 signingCertificate, string signer)
        {
            var ngayLap = System.DateTime.Now.ToString("yyyy-MM-dd");
            // Add XMLDSig "Object" element to hold XAdES data.
            XmlElement objectElement = document.CreateElement("Object");

            objectElement.SetAttribute("Id", "Signinforid");

            //Add the QualifyingProperties element to the Object element
            XmlElement qualifyingPropertiesElement = document.CreateElement("QualifyingProperties");
            qualifyingPropertiesElement.SetAttribute("Target", "#" + signer);
            objectElement.AppendChild(qualifyingPropertiesElement);

            //Add the SignedProperties element
            XmlElement signedPropertiesElement = document.CreateElement("SignatureProperties");
            qualifyingPropertiesElement.AppendChild(signedPropertiesElement);

            var signaturePropertyElement = document.CreateElement("SignatureProperty");
            signaturePropertyElement.SetAttribute("Id", "SignatureProperty-" + signer);
            signaturePropertyElement.SetAttribute("Target", "#" + signer);
            signedPropertiesElement.AppendChild(signaturePropertyElement);

            var signingTimeElement = document.CreateElement("SigningTime");
            // ngayLap holds today's date as yyyy-MM-dd, so the text has the same form as in
            // AddProperties: date, T, then HH:mm:ss.
            signingTimeElement.InnerText = System.DateTime.Now.ToString(ngayLap + "THH:mm:ss");
            signaturePropertyElement.AppendChild(signingTimeElement);

            // Add the object
            var xadesObject = new DataObject();
            xadesObject.Data = signedPropertiesElement.SelectNodes(".");
            xadesObject.Id = "Object-" + signer;
            signedXml.AddObject(xadesObject);
        }

        /// <summary>
        /// Used when isTBaoToKhai is set. There is a single NNT slot, so a non-seller signer leaves
        /// the signature unplaced, and neither NMua nor CCKSKhac is created.
        /// </summary>
        private static void GenerateXMLSignTT123(XmlDocument xmlDocument, XmlElement signedXml, string signer)
        {
            bool isIPublisher = string.IsNullOrEmpty(signer) || signer == "seller";
            var xmlnode = xmlDocument.SelectSingleNode("//DSCKS");
            if (xmlnode == null)
            {
                xmlnode = xmlDocument.CreateElement("DSCKS");
                xmlDocument.DocumentElement.AppendChild(xmlnode);
            }

            // ký người nộp thuế
            if (xmlDocument.SelectSingleNode("//DSCKS/NNT") == null)
            {
                var ndb = xmlDocument.CreateElement(defaultSignerTB);
                xmlnode.AppendChild(ndb);
                if (isIPublisher)
                {
                    ndb.AppendChild(signedXml);
                }
            }
            else if (isIPublisher)
            {
                xmlDocument.SelectSingleNode("//DSCKS/NNT").AppendChild(signedXml);
            }
        }

        private static void GenerateXMLSignMayTinhTien(XmlDocument xmlDocument, XmlElement signedXml, string signer)
        {
            bool isIPublisher = string.IsNullOrEmpty(signer) || signer == "seller";
            // "TDiep" has no leading slashes, so it matches only when TDiep is the root element;
            // otherwise a new TDiep is appended under the root.
            XmlNode xmlnode = xmlDocument.SelectSingleNode("TDiep");
            if (xmlnode == null)
            {
                xmlnode = xmlDocument.CreateElement("TDiep");
                xmlDocument.DocumentElement.AppendChild(xmlnode);
            }

            // This check searches below any TDiep in the document, not only the one selected
            // above, so an existing nested CKSNNT is reused.
            if (xmlDocument.SelectSingleNode("//TDiep//CKSNNT") == null)
            {
                var ndb = xmlDocument.CreateElement("CKSNNT");
                xmlnode.AppendChild(ndb);
                if (isIPublisher)
                {
                    ndb.AppendChild(signedXml);
                }
            }
            else if (isIPublisher)
            {
                xmlDocument.SelectSingleNode("//TDiep//CKSNNT").AppendChild(signedXml);
            }
        }
    }
}
