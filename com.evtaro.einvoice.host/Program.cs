/*
 * Runs the native-messaging host loop. It reads each framed JSON request through DataHelper,
 * passes it to core.DataProcessing.ProcessMessage and writes one reply per request. The loop stops
 * when input ends, a TEST request arrives or the result is EXIT. A result that is not ERROR goes
 * back serialized, Base64 encoded and then compressed. An ERROR result goes back as plain JSON
 * holding only Result and Note. Any exception ends the loop and is logged.
 */
namespace com.evtaro.einvoice.host
{
    using Newtonsoft.Json.Linq;
    using System;
    using System.Configuration;
    using core.Utilities;
    using Newtonsoft.Json;

    internal class Program
    {
        private static void Main(string[] args)
        {
            try
            {
                core.Common.IsLog = ConfigurationSettings.AppSettings["isLog"] == "1";
                core.Common.Uri = ConfigurationSettings.AppSettings["uri"];
                Logger.Infor("Connected!");
                Logger.Infor("URI: " + core.Common.Uri);

                JObject json = null;
                while ((json = DataHelper.Read()) != null)
                {
                    var data = json["data"]?.Value<string>();
                    // ToUpper makes the match case-insensitive. A request with no data string
                    // yields null, the comparison is not true, and the request is processed
                    // normally.
                    if (data?.ToUpper().Equals("TEST") == true)
                    {
                        Logger.Infor("Enter Test func");
                        Logger.Infor("Data:" + data);
                        DataHelper.Write("OK");
                        // Returning here ends the process after the OK reply, so no later message
                        // in the same stream is answered.
                        return;
                    }
                    var result = core.DataProcessing.ProcessMessage(json);
                    var sresult = JsonConvert.SerializeObject(result);
                    Logger.Infor(sresult);
                    if (result.Result != "ERROR")
                    {
                        DataHelper.Write(ZipData.CompressString(CryptoHelper.Base64Encode(sresult)));
                    }
                    else
                    {
                        // ExtensionClient and HostTests.SendRequest treat a reply that starts with
                        // '{' as this plain error form.
                        DataHelper.Write(JsonConvert.SerializeObject(new { result.Result, result.Note }));
                    }

                    if (result.Result == "EXIT")
                    {
                        return;
                    }
                    else
                    {

                        Logger.Infor("End");
                        continue;
                    }                    
                }
                Logger.Infor("Disconnected!");
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
          
        }
    }
}
