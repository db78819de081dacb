/*
 * Converts UTF-8 text to and from Base64. ZipData adds the outer layer of the request payload, and
 * decoding failures surface as INVALID_CONTENT.
 */
using System;
using System.Text;

namespace com.evtaro.einvoice.core.Utilities
{
    public static class CryptoHelper
    {
        public static string Base64Encode(this string plainText)
        {
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(plainTextBytes);
        }
        public static string Base64Decode(this string base64EncodedData)
        {
            try
            {
                var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
                return Encoding.UTF8.GetString(base64EncodedBytes);
            }
            catch
            {
                // Bad Base64 and null input both end up here, giving the same code ProcessMessage
                // returns for other unreadable input.
                throw new Exception("INVALID_CONTENT");
            }
        }
    }
}
