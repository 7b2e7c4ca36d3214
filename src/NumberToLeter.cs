/*
 * Reads an amount of money in Vietnamese words, as printed on the invoice ("Một trăm linh
 * năm nghìn đồng"): groups of three digits with nghìn, triệu, tỷ, and the usual spoken forms
 * (linh, mười, mốt, lăm).
 */
using System.Collections.Generic;

namespace EInvoice.Core
{
    public static class NumberToLeter
    {
        private static readonly string[] Digits = { "không", "một", "hai", "ba", "bốn", "năm", "sáu", "bảy", "tám", "chín" };
        private static readonly string[] Units = { "", "nghìn", "triệu", "tỷ", "nghìn tỷ", "triệu tỷ", "tỷ tỷ" };

        public static string DocTienBangChu(long amount)
        {
            if (amount == 0) return "Không đồng";
            bool negative = amount < 0;
            ulong n = negative ? (ulong)(-(amount + 1)) + 1 : (ulong)amount;

            List<int> groups = new List<int>();
            while (n > 0)
            {
                groups.Add((int)(n % 1000));
                n /= 1000;
            }

            List<string> words = new List<string>();
            for (int i = groups.Count - 1; i >= 0; i--)
            {
                if (groups[i] == 0) continue;
                words.Add(ReadGroup(groups[i], i < groups.Count - 1));
                if (Units[i].Length > 0) words.Add(Units[i]);
            }
            string text = (negative ? "âm " : "") + string.Join(" ", words) + " đồng";
            return char.ToUpper(text[0]) + text.Substring(1);
        }

        /// <summary>
        /// Reads 0..999; full is set for every group after the first, which then says its zero
        /// hundreds ("không trăm").
        /// </summary>
        private static string ReadGroup(int number, bool full)
        {
            int hundreds = number / 100, tens = number / 10 % 10, ones = number % 10;
            List<string> words = new List<string>();
            if (hundreds > 0 || full)
                words.Add(Digits[hundreds] + " trăm");
            if (tens == 0)
            {
                if (ones > 0 && words.Count > 0) words.Add("linh");
            }
            else if (tens == 1)
                words.Add("mười");
            else
                words.Add(Digits[tens] + " mươi");
            if (ones == 1 && tens > 1)
                words.Add("mốt");
            else if (ones == 5 && tens > 0)
                words.Add("lăm");
            else if (ones > 0)
                words.Add(Digits[ones]);
            return string.Join(" ", words);
        }
    }
}
