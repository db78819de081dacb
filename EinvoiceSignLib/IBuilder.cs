/*
 * Builder contract yielding the SignatureEiv whose flags steer XmlSigner.Sign's branch choice.
 */
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;

namespace EinvoiceSignLib
{
    public interface IBuilder
    {
        void SetData();
        SignatureEiv GetSignatureEiv();
        SignatureEiv GetSetDataSignatureEiv();
    }
}
