// Stand-in for ESignLibrary, the PDF signing library that the two PdfSigner classes call and that no registry serves.
// It signs for real with the given certificate's private key (a detached CMS signature over SHA-256) and draws the
// signature box on the chosen page; the PDF work is done by iTextSharp.LGPLv2.Core.
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace ESignLibrary
{
    public static class ESign
    {
        /// <summary>Font file of the signature's text.</summary>
        public static string PathOfFont;
        /// <summary>Text of the signature box: 1 = the line and the date, 2 = the line and the signer's name, 3 = the line only.</summary>
        public static int signRender;
        public static int signHeight;
        public static int signWidth;
        /// <summary>Page to sign, from 1; -1 is the last page.</summary>
        public static int trang;
        /// <summary>Margin between the box and the bottom of the page.</summary>
        public static int LeDoc;
        /// <summary>Margin between the box and the right side of the page.</summary>
        public static int LeNgang;

        /// <summary>Signs at the bottom right of the page, inside the margins; throws where it cannot sign.</summary>
        public static void ETAXSignPDFTSD(X509Certificate2 cert, DateTime signDate, byte[] input, ref byte[] output)
        {
            output = SignPdf(input, cert, signDate, page => new Rectangle(page.Right - LeNgang - signWidth, page.Bottom + LeDoc,
                page.Right - LeNgang, page.Bottom + LeDoc + signHeight));
        }

        /// <summary>Signs with the box's lower left corner at X, Y; false where it cannot sign.</summary>
        public static bool EContractSignPDF(int X, int Y, X509Certificate2 cert, DateTime signDate, byte[] input, ref byte[] output)
        {
            try
            {
                output = SignPdf(input, cert, signDate, page => new Rectangle(X, Y, X + signWidth, Y + signHeight));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static byte[] SignPdf(byte[] input, X509Certificate2 cert, DateTime signDate, Func<Rectangle, Rectangle> place)
        {
            var reader = new PdfReader(input);
            var page = trang == -1 ? reader.NumberOfPages : trang;
            var pageSize = reader.GetPageSize(page) ?? throw new ArgumentOutOfRangeException(nameof(trang), "The PDF has no page " + page);

            using (var output = new MemoryStream())
            {
                var stamper = PdfStamper.CreateSignature(reader, output, '\0', null, true);
                var appearance = stamper.SignatureAppearance;
                appearance.SignDate = signDate;
                appearance.Acro6Layers = true;
                appearance.Layer2Font = new Font(BaseFont.CreateFont(PathOfFont, BaseFont.IDENTITY_H, BaseFont.EMBEDDED), 8);
                appearance.Layer2Text = "Chữ ký hợp lệ"
                    + (signRender == 1 ? "\nNgày ký: " + signDate.ToString("dd/MM/yyyy HH:mm") : "")
                    + (signRender == 2 ? "\nKý bởi: " + cert.GetNameInfo(X509NameType.SimpleName, false) : "");
                appearance.SetVisibleSignature(place(pageSize), page, null);

                var chain = new[] { new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(cert.RawData) };
                MakeSignature.SignDetached(appearance, new X509Certificate2Signature(cert, "SHA-256"), chain, null, null, null, 0, CryptoStandard.Cms);
                return output.ToArray();
            }
        }
    }
}
