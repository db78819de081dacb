/*
 * Packs a string as Base64 of a 4-byte length prefix followed by GZip data, and unpacks it again.
 * ProcessMessage and UpdateDataEConTract use it as the outer layer of the request payload.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace com.evtaro.einvoice.core.Utilities
{
    public static class ZipData
    {
        public static string CompressString(this string plainText)
        {
            Logger.Infor("Start Compress string");
            var bytes = Encoding.UTF8.GetBytes(plainText);
            var msi = new MemoryStream();
            // leaveOpen keeps msi usable after the GZip stream is disposed, and disposing it is
            // what flushes the final compressed bytes into msi.
            using (var gs = new GZipStream(msi, CompressionMode.Compress, true))
            {
                gs.Write(bytes, 0, bytes.Length);
            }

            msi.Position = 0;
            var buffer = new byte[msi.Length];
            msi.Read(buffer, 0, buffer.Length);

            var gzBuffer = new byte[buffer.Length + 4];
            Buffer.BlockCopy(buffer, 0, gzBuffer, 4, buffer.Length);
            // The prefix is the uncompressed UTF-8 byte count in BitConverter byte order. For
            // "abc" that is 3, which on little-endian machines is stored as 03 00 00 00 ahead of
            // the GZip data.
            Buffer.BlockCopy(BitConverter.GetBytes(bytes.Length), 0, gzBuffer, 0, 4);
            var result = Convert.ToBase64String(gzBuffer);
            Logger.Infor("End Compress string");

            return result;
        }

        public static string DecompressString(this string compressedText)
        {
            try
            {
                Logger.Infor("Start Decompress string");
                var gzBuffer = Convert.FromBase64String(compressedText);
                using (var msi = new MemoryStream())
                {
                    // The prefix sizes the output buffer, so a wrong prefix decodes to the wrong
                    // length.
                    var dataLength = BitConverter.ToInt32(gzBuffer, 0);
                    msi.Write(gzBuffer, 4, gzBuffer.Length - 4);

                    var buffer = new byte[dataLength];

                    msi.Position = 0;
                    using (var gs = new GZipStream(msi, CompressionMode.Decompress))
                    {
                        // Throws if the stream ends before the prefixed length is reached; the
                        // catch reports that as INVALID_CONTENT.
                        gs.ReadExactly(buffer, 0, buffer.Length);
                    }

                    var result = Encoding.UTF8.GetString(buffer);
                    Logger.Infor("End Decompress string");
                    return result;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                // The input text is appended after a newline, so the reply's Note carries the
                // offending payload.
                throw new Exception("INVALID_CONTENT" + "\n" + compressedText);
            }
        }
    }

    /// <summary>
    /// Status kept in Signature.Error. GetCertificate sets Ok and reports failures as exceptions
    /// instead.
    /// </summary>
    public enum SignatureError
    {
        Ok = 0,
        NoCert = 1,
        Cancel = 2,
        Expired = 3,
        Orther = 4
    }
}
