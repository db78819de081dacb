/*
 * Process-wide settings: IsLog gates Logger.Infor, and Uri is passed to XmlSigner.Sign.
 */
namespace com.evtaro.einvoice.core
{
    public static class Common
    {
        public static bool IsLog { get; set; }
        public static string Uri { get; set; }
    }
}
