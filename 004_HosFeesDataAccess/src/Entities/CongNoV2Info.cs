using System;

namespace HosFees.DataAccess.Entities
{
	/// <summary>
	/// Entity for congno.
	/// </summary>
    public class CongNoV2Info : IEntity
	{
		#region Vars
		/// <summary>
		/// Protected fields let derived types assign values directly without going through the
		/// setters, so those assignments do not raise isChanged.
		/// </summary>
		protected bool isChanged;
        protected String mabn;
        protected String makb;
        protected String maba;
		#endregion

		#region Constructors

		/// <summary>
		/// A new empty record is marked changed from the start, the same as CongNoV2.
		/// </summary>
		public CongNoV2Info() 
		{
			isChanged = true;
		}

        /// <summary>
        /// Starts clean (isChanged false), unlike the parameterless constructor.
        /// </summary>
        public CongNoV2Info(String mabn, String makb, String maba)
		{
			this.mabn = mabn;
			this.makb = makb;
			this.maba = maba;
		}

        #endregion

		#region Properties
        /// <summary>
        /// Trạng thái thay đổi ở trong form
        /// </summary>
        public bool IsChanged
        {
        	get{ return isChanged; }
        }
		/// <summary>
		/// Gets or sets the MABN.
		/// </summary>
		/// <value>The MABN.</value>
		public String Mabn
		{
			get { return mabn != null ? mabn.TrimEnd() : string.Empty; }
			set
			{ 
				// The setter compares the raw, untrimmed value. Once raised, the flag is never
				// lowered here.
				this.isChanged |= mabn != value;
				mabn = value;
			}
		}

		/// <summary>
		/// Gets or sets the MAKB.
		/// </summary>
		/// <value>The MAKB.</value>
		public String Makb
		{
			get { return makb != null ? makb.TrimEnd() : string.Empty; }
			set
			{ 
				this.isChanged |= makb != value;
				makb = value;
			}
		}

		/// <summary>
		/// Gets or sets the MABA.
		/// </summary>
		/// <value>The MABA.</value>
		public String Maba
		{
			get { return maba != null ? maba.TrimEnd() : string.Empty; }
			set
			{ 
				this.isChanged |= maba != value;
				maba = value;
			}
		}
        #endregion
    }
}
