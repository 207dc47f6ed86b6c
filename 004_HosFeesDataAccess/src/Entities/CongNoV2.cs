using System;

namespace HosFees.DataAccess.Entities
{
	/// <summary>
	/// Entity for congno.
	/// </summary>
    public class CongNoV2 : IEntity
	{
		#region Vars
		/// <summary>
		/// Dirty flag for this debt record. It is only ever raised by the setters, and nothing in
		/// this class clears it.
		/// </summary>
		private bool isChanged;
        private String mabn;
        private String makb;
        private String maba;
        /// <summary>
        /// Money fields here are int, while ChungTuV2 holds amounts as decimal. Any fractional part
        /// is lost when copying into this record.
        /// </summary>
        private int nodk;
        private int psno;
        private int thu;
        private int chi;
        private int nock;
        private decimal xoa;
        private DateTime? ngayxoa;
        private String thangkt;
        private String namkt;
        private int miengiam;
        private int tamung;
        private int thatthu;
        private int tungoaitru;
        private DateTime? ngaymg;
        private DateTime? ngaytt;
        private String taikhoanmg;
        private String taikhoantt;
        private String thangmg;
        private String nammg;
        private String thangtt;
        private String namtt;
        private bool bExist;
        private int tongtamung;
        private int tongchi;
        private int tongthu;
        private int tongpsno;
		#endregion

		#region Constructors

		/// <summary>
		/// A record built with no arguments counts as changed from the start, so it is treated as
		/// needing a save even if no setter runs.
		/// </summary>
		public CongNoV2() 
		{
			isChanged = true;
		}

        /// <summary>
        /// The full constructor leaves isChanged false, so a record loaded with these values starts
        /// clean. thangmg, nammg, thangtt and namtt are not set here and stay null, which their
        /// getters return as "".
        /// </summary>
        public CongNoV2(String mabn, String makb, String maba, int nodk, int psno, int thu, int chi, int nock, int miengiam, int tamung, int thatthu, int tungoaitru, decimal xoa, DateTime? ngayxoa, String thangkt, String namkt, DateTime? ngaymg, DateTime? ngaytt, String taikhoanmg, String taikhoantt, bool bExist, int tongtamung, int tongchi, int tongthu, int tongpsno)
 		{
			this.mabn = mabn;
			this.makb = makb;
			this.maba = maba;
			this.nodk = nodk;
			this.psno = psno;
			this.thu = thu;
			this.chi = chi;
			this.nock = nock;
			this.miengiam = miengiam;
			this.tamung = tamung;
			this.tungoaitru = tungoaitru;
			this.thatthu = thatthu;
			this.xoa = xoa;
			this.ngayxoa = ngayxoa;
			this.thangkt = thangkt;
			this.namkt = namkt;
			this.ngaymg = ngaymg;
			this.ngaytt = ngaytt;
			this.taikhoanmg = taikhoanmg;
			this.taikhoantt = taikhoantt;
			this.bExist = bExist;
			this.tongtamung = tongtamung;
			this.tongchi = tongchi;
			this.tongthu = tongthu;
			this.tongpsno = tongpsno;
		}

        #endregion

		#region Properties
        /// <summary>
        /// Trạng thái thay đổi ở trong form
        /// </summary>
        public bool IsChanged
        {
        	// Read-only. Once any setter stores a different value, this stays true for the life of
        	// the object.
        	get{ return isChanged; }
        }
		/// <summary>
		/// Gets or sets the MABN.
		/// </summary>
		/// <value>The MABN.</value>
		public String Mabn
		{
			// The getter trims trailing blanks and maps null to "". The setter compares the raw
			// field, so setting "A" over a stored "A  " still marks the record changed.
			get { return mabn != null ? mabn.TrimEnd() : string.Empty; }
			set
			{ 
				// |= keeps an earlier change flagged. Assigning the same value back never clears
				// it.
				this.isChanged |= mabn != value;
				mabn = value;
			}
		}

		/// <summary>
		/// Gets or sets the MAKB.
		/// </summary>
		/// <value>The MAKB.</value>
		public String Makb
		{
			get { return makb != null ? makb.TrimEnd() : string.Empty; }
			set
			{ 
				this.isChanged |= makb != value;
				makb = value;
			}
		}

