/*
 * Connects callers to the dmquyenbl adapter for queries and for writes of one held Dmquyenbl
 * entity. Callers first set or edit the entity through dmquyenbl, then call Insert, Update or
 * Delete, and each of these sends that same entity cast to IEntity. The query methods and
 * UpdateLoaiBienLai ignore the entity and take all their inputs as arguments.
 */
using HosFees.DataAccess.Adapters;
using HosFees.DataAccess.Entities;
namespace HosFees.BusinessLogic
{
    public class DmQuyenBL
    {
        protected HosFees.DataAccess.Adapters.dmquyenbl objDmQuyenBLAdapter = new HosFees.DataAccess.Adapters.dmquyenbl();

        protected HosFees.DataAccess.Entities.Dmquyenbl objDmQuyenBL = new HosFees.DataAccess.Entities.Dmquyenbl();

        public System.Data.DataTable GetDmQuyenBL(bool sudungBool)
        {
            return objDmQuyenBLAdapter.GetDmQuyenBL( sudungBool);
        }

        public System.Data.DataTable GetQuyenBL(object filter1, object filter2)
        {
            return objDmQuyenBLAdapter.GetQuyenBL(filter1, filter2);
        }

        public void Insert()
        {
            objDmQuyenBLAdapter.Insert((HosFees.DataAccess.IEntity)objDmQuyenBL);
        }

        /// <summary>
        /// The entity carries the values to write, while kyhieu_old, quyen_old and pLoai go to the
        /// adapter as separate arguments.
        /// </summary>
        public void Update(string kyhieu_old, string quyen_old, double pLoai)
        {
            objDmQuyenBLAdapter.Update((HosFees.DataAccess.IEntity)objDmQuyenBL, kyhieu_old, quyen_old, pLoai);
        }

        public void Delete()
        {
            objDmQuyenBLAdapter.Delete((HosFees.DataAccess.IEntity)objDmQuyenBL);
        }

        public HosFees.DataAccess.Entities.Dmquyenbl dmquyenbl
        {
            get
            {
                return objDmQuyenBL;
            }
            set
            {
                objDmQuyenBL = value;
            }
        }
        public void UpdateLoaiBienLai(string pQuyen, string pKyHieu, double pLoai)
        {
            objDmQuyenBLAdapter.UpdateLoaiBienLai(pQuyen, pKyHieu, pLoai);
        }
    }
}
