// Stand-in for the browser extension: it encodes a request as the extension does, starts the host program,
// sends the request as one native message (4-byte length, then the JSON) and prints the reply, decoded.
// Run: dotnet run --project stubs/ExtensionClient -- <request.json | TEST>
using com.evtaro.einvoice.core.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace ExtensionClient
{
    public static class ExtensionClient
    {
        public static void Main(string[] args)
        {
            var data = args[0].ToUpper() == "TEST" ? "TEST" : File.ReadAllText(args[0]).Base64Encode().CompressString();
            var reply = Send(data);
            // OK and the error notes come plain; a signed request comes back encoded as it went
            Console.WriteLine(reply == "OK" || reply.StartsWith("{") ? reply : reply.DecompressString().Base64Decode());
        }

        /// <summary>Sends {"data": data} to a new host process and gives back the reply's data.</summary>
        public static string Send(string data) => SendAll(data)[0];

        /// <summary>Sends each {"data": data} to one new host process, all written before any reply is read, and gives back the replies' data.</summary>
        public static string[] SendAll(params string[] data)
        {
            var hostPath = typeof(ExtensionClient).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "HostPath").Value;
            var start = new ProcessStartInfo("dotnet", new[] { hostPath }) { RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var host = Process.Start(start))
            {
                var stdin = host.StandardInput.BaseStream;
                foreach (var item in data)
                {
                    var message = Encoding.UTF8.GetBytes(new JObject { ["data"] = item }.ToString(Formatting.None));
                    stdin.Write(BitConverter.GetBytes(message.Length));
                    stdin.Write(message);
                }
                stdin.Flush();

                var stdout = host.StandardOutput.BaseStream;
                var replies = new string[data.Length];
                for (var i = 0; i < replies.Length; i++)
                {
                    var length = new byte[4];
                    stdout.ReadExactly(length);
                    var reply = new byte[BitConverter.ToInt32(length)];
                    stdout.ReadExactly(reply);
                    replies[i] = JObject.Parse(Encoding.UTF8.GetString(reply))["data"].Value<string>();
                }
                host.StandardInput.Close();
                host.WaitForExit();
                return replies;
            }
        }
    }
}
