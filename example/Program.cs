/*
 * Runs a fixed sequence of catalogue and report queries through the business-logic classes and
 * prints each result with its row count. The steps run in order on the shared connection, and any
 * exception stops the run before the later steps.
 */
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
        public static int Main()
        {
            // Reading conn the first time opens the shared connection from HOSFEES_DB and throws
            // InvalidOperationException when that setting is unset; every later query reuses the
            // same open connection.
            Console.WriteLine("HosFees on " + LibraryApp.ClsConnection.conn.Database);
            Print("Rooms (DmPhong.GetPhong)", new DmPhong().GetPhong("P01"));
            Print("Units (DmDonVi.GetDonVi)", new DmDonVi().GetDonVi("K01"));
            Print("Patient categories (DoiTuong.GetDoiTuong)", new DoiTuong().GetDoiTuong("TP"));
            Print("Hospital grades (DmLoaiBv.GetLoaiBv)", new DmLoaiBv().GetLoaiBv("P01"));
            Print("Service types (DmLoaiCLS.GetLoaiCLS)", new DmLoaiCLS().GetLoaiCLS());
            Print("Services (DmCLS.GetCLS)", new DmCLS().GetCLS(1));
            // GetDmBo returns a DataSet, so only its first table is printed.
            Print("Service bundles (DmBo.GetDmBo)", new DmBo().GetDmBo().Tables[0]);
            Print("Journal (NhatKy.GetNhatKy)", new NhatKy().GetNhatKy());
            Print("Report filter: treating units (Report.GetDonVi)", new Report().GetDonVi());
            Print("Report: deleted receipts of December 2026 (Report.RptNhatKyXoaChungTu)",
                  new Report().RptNhatKyXoaChungTu("", "pt", new DateTime(2026, 12, 1), new DateTime(2026, 12, 31), "12", "2026").Tables[0]);
            return 0;
        }

        /// <summary>
        /// Prints the row count and then each row's values joined by " | "; a DBNull value prints
        /// as empty text.
        /// </summary>
        static void Print(string title, DataTable table)
        {
            Console.WriteLine("== " + title + ": " + table.Rows.Count + " row(s)");
            foreach (DataRow row in table.Rows)
                Console.WriteLine("   " + string.Join(" | ", row.ItemArray));
        }
    }
}
