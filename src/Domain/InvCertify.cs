/*
 * Holds a certification record for one invoice, which InvId points to. The record names the
 * invoice by pattern, serial and number within the company ComId. Status and Type are bare
 * integers that this class does not limit to any range. Description is free text, and the virtual
 * properties let NHibernate proxy the entity.
 */
using System;
using System.Web;

namespace EInvoice.Core.Domain
{
    public class InvCertify
    {
        #region Private Variables
        private int _Id;
        private int _InvId;
        private string _Pattern;
        private string _Serial;
        private decimal _No;
        private int _ComId;
        private int _Status;
        private int _Type;
        private string _Description;
        #endregion

        #region Public properties
        public virtual int Id { get => _Id; set => _Id = value; }
        public virtual int InvId { get => _InvId; set => _InvId = value; }
        public virtual string Pattern { get => _Pattern; set => _Pattern = value; }
        public virtual string Serial { get => _Serial; set => _Serial = value; }
        /// <summary>
        /// The invoice number is a decimal, the same type NoTransaction uses to hand out numbers.
        /// </summary>
        public virtual decimal No { get => _No; set => _No = value; }
        public virtual int ComId { get => _ComId; set => _ComId = value; }
        public virtual int Status { get => _Status; set => _Status = value; }
        public virtual int Type { get => _Type; set => _Type = value; }
        public virtual string Description { get => _Description; set => _Description = value; }
        #endregion
    }
}
