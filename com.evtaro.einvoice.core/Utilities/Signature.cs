/*
 * Pairs the certificate chosen by Token.GetCertificate with a SignatureError status.
 */
using System.Security.Cryptography.X509Certificates;

namespace com.evtaro.einvoice.core.Utilities
{
    public class Signature
    {
        public X509Certificate2 Certificate { get; set; }
        public SignatureError Error { get; set; }

        public Signature()
        {
        }
    }
}
