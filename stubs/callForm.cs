// Replacement for the maker's OTH.XForms.HosFees.callForm: SQL filters built from the report's ticked
// lists, and the patient's actual-collection difference update.
using System.Linq;
using Npgsql;
using NpgsqlTypes;
using OTH.Common;
using OTH.XControl;

namespace OTH.XForms.HosFees
{
    public static class callForm
    {
        /// <summary>Filter on the receipt's machine (alias + "tenmay") from the ticked machines; "" when nothing is ticked.</summary>
        public static string GetSQLInTenmayPhanKhu(XCheckCombobox xPhankhu, string alias, bool withAnd)
        {
            return InFilter(xPhankhu, alias + "tenmay", withAnd);
        }

        /// <summary>Filter on the receipt's patient category (alias + "madt") from the ticked categories; "" when nothing is ticked.</summary>
        public static string GetSQLInDoituongInThuchi(XCheckCombobox xDoituong, string alias, bool withAnd)
        {
            return InFilter(xDoituong, alias + "madt", withAnd);
        }

        private static string InFilter(XCheckCombobox list, string column, bool withAnd)
        {
            if (list == null || list.CheckedValues.Count == 0) return "";
            return (withAnd ? " AND " : " ") + column + " IN (" + string.Join(",", list.CheckedValues.Select(v => v.toPgVAR())) + ") ";
        }

        /// <summary>
        /// Adds pSoTien (negative to take it off) to the actual-collection difference kept for the
        /// patient's visit in current.bninfo (mabn, makb, maba). pGhiChu is not kept.
        /// </summary>
        public static void UpdateThatThuChenhLech(string pMaBN, string pMaKB, string pMaBA, decimal pSoTien, string pGhiChu)
        {
            string sql = "UPDATE current.bninfo SET thatthuchenhlech = COALESCE(thatthuchenhlech,0) + :sotien "
                       + "WHERE mabn = :mabn AND COALESCE(makb,'') = :makb AND COALESCE(maba,'') = :maba";
            using (NpgsqlCommand cmd = new NpgsqlCommand(sql, LibraryApp.ClsConnection.conn))
            {
                cmd.Parameters.Add(new NpgsqlParameter("sotien", NpgsqlDbType.Numeric)).Value = pSoTien;
                cmd.Parameters.Add(new NpgsqlParameter("mabn", NpgsqlDbType.Varchar)).Value = pMaBN ?? "";
                cmd.Parameters.Add(new NpgsqlParameter("makb", NpgsqlDbType.Varchar)).Value = pMaKB ?? "";
                cmd.Parameters.Add(new NpgsqlParameter("maba", NpgsqlDbType.Varchar)).Value = pMaBA ?? "";
                cmd.ExecuteNonQuery();
            }
        }
    }
}
