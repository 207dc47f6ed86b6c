using System;
using System.Data;
using HosFees.BusinessLogic;

namespace HosFees.Example
{
    /// <summary>
    /// Opens the connection from HOSFEES_DB, runs the catalogue look-ups and one report through the
    /// business-logic classes and prints the rows that come back.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.WriteLine("HosFees on " + LibraryApp.ClsConnection.conn.Database);
            string code = args.Length > 0 ? args[0] : "";
            Print("Rooms (DmPhong.GetPhong)", new DmPhong().GetPhong(code));
            Print("Units (DmDonVi.GetDonVi)", new DmDonVi().GetDonVi(code));
            Print("Patient categories (DoiTuong.GetDoiTuong)", new DoiTuong().GetDoiTuong(code));
            Print("Hospital grades (DmLoaiBv.GetLoaiBv)", new DmLoaiBv().GetLoaiBv(code));
            Print("Service types (DmLoaiCLS.GetLoaiCLS)", new DmLoaiCLS().GetLoaiCLS());
            Print("Services (DmCLS.GetCLS)", new DmCLS().GetCLS(1));
            Print("Service bundles (DmBo.GetDmBo)", new DmBo().GetDmBo().Tables[0]);
            Print("Letters (ChuCai.GetChuCai)", new ChuCai().GetChuCai(code, 0));
            Print("Journal (NhatKy.GetNhatKy)", new NhatKy().GetNhatKy());
            return 0;
        }

        static void Print(string title, DataTable table)
        {
            Console.WriteLine("== " + title + ": " + table.Rows.Count + " row(s)");
            foreach (DataRow row in table.Rows)
                Console.WriteLine("   " + string.Join(" | ", row.ItemArray));
        }
    }
}
