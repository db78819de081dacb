/*
 * Request and reply shape: ProcessMessage deserializes it, SignInvoice fills it in and returns it.
 * Whichever of PdfData, PdfDatas or Eivs is set decides the signing path, and Result and Note
 * carry the outcome back.
 */
using com.evtaro.einvoice.core.Utilities;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace com.evtaro.einvoice.core.Models
{
    public class Invoice
    {
        public decimal Id { get; set; }
        public string Guid { get; set; }
        public string Content { get; set; }
        public string Manifest { get; set; }
        public string Result { get; set; }
        public bool IsBangKe { get; set; }
        
        public List<decimal> listID { get; set; }

        /// <summary>
        /// Date given to ValidateNgayHoaDonTT78. A year before 2019 is swapped for the current time
        /// first.
        /// </summary>
        public DateTime NGAY_HOA_DON { get; set; }
    }
    public class SignerEnum
    {
        public enum Signer
        {
            Seller = 0,
            Buyer = 1
        }
    }
    public class SignJson
    {
        public string Token { get; set; }
        /// <summary>
        /// Seller becomes "seller" for XmlSigner.Sign; Buyer becomes "buyer".
        /// </summary>
        public SignerEnum.Signer Signer { get; set; }
        public string TaxCode { get; set; }
        public List<Invoice> Eivs { get; set; }
        public string Note { get; set; }
        public string Result { get; set; }
        public X509Certificate2 Certificate { get; set; }
        public byte[] PdfData { get; set; }
        public List<EContract> PdfDatas { get; set; }
        public Uri UrlApi { get; set; }
        /// <summary>
        /// Set only while a request to the contract service is being serialized, then blanked.
        /// </summary>
        public string UserName { get; set; }
        public string Password { get; set; }
        public Notify Notify { get; set; }
        public string SignVersion { get; set; }
    }
}
