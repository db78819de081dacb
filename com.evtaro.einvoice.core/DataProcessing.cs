/*
 * Decodes an incoming signing request, picks a certificate through Token.GetCertificate and signs
 * the request's content with it. ProcessMessage takes the "data" string, undoes CompressString and
 * Base64Encode, deserializes a SignJson and hands it to SignInvoice. SignInvoice follows one of
 * three paths: a single PDF in PdfData, a list of contracts in PdfDatas whose bytes are fetched
 * from a remote service and written back to it, or XML invoices in Eivs. Failures are raised as
 * exceptions whose Message is a code such as CERT_CANCEL. ProcessMessage turns them into a
 * SignJson with Result "ERROR" and the code in Note. The static URL_DATA and URL_UPDATE are set on
 * each contract run before GetDataEConTract and UpdateDataEConTract read them.
 */
using com.evtaro.einvoice.core.Models;
using com.evtaro.einvoice.core.Utilities;
using EinvoiceSignLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace com.evtaro.einvoice.core
{
    public static class DataProcessing
    {
        /// <summary>
        /// Relative paths. SignInvoice joins them to the API base to form URL_UPDATE and URL_DATA.
        /// </summary>
        public static string URL_API_UPDATE = "/api/services/app/FileUploads/UpdateContent";
        public static string URL_API_DATA = "/api/services/app/FileUploads/GetFileById";
        /// <summary>
        /// Static, so the value set by the latest contract run is the one the HTTP helpers use.
        /// </summary>
        public static Uri URL_UPDATE;
        public static Uri URL_DATA;

        /// <summary>
        /// Written into each outgoing request body by both HTTP helpers and blanked again in their
        /// finally blocks.
        /// </summary>
        private static string apiUserName = "API_USERNAME";
        private static string apiPassword = "API_PASSWORD";

        /// <summary>
        /// Expects "data" to hold CompressString(Base64Encode(json)), the same layering
        /// UpdateDataEConTract produces. Exceptions from decoding or signing are caught here and
        /// come back in the reply, not thrown.
        /// </summary>
        public static SignJson ProcessMessage(JObject data)
        {
            try
            {
                Logger.Infor("Enter ProcessMessage");
                // The unwrapping order matters: decompress first, then Base64-decode. Either step
                // fails with INVALID_CONTENT on unreadable input.
                var value = data["data"].Value<string>().DecompressString().Base64Decode();

                return SignInvoice(value.ToSignJson());
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                // Logs the raw payload next to the exception so the failing input can be examined.
                Logger.Infor("Error Data: " + data["data"]?.Value<string>());
                return new SignJson { Result = "ERROR", Note = ex.Message };
            }
        }

        /// <summary>
        /// Any JSON error is reported as INVALID_CONTENT, matching the code the decoding helpers
        /// use.
        /// </summary>
        private static SignJson ToSignJson(this string jsonString)
        {
            try
            {
                return JsonConvert.DeserializeObject<SignJson>(jsonString);
            }
            catch
            {
                throw new Exception("INVALID_CONTENT");
            }
        }

        /// <summary>
        /// The path is chosen by content: PdfData wins if it is set, then a non-empty PdfDatas,
        /// otherwise Eivs. The same SignJson is changed in place and returned.
        /// </summary>
        private static SignJson SignInvoice(SignJson json)
        {

            Logger.Infor("Start Sign");
            // Read here but used only on the invoice path.
            var certVersion = ConfigurationSettings.AppSettings["SignVersion"]?.ToString();

            if (json.PdfData != null)
            {
                try
                {
                    var file = json.PdfData;

                    // The catch also covers the certificate lookup, so NO_CERT or CERT_CANCEL from
                    // Token also surface as CERT_NOTMATCH on this path.
                    var cert = Token.GetCertificate(json.TaxCode);

                    var fileSign = Utilities.PdfSigner.Sign(file, cert.Certificate);

                    // Replaces the input bytes with the signed output, so the reply carries the
                    // signed PDF.
                    json.PdfData = fileSign;
                    json.Result = "OK";

                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    throw new Exception("CERT_NOTMATCH");
                }
            }
            else if (json.PdfDatas?.Count > 0)
            {
                var contracts = json.PdfDatas;

                if (contracts.Count == 0)
                {
                    json.Note = "Error";
                    throw new Exception("INVALID_CONTENT");
                }

                var list = new List<EContract>();

                // Picked once per request, so the selection dialog appears once even for many
                // contracts.
                var cert = Token.GetCertificate(json.TaxCode);

                // A one-entry carrier reused for every contract. Its slot is overwritten in the
                // loop, so each fetch sends only the current contract.
                var jsonSub = new SignJson { PdfDatas = new List<EContract> { new EContract() } };

                // Default base used when the apiSign setting is absent.
                var urlDomain = ConfigurationSettings.AppSettings["apiSign"] ?? "https://api.contract-service.example";
                try
                {
                    // the service account goes only to the configured contract service's host
                    if (json.UrlApi.Host != new Uri(urlDomain).Host) throw new UriFormatException();
                    URL_DATA = new Uri(json.UrlApi, URL_API_DATA);
                    URL_UPDATE = new Uri(json.UrlApi, URL_API_UPDATE);

                }
                catch (Exception)
                {
                    // Also reached when UrlApi is null, since reading Host then throws. Requests
                    // then go to the configured domain.
                    URL_DATA = new Uri(new Uri(urlDomain), URL_API_DATA);
                    URL_UPDATE = new Uri(new Uri(urlDomain), URL_API_UPDATE);
                }

                foreach (var contract in contracts)
                {
                    try
                    {
                        Logger.Infor($"PdfSigner Id: {contract.Id} Guid: {contract.Guid} X: {contract.X} Y: {contract.Y} PageIndex: {contract.PageIndex} ");
                        jsonSub.PdfDatas[0] = contract;

                        // GetDataEConTract logs its own errors and returns null instead of
                        // throwing.
                        contract.PdfData = GetDataEConTract(jsonSub);

                        // Signs at the position and page carried by the contract itself.
                        contract.PdfData = EinvoiceSignLib.PdfSigner.Sign(contract.PdfData, cert.Certificate, contract.X, contract.Y, contract.PageIndex);
                        contract.Result = "OK";

                        list.Add(contract);
                    }
                    catch (Exception ex)
                    {
                        // The first failing contract ends the loop. It is marked "E" and a code is
                        // rethrown, so later contracts are not signed and no update is sent.
                        Logger.Error(ex);
                        contract.Result = "E";
                        list.Add(contract);
                        // SIGN_ERROR passes through only when there is a single contract. With
                        // more contracts it becomes CERT_CANCEL, like any unlisted message.
                        if (ex.Message == "SIGN_ERROR" && contracts.Count == 1)
                        {
                            throw new Exception("SIGN_ERROR");
                        }
                        if (ex.Message == "CERT_INSPIRE")
                        {
                            throw new Exception("CERT_INSPIRE");
                        }
                        if (ex.Message == "CERT_NOTMATCH_INDIVIDUAL")
                        {
                            throw new Exception("CERT_NOTMATCH_INDIVIDUAL");
                        }

                        throw new Exception("CERT_CANCEL");
                    }

                }

                json.PdfDatas = list;

                try
                {
                    // Sends the whole request, signed bytes included, to URL_UPDATE. The service's
                    // Notify is kept for the reply.
                    json.Notify = UpdateDataEConTract(json);

                    // PDF bytes are cleared after the update, so the returned SignJson carries
                    // per-contract results without the files.
                    json.PdfDatas.ForEach(x => x.PdfData = null);

                }
                catch (Exception)
                {
                    Logger.Infor($"UpdateDataEConTract Exception data");
                    // With one contract the failure is reported as SIGN_ERROR. With several it is
                    // only logged and the reply still returns.
                    if (contracts.Count == 1)
                        throw new Exception("SIGN_ERROR");
                }
            }
            else
            {
                // A missing SignVersion setting is noted in Note, but signing still goes on.
                if (string.IsNullOrEmpty(certVersion))
                {
                    json.Note = "CERT_VERSION";
                }

                json.SignVersion = certVersion;

                var invoices = json.Eivs;
                // Seller maps to "seller"; any other value maps to "buyer".
                var signerType = (json.Signer == SignerEnum.Signer.Seller ? "seller" : "buyer");

                // An empty invoice list is rejected before the certificate dialog is shown.
                if (invoices.Count == 0)
                {
                    json.Note = "Error";
                    throw new Exception("INVALID_CONTENT");
                }

                var list = new List<Invoice>();

                var cert = Token.GetCertificate(json.TaxCode);

                // The chosen certificate is copied into the reply.
                json.Certificate = cert.Certificate;

                var message = "";

                // Passed by ref to ValidateNgayBienBan. It is declared once outside the loop, so
                // its value carries from one invoice to the next unless that call resets it.
                bool appendDateBB = false;

                foreach (var invoice in invoices)
                {
                    try
                    {
                        string eInvoice = invoice.Content;
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(eInvoice);

                        // kiểm tra ngày ký BB hợp lệ
                        if (!EinvoiceSignLib.XmlSigner.ValidateNgayBienBan(doc, cert.Certificate, ref appendDateBB))
                        {
                            throw new Exception("CERT_BB_INSPIRE");
                        }

                        // ValidateNgayHoaDon runs only when appendDateBB is false after the
                        // ValidateNgayBienBan check.
                        if (!appendDateBB)
                        {
                            // kiểm tra ngày ký của hóa đơn hợp lệ
                            if (!EinvoiceSignLib.XmlSigner.ValidateNgayHoaDon(doc, cert.Certificate))
                            {
                                throw new Exception("CERT_INSPIRE");
                            }
                        }

                        //kiểm tra ngày hóa đơn
                        var ngayHoaDon = invoice.NGAY_HOA_DON;
                        // Dates before 2019 are replaced by the current time before the check.
                        // This includes an unset NGAY_HOA_DON, whose default year is 1.
                        if (ngayHoaDon.Year < 2019)
                        {
                            ngayHoaDon = DateTime.Now;
                        }
                        message = EinvoiceSignLib.XmlSigner.ValidateNgayHoaDonTT78(doc, ngayHoaDon);
                        // A non-empty text means failure and becomes the exception message. If it
                        // contains "CERT_" it reaches the caller unchanged; otherwise it turns
                        // into CERT_CANCEL below.
                        if (message.Length > 0)
                        {
                            throw new Exception(message);
                        }

                        eInvoice = XmlSigner.Sign(doc, cert.Certificate, Common.Uri, signerType);

                        // When IsBangKe is set, the Manifest XML is signed separately with the
                        // same certificate and signer type.
                        if (invoice.IsBangKe)
                        {
                            Logger.Infor("Sign BK");
                            XmlDocument doc1 = new XmlDocument();
                            doc1.LoadXml(invoice.Manifest);
                            invoice.Manifest = EinvoiceSignLib.XmlSigner.Sign(doc1, cert.Certificate, Common.Uri, signerType);
                        }

                        invoice.Content = eInvoice;
                        invoice.Result = "OK";

                        list.Add(invoice);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex);
                        invoice.Result = "E";
                        list.Add(invoice);
                        // Codes containing "CERT_" are passed on as they are, such as
                        // CERT_BB_INSPIRE and CERT_INSPIRE. XML parse errors and anything else
                        // become CERT_CANCEL. As in the contract path, the first failure ends the
                        // loop.
                        if (ex.Message.Contains("CERT_"))
                        {
                            throw new Exception(ex.Message);
                        }

                        throw new Exception("CERT_CANCEL");

                    }
                }

                json.Eivs = list;
            }


            Logger.Infor("Sign - Done");

            return json;
        }

        /// <summary>
        /// Posts the one-contract request as JSON to URL_DATA and decodes the Base64 Result of the
        /// reply into PDF bytes. It returns null on an empty reply or on any error, which is logged
        /// rather than thrown.
        /// </summary>
        private static byte[] GetDataEConTract(SignJson obj)
        {
            byte[] result = null;
            try
            {

                obj.UserName = apiUserName;
                obj.Password = apiPassword;
                string json = JsonConvert.SerializeObject(obj);

                var httpWebRequest = (HttpWebRequest)WebRequest.Create(URL_DATA);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";

                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream(), System.Text.Encoding.ASCII))
                {
                    streamWriter.Write(json);
                }

                // A missing response stream falls back to Stream.Null, which reads as empty, so
                // the method returns null.
                using (Stream stream = httpWebRequest.GetResponse().GetResponseStream() ?? Stream.Null)
                {
                    using (StreamReader streamReader = new StreamReader(stream))
                    {
                        string r = streamReader.ReadToEnd();
                        if (string.IsNullOrEmpty(r) == false)
                        {
                            var responseObj = JsonConvert.DeserializeObject<ResultData>(r);
                            result = Convert.FromBase64String(responseObj.Result);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Infor($"GetDataEConTract Exception {ex.Message}");
                Logger.Error(ex);
            }
            finally
            {
                // Runs whether or not the request succeeded, so the object no longer holds the
                // credentials afterwards.
                obj.UserName = "";
                obj.Password = "";
            }
            return result;
        }

        /// <summary>
        /// Encodes the SignJson the same way ProcessMessage decodes its input, wraps it as
        /// {'data':'...'} and posts it to URL_UPDATE. It never throws: on any error it returns the
        /// default error Notify with the exception text in Message.
        /// </summary>
        private static Notify UpdateDataEConTract(SignJson obj)
        {
            var result = new Notify("error", "An error occurred!", "Signed to contract failed.");
            try
            {
                obj.UserName = apiUserName;
                obj.Password = apiPassword;
                var compressedData = JsonConvert.SerializeObject(obj).Base64Encode().CompressString();
                // The compressed text is Base64, which has no quote characters, so plain
                // concatenation needs no escaping.
                string json = "{'data':'" + compressedData +
                 "'}";

                var httpWebRequest = (HttpWebRequest)WebRequest.Create(URL_UPDATE);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";
                // With ASCII output each character is one byte, so the character count equals the
                // byte count sent.
                httpWebRequest.ContentLength = json.Length;

                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream(), System.Text.Encoding.ASCII))
                {
                    streamWriter.Write(json);
                }
                using (Stream stream = httpWebRequest.GetResponse().GetResponseStream() ?? Stream.Null)
                {
                    using (StreamReader streamReader = new StreamReader(stream))
                    {
                        string r = streamReader.ReadToEnd();
                        if (string.IsNullOrEmpty(r) == false)
                        {
                            // A reply with no Result field makes this null, not the default error
                            // Notify.
                            result = JsonConvert.DeserializeObject<ResultGetData>(r).Result;
                        }
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                result.Message = $"Signed to contract failed. Exception: {ex.Message}";
                Logger.Infor(result.Message);
                Logger.Error(ex);
                return result;
            }
            finally
            {
                obj.UserName = "";
                obj.Password = "";
            }
        }
    }
}
