/*
 * Holds five string values, grouped under the pshdxn_loadthuoc_ and chidinhcls_load_ prefixes, and
 * records whether any of them was set to a new value. Each getter turns null into an empty string
 * and trims trailing whitespace. Each setter stores the raw value and ORs the result of a
 * comparison into the shared isChanged flag, which callers read through the read-only IsChanged.
 */
using System;

namespace HosFees.DataAccess.Entities
{
    public class FilterCondition : IEntity
    {
        private bool isChanged;

        public FilterCondition()
        {
            // The flag starts true and the setters only ever OR into it, so IsChanged reads true
            // for every instance this class creates.
            isChanged = true;
        }

        public bool IsChanged
        {
            get
            {
                return isChanged;
            }
        }

        private string pshdxn_loadthuoc_ngayhd;
        public String Pshdxn_loadthuoc_ngayhd
        {
            get { return pshdxn_loadthuoc_ngayhd != null ? pshdxn_loadthuoc_ngayhd.TrimEnd() : string.Empty; }
            set
            {
                // The comparison uses the raw stored value, not the trimmed one the getter shows.
                // For example, storing "A " over "A" counts as a change, although both read back
                // as "A".
                isChanged = isChanged || (pshdxn_loadthuoc_ngayhd != value);
                pshdxn_loadthuoc_ngayhd = value;
            }
        }
        private string pshdxn_loadthuoc_loaixn;
        public String Pshdxn_loadthuoc_loaixn
        {
            get { return pshdxn_loadthuoc_loaixn != null ? pshdxn_loadthuoc_loaixn.TrimEnd() : string.Empty; }
            set
            {
                isChanged = isChanged || (pshdxn_loadthuoc_loaixn != value);
                pshdxn_loadthuoc_loaixn = value;
            }
        }
        private string pshdxn_loadthuoc_khochan;
        public String Pshdxn_loadthuoc_khochan
        {
            get { return pshdxn_loadthuoc_khochan != null ? pshdxn_loadthuoc_khochan.TrimEnd() : string.Empty; }
            set
            {
                isChanged = isChanged || (pshdxn_loadthuoc_khochan != value);
                pshdxn_loadthuoc_khochan = value;
            }
        }
        private string chidinhcls_load_makb;
        public String Chidinhcls_load_makb
        {
            get { return chidinhcls_load_makb != null ? chidinhcls_load_makb.TrimEnd() : string.Empty; }
            set
            {
                isChanged = isChanged || (chidinhcls_load_makb != value);
                chidinhcls_load_makb = value;
            }
        }
        private string chidinhcls_load_ngaykcb;
        public String Chidinhcls_load_ngaykcb
        {
            get { return chidinhcls_load_ngaykcb != null ? chidinhcls_load_ngaykcb.TrimEnd() : string.Empty; }
            set
            {
                isChanged = isChanged || (chidinhcls_load_ngaykcb != value);
                chidinhcls_load_ngaykcb = value;
            }
        }
    }
}
