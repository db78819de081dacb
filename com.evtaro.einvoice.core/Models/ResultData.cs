/*
 * Reply shapes from the contract service. ResultData carries the Base64 PDF returned by a fetch,
 * and ResultGetData wraps the Notify returned after an update.
 */
using System;

namespace com.evtaro.einvoice.core.Models
{
    public class ResultData
    {
        public string Result { get; set; }
    }
    public class ResultGetData
    {
        public Notify Result { get; set; }
    }

    public class Notify
    {
        /// <summary>
        /// The parameterless constructor lets JsonConvert build instances from replies.
        /// </summary>
        public Notify() { }

        public Notify(string type, string title, string message)
        {
            Type = type;
            Title = title;
            Message = message;
        }

        public string Type { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string Url { get; set; }
        public Object Data { get; set; }
    }

    
}
