// Stand-in for the Windows certificate picker dialog (X509Certificate2UI), which .NET on Linux does not have.
// It shows no window: the user's choice is the first certificate offered.
namespace System.Security.Cryptography.X509Certificates
{
    public enum X509SelectionFlag
    {
        SingleSelection = 0
    }

    public static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            var selected = new X509Certificate2Collection();
            if (certificates.Count > 0)
            {
                selected.Add(certificates[0]);
            }

            return selected;
        }
    }
}
