/*
 * Holds one payment transaction record: a Guid key, three raw byte payloads, a status, message
 * text, an account name, and the owning company stored both as an object and as a plain integer
 * id. Every property only reads or writes its backing field, so nothing is validated, and setting
 * Company does not update ComID or the reverse.
 */
using System;

namespace EInvoice.Core.Domain
{
	/// <summary>
	/// PaymentTransaction object for NHibernate mapped table 'PaymentTransaction'.
	/// </summary>
	public class PaymentTransaction {		
		#region Members

		private System.Guid _id;
		private byte[] _Data;
		private byte[] _CompleteResult;
		private byte[] _FailResult;
        /// <summary>
        /// Takes the local time when the object is constructed, so a new transaction has a creation
        /// time unless the setter later overwrites it.
        /// </summary>
        private System.DateTime _CreateDate = System.DateTime.Now;
		private PaymentTransactionStatus _Status;
		private int _ComID;
		private Domain.Company _Company;
		private string _Messages;
		private string _AccountName;

		#endregion

        public PaymentTransaction()
		{
		}

      
		#region Public Properties
        public virtual System.DateTime CreateDate
        {
            get { return _CreateDate; }
            set { _CreateDate = value; }
        }

        public virtual string Messages
        {
            get { return _Messages; }
            set { _Messages = value; }
        }

        public virtual Domain.Company Company
        {
            get { return _Company; }
            set { _Company = value; }
        }

		public virtual System.Guid id {
			get { return _id; }
			set { _id = value; }
		}		

		public virtual byte[] Data {
			get { return _Data; }
			set { _Data = value; }
		}		

		public virtual byte[] CompleteResult {
			get { return _CompleteResult; }
			set { _CompleteResult = value; }
		}		

		public virtual byte[] FailResult {
			get { return _FailResult; }
			set { _FailResult = value; }
		}
	
		public virtual PaymentTransactionStatus Status {
			get { return _Status; }
			set { _Status = value; }
		}


		public virtual int ComID {
			get { return _ComID; }
			set { _ComID = value; }
		}

        public virtual string AccountName
        {
            get { return _AccountName; }
            set { _AccountName = value; }
        }

		#endregion
	}
}
