/*
 * Hands the four flags, the customer info and the two DataTables to VoucherOutSync on the shared
 * OptionMisaAmis object, and returns the string it produces; exceptions propagate to the caller.
 */
using System;
using System.Data;
namespace HosFees.BusinessLogic
{
    public class Misa
    {
        private HosFees.DataAccess.Adapters.CPhiBenhNhan CphiAdapter = new HosFees.DataAccess.Adapters.CPhiBenhNhan();
        public string VoucherOutSync(bool KemHoaDon, bool KemPhieuXuatKho, bool PhieuXuatKhoRieng, bool GuiPhieuBanHangBHYT, OTH.Entity.Misa.Amis.CustomerInvoiceInfo CustomerInfo, DataTable dtThuoc, DataTable dtCLS)
        {
            string invoice = "";
            try
            {
                // Read from a static holder on each call; if the option is null, the next line
                // throws.
                OTH.Entity.Misa.Amis.Option option = OTH.Adapter.Common.HisObj.OptionMisaAmis;
                invoice = option.VoucherOutSync(KemHoaDon, KemPhieuXuatKho, PhieuXuatKhoRieng, GuiPhieuBanHangBHYT, CustomerInfo, dtThuoc, dtCLS);
                    
            }
            catch (Exception ex) { throw ex; }
            return invoice;
        }
    }
}
