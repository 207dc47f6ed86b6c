/*
 * Wraps a DmBoAdapter and holds one DmBo entity: GetDmBo returns the adapter's DataSet unchanged,
 * and the dmbo property exposes the held entity.
 */
using HosFees.DataAccess.Entities;
using HosFees.DataAccess.Adapters;
using HosFees.DataAccess;
using System.Data;
namespace HosFees.BusinessLogic
{
    public class DmBo
    {
        protected DmBoAdapter objDmBoAdapter = new DmBoAdapter();

        /// <summary>
        /// Starts as a new entity, so dmbo returns null only if a caller assigns null.
        /// </summary>
        protected HosFees.DataAccess.Entities.DmBo objDmBo = new HosFees.DataAccess.Entities.DmBo();

        public DataSet GetDmBo()
        {
            return objDmBoAdapter.GetDmBo();
        }

        public HosFees.DataAccess.Entities.DmBo dmbo
        {
            get
            {
                return objDmBo;
            }
            set
            {
                objDmBo = value;
            }
        }


    }
}