		/// <summary>
		/// Gets or sets the MABA.
		/// </summary>
		/// <value>The MABA.</value>
		public String Maba
		{
			get { return maba != null ? maba.TrimEnd() : string.Empty; }
			set
			{ 
				this.isChanged |= maba != value;
				maba = value;
			}
		}

		/// <summary>
		/// Gets or sets the NODK.
		/// </summary>
		/// <value>The NODK.</value>
		public int Nodk
		{
			get { return nodk; }
			set
			{ 
				this.isChanged |= nodk != value;
				nodk = value;
			}
		}

		/// <summary>
		/// Gets or sets the PSNO.
		/// </summary>
		/// <value>The PSNO.</value>
		public int Psno
		{
			get { return psno; }
			set
			{ 
				this.isChanged |= psno != value;
				psno = value;
			}
		}

		/// <summary>
		/// Gets or sets the THU.
		/// </summary>
		/// <value>The THU.</value>
		public int Thu
		{
			get { return thu; }
			set
			{ 
				this.isChanged |= thu != value;
				thu = value;
			}
		}

		/// <summary>
		/// Gets or sets the CHI.
		/// </summary>
		/// <value>The CHI.</value>
		public int Chi
		{
			get { return chi; }
			set
			{ 
				this.isChanged |= chi != value;
				chi = value;
			}
		}

		/// <summary>
		/// Gets or sets the TAMUNG.
		/// </summary>
		/// <value>The TAMUNG.</value>
		public int Tamung
		{
			get { return tamung; }
			set
			{ 
				this.isChanged |= tamung != value;
				tamung = value;
			}
		}

		/// <summary>
		/// Gets or sets the MIENGIAM.
		/// </summary>
		/// <value>The MIENGIAM.</value>
		public int Miengiam
		{
			get { return miengiam; }
			set
			{ 
				this.isChanged |= miengiam != value;
				miengiam = value;
			}
		}

        /// <summary>
        /// Gets or sets the THATTHU.
        /// </summary>
        /// <value>The THATTHU.</value>
        public int Thatthu
        {
            get { return thatthu; }
            set
            {
                this.isChanged |= thatthu != value;
                thatthu = value;
            }
        }

		/// <summary>
		/// Gets or sets the NOCK.
		/// </summary>
		/// <value>The NOCK.</value>
		public int Nock
        {
			get { return nock; }
			set
			{ 
				this.isChanged |= nock != value;
				nock = value;
			}
		}

		/// <summary>
		/// Gets or sets the XOA.
		/// </summary>
		/// <value>The XOA.</value>
        public decimal Xoa
		{
			get { return xoa; }
			set
			{ 
				this.isChanged |= xoa != value;
				xoa = value;
			}
		}

		/// <summary>
		/// Gets or sets the NGAYXOA.
		/// </summary>
		/// <value>The NGAYXOA.</value>
		public DateTime? Ngayxoa
		{
			get { return ngayxoa; }
			set
			{ 
				// Nullable comparison: null over null counts as unchanged, while null against any
				// date counts as a change.
				this.isChanged |= ngayxoa != value;
				ngayxoa = value;
			}
		}

		/// <summary>
		/// Gets or sets the NGAYMG.
		/// </summary>
		/// <value>The NGAYMG.</value>
		public DateTime? Ngaymg
		{
			get { return ngaymg; }
			set
			{ 
				this.isChanged |= ngaymg != value;
				ngaymg = value;
			}
		}

		/// <summary>
		/// Gets or sets the NGAYTT.
		/// </summary>
		/// <value>The NGAYTT.</value>
		public DateTime? Ngaytt
		{
			get { return ngaytt; }
			set
			{ 
				this.isChanged |= ngaytt != value;
				ngaytt = value;
			}
		}

		/// <summary>
		/// Gets or sets the THANGKT.
		/// </summary>
		/// <value>The THANGKT.</value>
		public String Thangkt
		{
			get { return thangkt != null ? thangkt.TrimEnd() : string.Empty; }
			set
			{ 
				this.isChanged |= thangkt != value;
				thangkt = value;
			}
		}

		/// <summary>
		/// Gets or sets the NAMKT.
		/// </summary>
		/// <value>The NAMKT.</value>
		public String Namkt
		{
			get { return namkt != null ? namkt.TrimEnd() : string.Empty; }
			set
			{ 
				this.isChanged |= namkt != value;
				namkt = value;
			}
		}

