/*
 * Carries the fields of one setting record (ID, TenTS, DienGiai, GiaTri, Anh, Loai) plus a Module
 * code, as plain get/set storage with no checks. Only Module has a starting value.
 */
namespace HosFees.DataAccessV2 {
    public class SystemHT : IEntity
    {
        private int _ID;
        private string _TenTS;
        private string _DienGiai;
        private string _GiaTri;
        /// <summary>
        /// Typed as object, so any image representation can be stored; nothing here converts it.
        /// </summary>
        private object _Anh;
        private string _Loai;
        /// <summary>
        /// Starts as "6" on each new instance, while the other fields stay null or 0 until
        /// assigned.
        /// </summary>
        private string _Module = "6";

        public int ID
        {
            get
            {
                return this._ID;
            }

            set
            {
                this._ID = value;
            }
        }

        public string TenTS
        {
            get
            {
                return this._TenTS;
            }

            set
            {
                this._TenTS = value;
            }
        }

        public string DienGiai
        {
            get
            {
                return this._DienGiai;
            }

            set
            {
                this._DienGiai = value;
            }
        }

        public string GiaTri
        {
            get
            {
                return this._GiaTri;
            }

            set
            {
                this._GiaTri = value;
            }
        }

        public object Anh
        {
            get
            {
                return this._Anh;
            }

            set
            {
                this._Anh = value;
            }
        }

        public string Loai
        {
            get
            {
                return this._Loai;
            }

            set
            {
                this._Loai = value;
            }
        }

        public string Module
        {
            get
            {
                return this._Module;
            }

            set
            {
                this._Module = value;
            }
        }
    }
}
