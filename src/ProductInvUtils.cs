/*
 * Collapses line items into one line per VAT rate. setListProduct lazily yields one list per
 * distinct rate, in order of first appearance, and GrossProduct folds each list into its first
 * item. An empty input gives an empty result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EInvoice.Core.Domain;
using System.Text.RegularExpressions;

namespace EInvoice.Core
{
    public class ProductInvUtils
    {
        public static List<ProductInv> GrossProduct(List<ProductInv> pList)
        {
            var listProVatCell = setListProduct(pList);
            List<ProductInv> listGross = new List<ProductInv>();

            foreach (var group in listProVatCell)
            {
                var code = group.Select(pr => pr.Code).ToArray();
                var firstTicket = group.FirstOrDefault();
                var pattern = @"([0-9][0-9]:[0-9][0-9]:[0-9][0-9])";
                var timeSearch = Regex.Match(firstTicket.Name, pattern);
                // Index is 0 both when no hh:mm:ss-style time is found and when the name starts
                // with one. So the name is cut only when the time appears after its first
                // character.
                if (timeSearch.Index > 0)
                {
                    firstTicket.Name = firstTicket.Name.Substring(0, timeSearch.Index);
                }
                firstTicket.Name = string.Format(" {0}, mã vé: ({1})", firstTicket.Name, string.Join(",", code));
                // The first item is changed in place and becomes the total. Price is summed like
                // Amount, Quantity and VATAmount, so prices 10 and 15 give 25.
                firstTicket.Amount = group.Sum(pp => pp.Amount);
                firstTicket.Price = group.Sum(pp => pp.Price);
                firstTicket.Quantity = group.Sum(pp => pp.Quantity);
                firstTicket.Unit = "Vé";
                firstTicket.VATAmount = group.Sum(pp => pp.VATAmount);
                listGross.Add(firstTicket);
            }

            return listGross;
        }

        static IEnumerable<List<ProductInv>> setListProduct(List<ProductInv> pList)
        {
            IList<float> vat = pList.Select(p => p.VATRate).Distinct().ToList();
            foreach (var v in vat)
            {
                yield return pList.Where(p => p.VATRate == v).ToList();
            }
        }
    }
}
