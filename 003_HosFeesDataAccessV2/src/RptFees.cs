/*
 * Bundles one RptCondition and a set of option objects into a single entity, so code that needs
 * any of them can take one parameter. Each option object is created when RptFees is constructed,
 * so its getter returns a usable instance until a setter replaces it. The two XCheckCombobox
 * references and htThamSo start null and must be assigned before use.
 */
namespace HosFees.DataAccessV2 {
    using OTH.XControl;
    using System.Collections;

    public class RptFees : IEntity
    {
        /// <summary>
        /// Stays null until htThamSo is assigned.
        /// </summary>
        private Hashtable _htThamSo;

        /// <summary>
        /// Control references kept here; they stay null until assigned, unlike the option objects
        /// below.
        /// </summary>
        private XCheckCombobox fxPhankhu = null;
        private XCheckCombobox fxDoituong = null;
        /// <summary>
        /// Each of these is created with the RptFees instance. A setter can replace one, including
        /// with null, and the new value is what its getter then returns.
        /// </summary>
        private RptCondition _rptCondition = new RptCondition();
        private BienLai _BienLai = new BienLai();
        private ThuChi _ThuChi = new ThuChi();
        private MienGiamThatThu _MienGiamThatThu = new MienGiamThatThu();
        private TongHopDV _TongHopDV = new TongHopDV();
        private NguoiLapBC _NguoiLapBC = new NguoiLapBC();
        private BenhNhanNo _BenhNhanNo = new BenhNhanNo();
        private CongNoBN _CongNoBN = new CongNoBN();
        private NhatKyXoaCT _NhatKyXoaCT = new NhatKyXoaCT();
        private SystemHT _SystemHT = new SystemHT();
        private TamUngMatPhieu _TamUngMatPhieu = new TamUngMatPhieu();

        public RptFees()
        {
        }

        public XCheckCombobox xPhankhu
        {
            get
            {
                return this.fxPhankhu;
            }
            set
            {
                this.fxPhankhu = value;
            }
        }

        public XCheckCombobox xDoituong
        {
            get
            {
                return this.fxDoituong;
            }
            set
            {
                this.fxDoituong = value;
            }
        }
        /// <summary>
        /// Returns the held instance rather than a copy, so changes made through it, such as dates,
        /// LoaiBC or loadhtThangKT, are seen by every holder of this RptFees.
        /// </summary>
        public RptCondition rptCondition
        {
            get
            {
                return _rptCondition;
            }

            set
            {
                _rptCondition = value;
            }
        }

        public BienLai BienLai
        {
            get
            {
                return _BienLai;
            }

            set
            {
                _BienLai = value;
            }
        }

        public ThuChi ThuChi
        {
            get
            {
                return _ThuChi;
            }

            set
            {
                _ThuChi = value;
            }
        }

        public MienGiamThatThu MienGiamThatThu
        {
            get
            {
                return _MienGiamThatThu;
            }

            set
            {
                _MienGiamThatThu = value;
            }
        }

        public TongHopDV TongHopDV
        {
            get
            {
                return _TongHopDV;
            }

            set
            {
                _TongHopDV = value;
            }
        }

        public NguoiLapBC NguoiLapBC
        {
            get
            {
                return _NguoiLapBC;
            }

            set
            {
                _NguoiLapBC = value;
            }
        }

        public BenhNhanNo BenhNhanNo
        {
            get
            {
                return _BenhNhanNo;
            }

            set
            {
                _BenhNhanNo = value;
            }
        }

        public CongNoBN CongNoBN
        {
            get
            {
                return _CongNoBN;
            }

            set
            {
                _CongNoBN = value;
            }
        }

        public NhatKyXoaCT NhatKyXoaCT
        {
            get
            {
                return _NhatKyXoaCT;
            }

            set
            {
                _NhatKyXoaCT = value;
            }
        }

        public SystemHT SystemHT
        {
            get
            {
                return _SystemHT;
            }

            set
            {
                _SystemHT = value;
            }
        }

        public Hashtable htThamSo
        {
            get
            {
                return _htThamSo;
            }

            set
            {
                _htThamSo = value;
            }
        }

        public TamUngMatPhieu TamUngMatPhieu
        {
            get
            {
                return _TamUngMatPhieu;
            }

            set
            {
                _TamUngMatPhieu = value;
            }
        }

    }
}