		/// <summary>
		/// Gets or sets the TUNGOAITRU.
		/// </summary>
		/// <value>The TUNGOAITRU.</value>
		public int Tungoaitru
		{
			get { return tungoaitru; }
			set
			{ 
				this.isChanged |= tungoaitru != value;
				tungoaitru = value;
			}
		}

		/// <summary>
		/// Gets or sets the TAIKHOANMG.
		/// </summary>
		/// <value>The TAIKHOANMG.</value>
		public String Taikhoanmg
		{
			get { return taikhoanmg != null ? taikhoanmg.TrimEnd() : string.Empty; }
			set
			{ 
				this.isChanged |= taikhoanmg != value;
				taikhoanmg = value;
			}
		}

		/// <summary>
		/// Gets or sets the TAIKHOANTT.
		/// </summary>
		/// <value>The TAIKHOANTT.</value>
		public String Taikhoantt
		{
			get { return taikhoantt != null ? taikhoantt.TrimEnd() : string.Empty; }
			set
			{ 
				this.isChanged |= taikhoantt != value;
				taikhoantt = value;
			}
		}

		/// <summary>
		/// Gets or sets the THANGMG.
		/// </summary>
		/// <value>The THANGMG.</value>
		public String ThangMG
		{
			get { return thangmg != null ? thangmg.TrimEnd() : string.Empty; }
			set
			{ 
				this.isChanged |= thangmg != value;
				thangmg = value;
			}
		}

		/// <summary>
		/// Gets or sets the NAMMG.
		/// </summary>
		/// <value>The NAMMG.</value>
		public String NamMG
		{
			get { return nammg != null ? nammg.TrimEnd() : string.Empty; }
			set
			{ 
				this.isChanged |= nammg != value;
				nammg = value;
			}
		}

		/// <summary>
		/// Gets or sets the THANGTT.
		/// </summary>
		/// <value>The THANGTT.</value>
		public String ThangTT
		{
			get { return thangtt != null ? thangtt.TrimEnd() : string.Empty; }
			set
			{ 
				this.isChanged |= thangtt != value;
				thangtt = value;
			}
		}

		/// <summary>
		/// Gets or sets the NAMTT.
		/// </summary>
		/// <value>The NAMTT.</value>
		public String NamTT
		{
			get { return namtt != null ? namtt.TrimEnd() : string.Empty; }
			set
			{ 
				this.isChanged |= namtt != value;
				namtt = value;
			}
		}

		/// <summary>
		/// Gets or sets the EXIST.
		/// </summary>
		/// <value>The EXIST.</value>
		public bool BExist
		{
			get { return bExist; }
			set
			{ 
				// The existence flag also raises isChanged, so toggling it alone makes the record
				// dirty.
				this.isChanged |= bExist != value;
				bExist = value;
			}
		}

        /// <summary>
        /// Gets or sets the TONGTAMUNG.
        /// </summary>
        /// <value>The TONGTAMUNG.</value>
        public int Tongtamung
        {
            get { return tongtamung; }
            set
            {
                // Running totals follow the same rule as the other fields: a different value marks
                // the record changed, and an equal value leaves the flag as it was.
                this.isChanged |= tongtamung != value;
                tongtamung = value;
            }
        }

        /// <summary>
        /// Gets or sets the TONGCHI.
        /// </summary>
        /// <value>The TONGCHI.</value>
        public int Tongchi
        {
            get { return tongchi; }
            set
            {
                this.isChanged |= tongchi != value;
                tongchi = value;
            }
        }

        /// <summary>
        /// Gets or sets the TONGTHU.
        /// </summary>
        /// <value>The TONGTHU.</value>
        public int Tongthu
        {
            get { return tongthu; }
            set
            {
                this.isChanged |= tongthu != value;
                tongthu = value;
            }
        }

        /// <summary>
        /// Gets or sets the TONGPSNO.
        /// </summary>
        /// <value>The TONGPSNO.</value>
        public int Tongpsno
        {
            get { return tongpsno; }
            set
            {
                this.isChanged |= tongpsno != value;
                tongpsno = value;
            }
        }
		#endregion
	}
}
