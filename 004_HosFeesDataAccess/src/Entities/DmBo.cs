/*
 * Holds a pair of strings, a code and a name, that start empty. The pair has no change tracking,
 * and getters trim trailing whitespace.
 */
using System;
using Npgsql;
namespace HosFees.DataAccess.Entities
{
	public class DmBo: IEntity
	{
		#region Fields
		private string mabo;
		private string tenbo;
		#endregion
		#region Constructors
		public DmBo()
		{
			mabo = "";
			tenbo = "";
		}
		#endregion
		#region Properties
		public string Mabo
		{
			get { return this.mabo!=null ? this.mabo.TrimEnd() : string.Empty; }
			set { this.mabo = value; }
		}
		public string Tenbo
		{
			get { return this.tenbo!=null ? this.tenbo.TrimEnd() : string.Empty; }
			set { this.tenbo = value; }
		}
		#endregion
	}
}
