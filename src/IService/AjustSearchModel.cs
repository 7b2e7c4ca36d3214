/*
 * Extends AdjustInv with flat fields for an original invoice (pattern, serial, number, note and
 * customer code, name and tax code) and its replacing invoice (pattern, serial, number and note).
 */
using EInvoice.Core.Domain;

namespace EInvoice.Core.IService
{
    public class AjustSearchModel : AdjustInv
    {

        public string OldPattern { get; set; }
        public string OldSerial { get; set; }
        public decimal OldNo { get; set; }
        public string OldNote { get; set; }
        public string OldCuscode { get; set; }
        public string OldCusName { get; set; }
        public string OldCusTax { get; set; }

        public string NewPattern { get; set; }
        public string NewSerial { get; set; }
        public decimal NewNo { get; set; }
        public string NewNote { get; set; }

    }
}
