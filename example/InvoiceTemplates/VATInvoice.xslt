<?xml version="1.0" encoding="utf-8"?>
<!-- The paper form of an invoice in the tax authority's format (inv:invoice/inv:invoiceData, VATInvoice): seller, buyer, pattern, serial, number, lines, totals, and the conversion note when it is there. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:inv="http://laphoadon.gdt.gov.vn/2014/09/invoicexml/v1">
  <xsl:output method="html" encoding="utf-8" indent="yes" />
  <xsl:template match="/">
    <xsl:variable name="inv" select="/inv:invoice/inv:invoiceData" />
    <html>
      <head><title><xsl:value-of select="$inv/inv:invoiceName" /></title></head>
      <body>
        <h1><xsl:value-of select="$inv/inv:invoiceName" /></h1>
        <p>Mẫu số: <xsl:value-of select="$inv/inv:templateCode" /> - Ký hiệu: <xsl:value-of select="$inv/inv:invoiceSeries" /> - Số: <xsl:value-of select="$inv/inv:invoiceNumber" /></p>
        <p>Ngày: <xsl:value-of select="substring($inv/inv:invoiceIssuedDate, 1, 10)" /></p>
        <p>Đơn vị bán hàng: <xsl:value-of select="$inv/inv:sellerLegalName" /> - MST: <xsl:value-of select="$inv/inv:sellerTaxCode" /> - Địa chỉ: <xsl:value-of select="$inv/inv:sellerAddressLine" /></p>
        <p>Người mua hàng: <xsl:value-of select="$inv/inv:buyerDisplayName" /> - Đơn vị: <xsl:value-of select="$inv/inv:buyerLegalName" /> - MST: <xsl:value-of select="$inv/inv:buyerTaxCode" /> - Địa chỉ: <xsl:value-of select="$inv/inv:buyerAddressLine" /></p>
        <table border="1">
          <tr><th>STT</th><th>Tên hàng hóa, dịch vụ</th><th>Đơn vị tính</th><th>Số lượng</th><th>Đơn giá</th><th>Thành tiền</th><th>Thuế suất</th><th>Tiền thuế</th></tr>
          <xsl:for-each select="$inv/inv:items/inv:item">
            <tr><td><xsl:value-of select="inv:lineNumber" /></td><td><xsl:value-of select="inv:itemName" /></td><td><xsl:value-of select="inv:unitName" /></td><td><xsl:value-of select="inv:quantity" /></td><td><xsl:value-of select="inv:unitPrice" /></td><td><xsl:value-of select="inv:itemTotalAmountWithoutVat" /></td><td><xsl:value-of select="inv:vatPercentage" />%</td><td><xsl:value-of select="inv:vatAmount" /></td></tr>
          </xsl:for-each>
        </table>
        <p>Cộng tiền hàng: <xsl:value-of select="$inv/inv:totalAmountWithoutVAT" /></p>
        <p>Tiền thuế GTGT: <xsl:value-of select="$inv/inv:totalVATAmount" /></p>
        <p>Tổng cộng tiền thanh toán: <xsl:value-of select="$inv/inv:totalAmountWithVAT" /></p>
        <p>Số tiền viết bằng chữ: <xsl:value-of select="$inv/inv:totalAmountWithVATInWords" /></p>
        <xsl:if test="/inv:invoice/convert">
          <p><xsl:value-of select="/inv:invoice/convert" /></p>
          <p>Người chuyển đổi: <xsl:value-of select="/inv:invoice/ConvertBy" /> - Ngày chuyển đổi: <xsl:value-of select="/inv:invoice/ConvertDate" /></p>
        </xsl:if>
      </body>
    </html>
  </xsl:template>
</xsl:stylesheet>
