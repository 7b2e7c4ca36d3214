using System;

namespace EInvoice.Core.Domain
{
    public class Enumerations
    {
        /// <summary>
        /// Ngày nhỏ nhất có thể trong chương trình
        /// </summary>
        public static DateTime MinDate
        {
            get
            {
                return new DateTime(1957, 01, 01);
            }
        }

        /// <summary>
        /// Ngày lớn nhất có thể trong chương trình
        /// </summary>
        public static DateTime MaxDate { get { return DateTime.MaxValue; } }
    }
}
