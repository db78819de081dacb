/*
 * Exchanges length-prefixed JSON messages over the process's standard input and output. Read takes
 * a four-byte length followed by that many UTF-8 bytes and parses them as a JSON object, while
 * Write wraps a token as {"data": ...} and sends it in the same framing. Any read failure is
 * logged and surfaced as a generic INVALID_CONTENT exception.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace com.evtaro.einvoice.host
{
    using com.evtaro.einvoice.core.Utilities;
    using Newtonsoft.Json.Linq;

    internal static class DataHelper
    {
        internal static JObject Read()
        {
            try
            {                
                Logger.Infor("Enter Read");
                var stream = Console.OpenStandardInput();
                var lengthBytes = new byte[4];
                stream.Read(lengthBytes, 0, lengthBytes.Length);
                // BitConverter interprets the four prefix bytes in the machine's byte order.
                var length = BitConverter.ToInt32(lengthBytes, 0);
                Logger.Infor(string.Format("length:{0}", length));
                if (length < 0)
                {
                    throw new InvalidDataException("Negative message length.");
                }

                // the length counts bytes: read exactly this message's bytes, then decode them
                var content = new byte[length];
                // With throwOnEndOfStream false, a stream that ends early yields fewer bytes, and
                // total limits decoding to the bytes actually read.
                var total = stream.ReadAtLeast(content, length, throwOnEndOfStream: false);

                return JsonConvert.DeserializeObject<JObject>(System.Text.Encoding.UTF8.GetString(content, 0, total));
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                throw new Exception("INVALID_CONTENT");
            }

        }

        public static void Write(JToken data)
        {
            Logger.Infor("Begin write");
            var json = new JObject
            {
                ["data"] = data
            };

            var bytes = default(byte[]);
            try
            {
                bytes = System.Text.Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
            }
            catch
            {
                Logger.Infor(json.ToString(Formatting.None));
            }

            var stdout = Console.OpenStandardOutput();
            // The length goes out least significant byte first, so a 300-byte message is sent as
            // 0x2C, 0x01, 0x00, 0x00.
            stdout.WriteByte((byte)((bytes.Length >> 0) & 0xFF));
            stdout.WriteByte((byte)((bytes.Length >> 8) & 0xFF));
            stdout.WriteByte((byte)((bytes.Length >> 16) & 0xFF));
            stdout.WriteByte((byte)((bytes.Length >> 24) & 0xFF));
            stdout.Write(bytes, 0, bytes.Length);
            stdout.Flush();
            Logger.Infor("End Write");
        }
    }
}
