/*
 * One contract in a signing request: ids echoed to the contract service, PDF bytes filled by the
 * fetch and then replaced by the signed copy, and X, Y and PageIndex for placing the signature.
 */
using System;

namespace com.evtaro.einvoice.core.Models
{
    public class EContract
    {
        public decimal Id { get; set; }
        public string Guid { get; set; }
        public string Content { get; set; }
        public string Manifest { get; set; }
        public string Result { get; set; }
        public byte[] PdfData { get; set; }

        public int X { get; set; }
        public int Y { get; set; }
        public int PageIndex { get; set; }
        public int? TenantId { get; set; }
    }
}
