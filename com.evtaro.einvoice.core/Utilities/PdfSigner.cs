/*
 * Signs a PDF with the given certificate for invoice use. The box is 200 by 40 on page 1, at the
 * bottom right, 1 unit above the bottom edge and flush with the right side. ESign keeps these
 * settings in static fields, so setting them and signing happen under one lock. The font path is
 * logged.
 */
using ESignLibrary;
using System;
using System.Security.Cryptography.X509Certificates;

namespace com.evtaro.einvoice.core.Utilities
{
    public static class PdfSigner
    {
        public static byte[] Sign(byte[] sByteData, X509Certificate2 cert)
        {
            // ESign's settings are shared by every caller: set them and sign as one step
            lock (typeof(ESign))
            {
                ESign.PathOfFont = AppDomain.CurrentDomain.BaseDirectory + "times.ttf";
                Logger.Infor(ESign.PathOfFont);
                ESign.signRender = 3;
                ESign.signHeight = 40;
                ESign.signWidth = 200;
                ESign.trang = 1;
                ESign.LeDoc = 1;
                ESign.LeNgang = 0;

                ESign.ETAXSignPDFTSD(cert, DateTime.Now, sByteData, ref sByteData);

                return sByteData;
            }
        }
    }
}
