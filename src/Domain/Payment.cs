/*
 * Payment state stored as integers: Unpaid is zero and Paid is one.
 */
namespace EInvoice.Core.Domain
{
   public enum Payment { Unpaid=0,Paid=1}
 
}
