/*
 * Contract that invoice objects expose to the services. It covers identifiers, the Pattern, Serial
 * and No that place an invoice in a series, buyer fields, status enums, line items, money totals
 * and certification data, plus methods for XML conversion. AdjustInvService loads Invoice rows
 * through HQL and then works on them only through this interface, reading id, Certified and Status
 * to decide which invoices it returns.
 */
using System;
using System.Collections.Generic;

namespace EInvoice.Core.Domain
{
    public interface IInvoice
    {

        int id { get; set; }

        int InvCateID { get; set; }

        int ComID { get; set; }

        string Name { get; set; }

        /// <summary>
        /// The invoice number is a decimal, the same type PublishInvoice uses for FromNo, ToNo and
        /// CurrentNo.
        /// </summary>
        decimal No { get; set; }

        string Data { get; set; }

        string Serial { get; set; }

        string Pattern { get; set; }

        string GetXMLData();

        string SerializeToXML();

        void DeserializeFromXML(string XML);

        DateTime CreateDate { get; set; }

        DateTime PublishDate { get; set; }

        string Buyer { get; set; }

        string CusName { get; set; }

        string CusCode { get; set; }

        string CusPhone { get; set; }

        string CusAddress { get; set; }

        string CusTaxCode { get; set; }

        string PaymentMethod { get; set; }

        InvoiceStatus Status { get; set; }

        Payment PaymentStatus { get; set; }

        bool Converted { get; set; }

        IList<IProductInv> Products { get; set; }

        cusSignStatus CusSignStatus { get; set; }

        string CreateBy { get; set; }

        string PublishBy { get; set; }

        string Note { get; set; }

        string ProcessInvNote { get; set; }

        decimal Amount { get; set; }

        decimal Total { get; set; }

        decimal VATAmount { get; set; }

        decimal GrossValue { get; set; }
        /// <summary>
        /// Gross value and VAT pairs for the 0, 5 and 10 groups; AdjustInvService fills same-named
        /// AjustSearchModel fields from nullable AdjustInv columns, turning null into zero.
        /// </summary>
        decimal GrossValue0 { get; set; }
        decimal VatAmount0 { get; set; }
        decimal GrossValue5 { get; set; }
        decimal VatAmount5 { get; set; }
        decimal GrossValue10 { get; set; }
        decimal VatAmount10 { get; set; }

        InvoiceType Type { get; set; }

        DateTime ArisingDate { get; set; }

        string Fkey { get; set; }

        bool Certified { get; set; }

        string CertifiedID { get; set; }

        string CertifiedData { get; set; }

        string CertifiedOriginalID { get; set; }
    }

}
