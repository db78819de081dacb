using System.Xml;

namespace EinvoiceSignLib
{
    /// <summary>
    /// The 'ConcreteBuilder' class
    /// </summary>
    public class ConcreteBuilder : IBuilder
    {
        private SignatureEiv _sigEiv = new SignatureEiv();

        public ConcreteBuilder(XmlDocument xmldoc)
        {
            SetDataXML(xmldoc);
        }
        private void SetDataXML(XmlDocument xmldoc)
        {
            _sigEiv.nodeTT68 = xmldoc.SelectSingleNode("//DLHDon");
            _sigEiv.toKhai = xmldoc.SelectSingleNode("//TKhai");
            _sigEiv.tBao = xmldoc.SelectSingleNode("//DLTBao");
            _sigEiv.ttTHDL = xmldoc.SelectSingleNode("//DLBTHop/TTChung/LHHoa");
            _sigEiv.bienLai = xmldoc.SelectSingleNode("//DLBLai");
            //Thuế TNCN
            _sigEiv.chungTu = xmldoc.SelectSingleNode("//DLCTu");
            _sigEiv.bkeChungTu = xmldoc.SelectSingleNode("//DLBTHop/TTChung/TCCTTNhap");
            // Máy tính tiền
            _sigEiv.xmlTDiep = xmldoc.SelectSingleNode("//TDiep");

            //BienLaiThuXNC
            _sigEiv.bienLaiGiayPhepVao = xmldoc.SelectSingleNode("//GiayPhepVao");
            _sigEiv.bienLaiGiayPhepRoi = xmldoc.SelectSingleNode("//GiayPhepRoi");
        }

        public void SetData()
        {
            //0. Xác định loại kiểu ký là TT32 hay TT78
            _sigEiv.isTBaoToKhai = _sigEiv.toKhai != null || _sigEiv.tBao != null || _sigEiv.ttTHDL != null;
            _sigEiv.isBienLai = _sigEiv.bienLai != null;
            _sigEiv.isChungTuTNCN = _sigEiv.chungTu != null;
            _sigEiv.isBkeChungTuTNCN = _sigEiv.bkeChungTu != null;
            var mltdiep = _sigEiv.xmlTDiep?.SelectSingleNode("//TTChung/MLTDiep"); // MTT
            if (mltdiep != null)
            {
                _sigEiv.isMTTMulti = mltdiep.InnerText.Contains("1007");
                _sigEiv.isMTTSingle = mltdiep.InnerText.Contains("206");
                if (_sigEiv.isMTTMulti)
                {
                    mltdiep.InnerText = "206"; //File đầu vào ghi 1007, file đầu ra cần có 206
                }
            }

            var attrId = _sigEiv.nodeTT68?.Attributes["Id"]?.Value;
            _sigEiv.DataId = string.IsNullOrEmpty(attrId)
                ? _sigEiv.nodeTT68?.Attributes["id"]?.Value // Non-case sensitive
                : attrId;

            _sigEiv.isSignTT32 = _sigEiv.nodeTT68 == null
                                 && !_sigEiv.isTBaoToKhai
                                 && !_sigEiv.isBienLai
                                 && !_sigEiv.isChungTuTNCN
                                 && !_sigEiv.isBkeChungTuTNCN
                                 && !_sigEiv.isMTTSingle;
            _sigEiv.isBienLaiCangVu = _sigEiv.isSignTT32 && (_sigEiv.bienLaiGiayPhepVao != null || _sigEiv.bienLaiGiayPhepRoi != null);
            _sigEiv.isSignTT92 = _sigEiv.DataId == "data92";
            // Nếu không phải hóa đơn thử hoặc có từ 2 lần ký trở lên thì ký TT32, TT78
            _sigEiv.isSignTT78 = _sigEiv.DataId == "data78"
                                 || _sigEiv.DataId == "data123"
                                 || _sigEiv.isTBaoToKhai
                                 || _sigEiv.isBienLai
                                 || _sigEiv.isChungTuTNCN
                                 || _sigEiv.isBkeChungTuTNCN
                                 || _sigEiv.isMTTSingle;
            _sigEiv.isChangePassWord = _sigEiv.nodeTT68?.SelectSingleNode("//NewPassword") != null;
        }
        public SignatureEiv GetSetDataSignatureEiv()
        {
            SetData();
            return _sigEiv;
        }
        public SignatureEiv GetSignatureEiv()
        {
            return _sigEiv;
        }
    }
    /// <summary>
    /// The 'Director' class
    /// </summary>
    public class DirectorSignatureEiv
    {
        // Builder uses a complex series of steps
        private IBuilder _sigEiv;

        public IBuilder SignatureEiv
        {
            set => _sigEiv = value;
        }

        public void SetData()
        {
            _sigEiv.SetData();
        }

        public SignatureEiv GetSetDataSignatureEiv()
        {
            SetData();
            return _sigEiv.GetSignatureEiv();
        }
    }

    public class SignatureEiv
    {
        public XmlNode nodeTT68;
        /// <summary>
        /// Thông báo tờ khai dùng trong xnk
        /// </summary>
        public XmlNode toKhai { get; set; }
        /// <summary>
        /// Thông báo tờ khai dùng trong xnk
        /// </summary>
        public XmlNode tBao { get; set; }
        /// <summary>
        /// Mẫu tổng hợp dữ liệu hóa đơn
        /// </summary>
        public XmlNode ttTHDL { get; set; }
        /// <summary>
        /// Biên lai
        /// </summary>
        public XmlNode bienLai { get; set; }
        ///<summary>
        ///Chứng từ thuế TNCN
        ///</summary>
        public XmlNode chungTu { get; set; }
        ///<summary>
        ///Bảng kê chứng từ thuế TNCN
        ///</summary>
        public XmlNode bkeChungTu { get; set; }
        public XmlNode xmlTDiep { get; set; }

        public XmlNode bienLaiGiayPhepVao { get; set; }

        public XmlNode bienLaiGiayPhepRoi { get; set; }

        public bool isTBaoToKhai { get; set; } // = false
        public bool isBienLai { get; set; } // = false
        public bool isChungTuTNCN { get; set; } // = false
        public bool isBkeChungTuTNCN { get; set; } // = false
        public bool isMTTSingle { get; set; } // = false
        public bool isMTTMulti { get; set; } // = false
        public bool isSignTT32 { get; set; } //  = false
        public bool isSignTT92 { get; set; } //  = false
        public bool isSignTT78 { get; set; } //  = false
        public bool isChangePassWord { get; set; } //  = false
        public string DataId { get; set; }
        public bool isBienLaiCangVu { get; set; }
    }
}
