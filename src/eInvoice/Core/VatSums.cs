/*
 * Accumulates VAT totals per combination of tax rate, category code and tax type, and holds string
 * settings for ZUGFeRD output. Each Add call computes the rounded tax for one net amount and adds
 * both to that key's running sums and to an overall tax total. Enumerating yields one tuple per
 * key with its exemption data and sums.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using eInvoice.Core;
using s2industries.ZUGFeRD;

// ReSharper disable once CheckNamespace

namespace eInvoice.Core
{
    public class VatSums : IEnumerable<(VatSumKey vatSumKey, TaxExemptionReasonCodes? taxExemptionCode, string taxExceptionReason, decimal netValueSum, decimal taxSumPerVatKey)>
    {
        /// <summary>
        /// The exemption code and reason stored for a key come from the first Add for that key;
        /// later calls with different values do not replace them.
        /// </summary>
        private Dictionary<VatSumKey, (decimal netValueSum, TaxExemptionReasonCodes? taxExemptionCode, string taxExceptionReason, decimal taxSumPerVatKey)> vatSums = new ();

        /// <summary>
        /// Sum of every rounded tax returned by Add, across all keys.
        /// </summary>
        public decimal TaxTotalSum { get; private set; } = 0m;

        public IEnumerator<(
            VatSumKey vatSumKey,
            TaxExemptionReasonCodes? taxExemptionCode,
            string taxExceptionReason,
            decimal netValueSum,
            decimal taxSumPerVatKey)> GetEnumerator()
        {
            foreach (var data in this.vatSums)
            {
                yield return (data.Key, data.Value.taxExemptionCode, data.Value.taxExceptionReason, data.Value.netValueSum, data.Value.taxSumPerVatKey);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        public decimal Add(decimal taxRate, TaxCategoryCodes taxCode, TaxTypes taxType, TaxExemptionReasonCodes? taxExemptionCode, string taxExceptionReason, decimal netAmount)
        {
            var vatSumKey = new VatSumKey(taxRate, taxCode, taxType);
            if (!this.vatSums.TryGetValue(vatSumKey, out var vatSumPerVatKey))
            {
                vatSumPerVatKey.taxSumPerVatKey = 0m;
                vatSumPerVatKey.netValueSum = 0m;
                vatSumPerVatKey.taxExemptionCode = taxExemptionCode;
                vatSumPerVatKey.taxExceptionReason = taxExceptionReason;
                this.vatSums[vatSumKey] = vatSumPerVatKey;
            }

            // Each amount is rounded on its own. For example, 19.99 at rate 19 gives 3.7981, which
            // rounds to 3.80. So key totals are sums of rounded amounts.
            var taxSum = Decimal.Round(netAmount * taxRate / 100m, 2, MidpointRounding.AwayFromZero);
            this.TaxTotalSum += taxSum;

            vatSumPerVatKey.taxSumPerVatKey += taxSum;
            vatSumPerVatKey.netValueSum += netAmount;
            // The tuple is a value type, so the updated copy must be written back or the sums are
            // lost.
            this.vatSums[vatSumKey] = vatSumPerVatKey;

            return taxSum;
        }
    }

    public sealed class ZUGFeRDConfigurationData
    {
       public string ZUGFeRDVersion { get; set; }
        public string ZUGFeRDFormat { get; set; }
        public string ZUGFeRDProfile { get; set; }
        public string BusinessProcess { get; set; }
        public string[] TemplateFiles { get; set; } = null!;
    }
}
