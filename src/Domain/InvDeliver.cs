/*
 * Holds four delivery values for one invoice token as a plain property bag. Each property only
 * reads or writes its own backing field, so nulls and any integer pass through unchanged.
 */
namespace EInvoice.Core.Domain
{
	/// <summary>
	/// InvDeliver object for NHibernate mapped table 'InvDeliver'.
	/// </summary>
	public class InvDeliver {		
		#region Members

		private string _InvToken;
		private int _isDelivery;
		private string _EmailDeliver;
		private string _SMSDeliver;


		#endregion

        public InvDeliver()
		{
		}

		#region Public Properties
		/// <summary>
		/// Properties are virtual so NHibernate can build proxy subclasses that override them.
		/// </summary>
		public virtual string InvToken {
			get { return _InvToken; }
			set { _InvToken = value; }
		}		

		public virtual int isDelivery {
			get { return _isDelivery; }
			set { _isDelivery = value; }
		}	
		public virtual string EmailDeliver {
			get { return _EmailDeliver; }
			set { _EmailDeliver = value; }
		}		

		public virtual string SMSDeliver {
			get { return _SMSDeliver; }
			set { _SMSDeliver = value; }
		}	

		#endregion
	}
}
