using System;

namespace EInvoice.Core.Domain
{
    public interface IProductInv
    {
        Guid id { get; set; }
        /// <summary>
        /// Mã mặt hàng
        /// </summary>
        string Code { get; set; }
        /// <summary>
        /// Tên mặt hàng
        /// </summary>
        string Name { get; set; }
        /// <summary>
        /// Đon vị tính
        /// </summary>
        string Unit { get; set; }
        /// <summary>
        /// Số lượng
        /// </summary>
        decimal Quantity { get; set; }
        /// <summary>
        /// Đơn giá
        /// </summary>
        decimal Price { get; set; }
         /// <summary>
         /// Thành tiền
         /// </summary>
        decimal Amount { get; set; }
        /// <summary>
        /// Thuế suất
        /// </summary>
        float VATRate { get; set; }
        /// <summary>
        /// Số tiền thuế
        /// </summary>
        decimal VATAmount { get; set; }
        /// <summary>
        /// Tổng tiền
        /// </summary>
        decimal Total { get; set; }

        int IsSum { get; set; }
    }
}
