/*
 * Holds five strings, SoCT, Quyen, KyHieu, SoBL and LoaiBL, using the same pattern as
 * FilterCondition. Each getter maps null to an empty string and trims trailing whitespace. Each
 * setter stores the raw value and ORs any difference into isChanged, which IsChanged exposes
 * read-only.
 */
using System;

namespace HosFees.DataAccess.Entities
{
    public class ThemSoCT : IEntity
    {
        private bool isChanged;

        public ThemSoCT()
        {
            // The flag starts true and nothing in the class clears it, so IsChanged stays true for
            // every instance.
            isChanged = true;
        }

        public bool IsChanged
        {
            get
            {
                return isChanged;
            }
        }

        private string _SoCT;
        public String SoCT
        {
            get { return _SoCT != null ? _SoCT.TrimEnd() : string.Empty; }
            set
            {
                // Writing "" over a null value counts as a change, even though both read back as
                // an empty string; writing equal text again does not.
                isChanged = isChanged || (_SoCT != value);
                _SoCT = value;
            }
        }
        private string _Quyen;
        public String Quyen
        {
            get { return _Quyen != null ? _Quyen.TrimEnd() : string.Empty; }
            set
            {
                isChanged = isChanged || (_Quyen != value);
                _Quyen = value;
            }
        }
        private string _KyHieu;
        public String KyHieu
        {
            get { return _KyHieu != null ? _KyHieu.TrimEnd() : string.Empty; }
            set
            {
                isChanged = isChanged || (_KyHieu != value);
                _KyHieu = value;
            }
        }
        private string _SoBL;
        public String SoBL
        {
            get { return _SoBL != null ? _SoBL.TrimEnd() : string.Empty; }
            set
            {
                isChanged = isChanged || (_SoBL != value);
                _SoBL = value;
            }
        }
        private string _LoaiBL;
        public String LoaiBL
        {
            get { return _LoaiBL != null ? _LoaiBL.TrimEnd() : string.Empty; }
            set
            {
                isChanged = isChanged || (_LoaiBL != value);
                _LoaiBL = value;
            }
        }
    }
}
