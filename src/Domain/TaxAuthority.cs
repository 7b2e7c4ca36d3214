/*
 * Plain entity holding a code, name, address and phone number plus a Visible flag. Every property
 * is virtual over a private backing field.
 */
namespace EInvoice.Core.Domain
{
  public  class TaxAuthority
    {
      #region property

      
      public  virtual bool Visible
      {
          get { return _Visible; }
          set { _Visible = value; }
      }

       /// <summary>
       /// Visible is false unless it is set; its backing field is declared below the property,
       /// which C# allows.
       /// </summary>
       private bool _Visible=false;


        private string _Code;
        public virtual string Code
        {
            get { return _Code; }
            set { _Code = value; }
        }

        private string _Name;
        public virtual string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }

        private string _Address;
        public virtual string Address
        {
            get { return _Address; }
            set { _Address = value; }
        }

        private string _Phone;
        public virtual string Phone
        {
            get { return _Phone; }
            set { _Phone = value; }
        }

        #endregion

    }
}
