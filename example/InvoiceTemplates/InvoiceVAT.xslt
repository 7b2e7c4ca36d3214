<?xml version="1.0" encoding="utf-8"?>
<!-- The paper form of an invoice stored as InvoiceVAT writes it (Invoice/Content): seller, buyer, pattern, serial, number, lines, totals, and the conversion note when it is there. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="html" encoding="utf-8" indent="yes" />
  <xsl:template match="/">
    <xsl:variable name="inv" select="/Invoice/Content" />
    <html>
      <head><title><xsl:value-of select="$inv/InvoiceName" /></title></head>
      <body>
        <h1><xsl:value-of select="$inv/InvoiceName" /></h1>
        <p>Mẫu số: <xsl:value-of select="$inv/InvoicePattern" /> - Ký hiệu: <xsl:value-of select="$inv/SerialNo" /> - Số: <xsl:value-of select="format-number($inv/InvoiceNo, '0000000')" /></p>
        <p>Ngày: <xsl:value-of select="$inv/ArisingDate" /></p>
        <p>Đơn vị bán hàng: <xsl:value-of select="$inv/ComName" /> - MST: <xsl:value-of select="$inv/ComTaxCode" /> - Địa chỉ: <xsl:value-of select="$inv/ComAddress" /></p>
        <p>Người mua hàng: <xsl:value-of select="$inv/Buyer" /> - Đơn vị: <xsl:value-of select="$inv/CusName" /> - MST: <xsl:value-of select="$inv/CusTaxCode" /> - Địa chỉ: <xsl:value-of select="$inv/CusAddress" /></p>
        <table border="1">
          <tr><th>STT</th><th>Tên hàng hóa, dịch vụ</th><th>Đơn vị tính</th><th>Số lượng</th><th>Đơn giá</th><th>Thành tiền</th></tr>
          <xsl:for-each select="$inv/Products/Product">
            <tr><td><xsl:value-of select="position()" /></td><td><xsl:value-of select="ProdName" /></td><td><xsl:value-of select="ProdUnit" /></td><td><xsl:value-of select="ProdQuantity" /></td><td><xsl:value-of select="ProdPrice" /></td><td><xsl:value-of select="Amount" /></td></tr>
          </xsl:for-each>
        </table>
        <p>Cộng tiền hàng: <xsl:value-of select="$inv/Amount" /></p>
        <p>Thuế suất GTGT: <xsl:value-of select="$inv/VAT_Rate" />% - Tiền thuế GTGT: <xsl:value-of select="$inv/VAT_Amount" /></p>
        <p>Tổng cộng tiền thanh toán: <xsl:value-of select="$inv/Total" /></p>
        <p>Số tiền viết bằng chữ: <xsl:value-of select="$inv/Amount_words" /></p>
        <xsl:if test="/Invoice/convert">
          <p><xsl:value-of select="/Invoice/convert" /></p>
          <p>Người chuyển đổi: <xsl:value-of select="/Invoice/ConvertBy" /> - Ngày chuyển đổi: <xsl:value-of select="/Invoice/ConvertDate" /></p>
        </xsl:if>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
