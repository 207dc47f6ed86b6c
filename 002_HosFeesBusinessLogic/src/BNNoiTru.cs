/*
 * Forwards four read-only queries unchanged to the BNNoiTru adapter and returns their DataTable.
 * The class keeps no entity and has no write methods, so its only state is the adapter created
 * with each instance.
 */
using System;
using System.Data;
using HosFees.DataAccess.Adapters;
using Adapters = HosFees.DataAccess.Adapters;

namespace HosFees.BusinessLogic
{
    /// <summary>
    /// Summary description for BNNoiTru
    /// </summary>
    public class BNNoiTru
  {
    protected Adapters.BNNoiTru objBNNoiTruAdapter = new Adapters.BNNoiTru();
    public BNNoiTru()
    {

    }
    /// <summary>
    /// bBenhNhanThangTruoc is passed straight to the adapter; whatever selection it controls
    /// happens there.
    /// </summary>
    public DataTable GetBNNoiTru(DateTime ngaylv, string thangkt, string namkt, bool bBenhNhanThangTruoc)
      {
        return objBNNoiTruAdapter.GetBenhNhan(ngaylv, thangkt, namkt, bBenhNhanThangTruoc);
      }
    public DataTable KetToan(string mabn, string maba, string tuyen, DateTime ngaylv)
    {
      return objBNNoiTruAdapter.KetToan(mabn, maba, tuyen, ngaylv);
    }

    public DataTable KetToanChenhLechGiaThuoc(string mabn, string maba, string tuyen, DateTime ngaylv)
    {
      return objBNNoiTruAdapter.KetToanChenhLechGiaThuoc(mabn, maba, tuyen, ngaylv);
    }

    public DataTable ChiTietKetToan(string maba)
    {
      return objBNNoiTruAdapter.ChiTietKetToan(maba);
    }
  }
}
