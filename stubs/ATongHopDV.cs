// Replacement for the maker's OTH.Adapter.HosFees.Reports.ATongHopDV and OTH.Entity.HosFees.Reports.TongHopDV:
// the service summary of one receipt, built from its lab/service lines (current.chidinhcls).
using System.Collections;
using System.Collections.Generic;
using System.Data;
using Npgsql;
using NpgsqlTypes;
using OTH.Common;
using OTH.Entity.Common;
using OTH.Entity.HosFees.Reports;

namespace OTH.Entity.HosFees.Reports
{
    public class TongHopDV
    {
        public class TongHop
        {
            /// <summary>1 for a service (dịch vụ) amount, 0 for an ordinary one.</summary>
            public decimal DichVu { get; set; }
            public decimal Tong { get; set; }
        }
    }
}

namespace OTH.Adapter.HosFees.Reports
{
    public class ATongHopDV
    {
        private readonly ELogin _login;

        public ATongHopDV(ELogin login)
        {
            _login = login;
        }

        /// <summary>One entry per line of the receipt (amount and service flag).</summary>
        public List<TongHopDV.TongHop> lstData { get; private set; } = new List<TongHopDV.TongHop>();

        /// <summary>One entry for the receipt: the total of its ordinary (non-service) lines.</summary>
        public IList lstBienLai { get; private set; } = new ArrayList();

        /// <summary>
        /// Loads the lines of the receipt with oid et.Oid: live chidinhcls rows joined to the receipt the
        /// way the reports join them (soctvp = soct, loaixn = loai, maba = makb, mabn). The two flags of
        /// the maker's call are accepted but do not change this summary.
        /// </summary>
        public void loadData(OTH.Entity.current.thuchi et, bool pChiTiet, bool pXoa)
        {
            string sql = "SELECT COALESCE(ls.dichvu,0) AS dichvu, COALESCE(ls.thanhtien,0) AS thanhtien "
                       + "FROM current.thuchi tc JOIN current.chidinhcls ls ON ls.soctvp = tc.soct AND ls.loaixn = tc.loai AND ls.maba = tc.makb AND ls.mabn = tc.mabn "
                       + "WHERE tc.oid = :oid AND ls.xoa = 0";
            DataTable dt = new DataTable();
            using (NpgsqlCommand cmd = new NpgsqlCommand(sql, LibraryApp.ClsConnection.conn))
            using (NpgsqlDataAdapter da = new NpgsqlDataAdapter(cmd))
            {
                cmd.Parameters.Add(new NpgsqlParameter("oid", NpgsqlDbType.Bigint)).Value = et.Oid;
                da.Fill(dt);
            }
            lstData = new List<TongHopDV.TongHop>();
            decimal thuong = 0;
            foreach (DataRow r in dt.Rows)
            {
                TongHopDV.TongHop item = new TongHopDV.TongHop { DichVu = r["dichvu"].toDecimal(), Tong = r["thanhtien"].toDecimal() };
                lstData.Add(item);
                if (item.DichVu == 0) thuong += item.Tong;
            }
            lstBienLai = new ArrayList();
            if (lstData.Count > 0) lstBienLai.Add(new TongHopDV.TongHop { DichVu = 0, Tong = thuong });
        }
    }
}
