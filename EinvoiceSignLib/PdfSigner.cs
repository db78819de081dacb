using ESignLibrary;
using System;
using System.Security.Cryptography.X509Certificates;


namespace EinvoiceSignLib
{
    public static class PdfSigner
    {
        public static byte[] Sign(byte[] sByteData, X509Certificate2 cert, int X = 0, int Y = 0, int pageIndex = 1)
        {
            // ESign's settings are shared by every caller: set them and sign as one step
            lock (typeof(ESign))
            {
                try
                {
                    ESign.PathOfFont = AppDomain.CurrentDomain.BaseDirectory + "times.ttf";
                    ESign.signRender = 3; //#chữ mô tả chữ ký   1 = Dùng và Ngày | 2 = Dùng và Tên | 3 = chỉ dùng
                    ESign.signHeight = 37; //# chiều cao chữ ký ( 75 đổ lại)
                    ESign.signWidth = 210; // # chiều rộng chữ ký
                    ESign.trang = (pageIndex == 0) ? 1 : pageIndex; // # chữ ký trang thứ mấy, -1 ở Mỹ hiển thị cuối trang
                    ESign.LeDoc = 1; // ## lề đọc LeDau = 36
                    ESign.LeNgang = 0;

                    // set nguyên mảng, lấy toàn bộ pdf ra

                    // set ngày ký, nếu mà ký hợp đồng nhiều con dấu thì chọn ngày mặc định vd 1/1/1
                    if (!ESign.EContractSignPDF(X, Y, cert, DateTime.Now, sByteData, ref sByteData))
                    {
                        throw new Exception("SIGN_ERROR");
                    }

                    return sByteData;
                }
                catch (Exception)
                {
                    throw;

                }
            }
        }
    }
}
