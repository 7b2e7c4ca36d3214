/*
 * Builds two report documents as XML strings. WriteReport turns prepared Report rows for a quarter
 * into a usage summary under a THSDHD root, copying each row's string fields verbatim into
 * elements and attributes. WriteHtml also returns XML, not HTML: a monthly list under a BKHDDV
 * root in which invoices are grouped into four tax sections. In that list TinhInvAmount signs or
 * zeroes each item's amount, ghichu supplies the notes, and FormatAmount prints the money. Both
 * methods stamp the current local date and return document.InnerXml, which includes the XML
 * declaration node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using EInvoice.Core.Domain;

namespace EInvoice.Core
{
    public class ReportUtils
    {
        /// <summary>
        /// Rounds to a whole number, then groups thousands with dots by peeling three digits at a
        /// time from the right. Example 1234567.6: it rounds to 1234568, the loop emits 568 then
        /// 234 and leaves 1, and trimming the trailing dot gives 1.234.568. Negatives work because
        /// C# % keeps the dividend's sign: -1500 leaves remainder -500, which prints through
        /// Math.Abs as 500, and amount becomes -1, giving -1.500. Values under 1000 in size skip
        /// the loop and print plainly, so 0 gives 0.
        /// </summary>
        private static String FormatAmount(Decimal amount)
        {
            // Math.Round on a decimal rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
            amount = Math.Round(amount);
            String result = "";
            while (amount >= 1000 || amount <= -1000)
            {
                Decimal remaining = amount % 1000;
                // Each group is padded to three digits so that an inner group such as 5 prints as
                // 005, giving 1.005 for 1005.
                String add = (Math.Abs(remaining)).ToString("000");
                result = add + "." + result;
                // Subtracting the remainder before dividing keeps the division exact, so amount
                // stays a whole number for the next pass.
                amount = (amount - remaining) / 1000;
            }

            if (result.Equals(""))
                result = amount.ToString();
            else
            {
                result = amount.ToString() + "." + result;
                // Drops the dot left at the end by the first group that was added.
                result = result.Remove(result.Length - 1, 1);
            }
            return result;
        }

        /// <summary>
        /// Builds the quarterly summary: header elements for quarter, year and the company's name,
        /// tax code and address, then one Item per Report row, then the generation date. Quarter
        /// and year are written as given with no range check. An empty lstReport still yields an
        /// empty Items element.
        /// </summary>
        public static String WriteReport(int Quarter, int year, IList<Report> lstReport, Company com)
        {
            XmlDocument document = new XmlDocument();
            XmlNode node = document.CreateXmlDeclaration("1.0", "UTF-8", null);
            document.AppendChild(node);
            XmlNode Report = document.CreateElement("THSDHD");
            document.AppendChild(Report);
            XmlNode _Quy = document.CreateElement("Quy");
            // The quarter is written after a fixed prefix, so Quarter 2 gives Quý 2.
            _Quy.InnerText = "Quý " + Quarter;
            XmlNode _Nam = document.CreateElement("Nam");
            _Nam.InnerText = year.ToString();
            XmlNode _CongTy = document.CreateElement("CongTy");
            _CongTy.InnerText = com.Name;
            XmlNode _Mst = document.CreateElement("MSThue");
            _Mst.InnerText = com.TaxCode;
            XmlNode _DiaChi = document.CreateElement("DiaChi");
            _DiaChi.InnerText = com.Address;
            Report.AppendChild(_Quy);
            Report.AppendChild(_Nam);
            Report.AppendChild(_CongTy);
            Report.AppendChild(_Mst);
            Report.AppendChild(_DiaChi);

            XmlNode items = document.CreateElement("Items");
            // Each row becomes one Item holding, in order, the LoaiHD, Mau and KyHieu texts, a
            // Ton_PS block, a DaDung block and a TonCuoiKy range with its total. Row values are
            // already strings and are copied without any formatting.
            foreach (Report r in lstReport)
            {
                
                XmlNode item = document.CreateElement("Item");
                XmlNode loaihd = document.CreateElement("LoaiHD");
                loaihd.InnerText = r.RegName;
                XmlNode mau = document.CreateElement("Mau");
                mau.InnerText = r.InvPattern;
                XmlNode kyhieu = document.CreateElement("KyHieu");
                kyhieu.InnerText = r.InvSerial;
                item.AppendChild(loaihd);
                item.AppendChild(mau);
                item.AppendChild(kyhieu);

                // In Ton_PS the Tong total is element text, while Ton and PS give their ranges as
                // TuSo/DenSo attributes.
                XmlNode Ton_PS = document.CreateElement("Ton_PS");
                XmlNode PS_Tong = document.CreateElement("Tong");
                PS_Tong.InnerText = r.TPS_Tong;
                XmlNode Ton = document.CreateElement("Ton");
                XmlAttribute Ton_Tu = document.CreateAttribute("TuSo");
                XmlAttribute Ton_Den = document.CreateAttribute("DenSo");
                Ton_Tu.Value = r.Ton_Tu;
                Ton.Attributes.Append(Ton_Tu);
                Ton_Den.Value = r.Ton_Den;
                Ton.Attributes.Append(Ton_Den);
                XmlNode PS = document.CreateElement("PS");
                XmlAttribute PS_Tu = document.CreateAttribute("TuSo");
                XmlAttribute PS_Den = document.CreateAttribute("DenSo");
                PS_Tu.Value = r.PS_Tu;
                PS.Attributes.Append(PS_Tu);
                PS_Den.Value = r.PS_Den;
                PS.Attributes.Append(PS_Den);
                Ton_PS.AppendChild(PS_Tong);
                Ton_PS.AppendChild(Ton);
                Ton_PS.AppendChild(PS);
                item.AppendChild(Ton_PS);
             
                XmlNode daDung = document.CreateElement("DaDung");
                XmlNode DDTong = document.CreateElement("Tong");
                XmlAttribute DDTong_Tu = document.CreateAttribute("TuSo");
                XmlAttribute DDTong_Den = document.CreateAttribute("DenSo");
                // Here Tong is an attribute on an element that is itself named Tong, which also
                // carries the range; this differs from Ton_PS, where Tong is text.
                XmlAttribute DD_Tong = document.CreateAttribute("Tong");
                DDTong_Tu.Value = r.DDTong_Tu;
                DDTong_Den.Value = r.DDTong_Den;
                DD_Tong.Value = r.DD_Tong;
                DDTong.Attributes.Append(DDTong_Tu);
                DDTong.Attributes.Append(DDTong_Den);
                DDTong.Attributes.Append(DD_Tong);
                XmlNode ChiTiet = document.CreateElement("ChiTiet");
                XmlNode SuDung = document.CreateElement("SuDung");
                SuDung.InnerText = r.CT_Dung;
                XmlNode Xoa = document.CreateElement("Xoa");
                XmlAttribute CTXoa_SoLuong = document.CreateAttribute("SoLuong");
                XmlAttribute CTXoa_So = document.CreateAttribute("So");
                CTXoa_SoLuong.Value = r.CTXoa_SoLuong;
                CTXoa_So.Value = r.CTXoa_So;
                Xoa.Attributes.Append(CTXoa_SoLuong);
                Xoa.Attributes.Append(CTXoa_So);
                XmlNode Mat = document.CreateElement("Mat");
                XmlAttribute CTMat_SoLuong = document.CreateAttribute("SoLuong");
                XmlAttribute CTMat_So = document.CreateAttribute("So");
                // Mat is always written with count 0 and an empty number list; no Report field
                // feeds it.
                CTMat_SoLuong.Value = "0";
                CTMat_So.Value = "";
                Mat.Attributes.Append(CTMat_SoLuong);
                Mat.Attributes.Append(CTMat_So);
                XmlNode Huy = document.CreateElement("Huy");
                XmlAttribute CTHuy_SoLuong = document.CreateAttribute("SoLuong");
                XmlAttribute CTHuy_So = document.CreateAttribute("So");
                CTHuy_SoLuong.Value = r.CTHuy_SoLuong;
                CTHuy_So.Value = r.CTHuy_So;
                Huy.Attributes.Append(CTHuy_SoLuong);
                Huy.Attributes.Append(CTHuy_So);

                // Children go into ChiTiet in the fixed order SuDung, Xoa, Mat, Huy.
                ChiTiet.AppendChild(SuDung);
                ChiTiet.AppendChild(Xoa);
                ChiTiet.AppendChild(Mat);
                ChiTiet.AppendChild(Huy);

                daDung.AppendChild(DDTong);
                daDung.AppendChild(ChiTiet);

                item.AppendChild(daDung);

                XmlNode TonCuoiKy = document.CreateElement("TonCuoiKy");
                XmlAttribute TCK_Tu = document.CreateAttribute("TuSo");
                XmlAttribute TCK_Den = document.CreateAttribute("DenSo");
                XmlAttribute TCK_Tong = document.CreateAttribute("Tong");
                TCK_Tu.Value = r.TCK_Tu;
                TCK_Den.Value = r.TCK_Den;
                TCK_Tong.Value = r.TCK_Tong;
                TonCuoiKy.Attributes.Append(TCK_Tu);
                TonCuoiKy.Attributes.Append(TCK_Den);
                TonCuoiKy.Attributes.Append(TCK_Tong);
                item.AppendChild(TonCuoiKy);
                items.AppendChild(item);

            }
            // Items is attached only after the loop, so it follows DiaChi and comes before Ngay in
            // the output.
            Report.AppendChild(items);
            

            // Uses the local server time at the moment of writing, not a date from the reporting
            // period.
            DateTime now = DateTime.Now;
            XmlNode ngay = document.CreateElement("Ngay");
            XmlAttribute dd = document.CreateAttribute("Ngay");
            // The day is always two digits, so the 5th gives 05.
            dd.Value = now.Day.ToString("00");
          
            XmlAttribute mm = document.CreateAttribute("Thang");
            // The month is zero-padded only for January and February: January gives 01, but March
            // gives 3 and November gives 11.
            if (now.Month == 1 || now.Month == 2)
            {
                mm.Value = (now.Month.ToString("00"));
            }
            else
            {
                mm.Value = (now.Month.ToString());
            }
            
            XmlAttribute yyyy = document.CreateAttribute("Nam");
            yyyy.Value = now.Year.ToString();
            ngay.Attributes.Append(dd);
            ngay.Attributes.Append(mm);
            ngay.Attributes.Append(yyyy);
            Report.AppendChild(ngay);


            return document.InnerXml;
        }

        /// <summary>
        /// Builds the monthly listing in this order: the company header, a Ky element holding the
        /// given month and year, today's date, then four sections HD0VAT, VAT0, VAT5 and VAT10 fed
        /// from the four lists, a DB element fixed at 0, and a Tong element with the grand totals.
        /// Every item in every section has the same shape: HD, KH, MatHang, Thue and ghichu. An
        /// empty list still produces its section element, with totals of 0.
        /// </summary>
        public static String WriteHtml(int month, int year, IList<IInvoice> Invs0VAT, IList<IInvoice> InvsVAT0, IList<IInvoice> InvsVAT5, IList<IInvoice> InvsVAT10, Company _company)

        {
            XmlDocument document = new XmlDocument();
            XmlNode node = document.CreateXmlDeclaration("1.0", "UTF-8", null);
            document.AppendChild(node);
           
            XmlNode BKHDDV = document.CreateElement("BKHDDV");
            document.AppendChild(BKHDDV);
            //Them phan tu bao cao
            XmlNode CongTy = document.CreateElement("CongTy");
            CongTy.InnerText = _company.Name;
            XmlNode MST = document.CreateElement("MST");
            MST.InnerText = _company.TaxCode;
            XmlNode DiaChi = document.CreateElement("DiaChi");
            DiaChi.InnerText = _company.Address;
            BKHDDV.AppendChild(CongTy);
            BKHDDV.AppendChild(MST);
            BKHDDV.AppendChild(DiaChi);
            //Them phan tu Ky
            XmlNode Ky = document.CreateElement("Ky");
            XmlAttribute dkt = document.CreateAttribute("Thang");
            // Period attributes are printed without padding, so month 3 gives 3.
            dkt.Value = month.ToString();
            XmlAttribute dkn = document.CreateAttribute("Nam");
            dkn.Value = year.ToString();
            Ky.Attributes.Append(dkt);
            Ky.Attributes.Append(dkn);
            BKHDDV.AppendChild(Ky);
            DateTime now = DateTime.Now;
            XmlNode ngay = document.CreateElement("Ngay");
            XmlAttribute dd = document.CreateAttribute("Ngay");
            // Unlike WriteReport, the day and month here are never zero-padded, so the 5th of
            // March gives Ngay 5 and Thang 3.
            dd.Value = now.Day.ToString();
            XmlAttribute mm = document.CreateAttribute("Thang");
            mm.Value = now.Month.ToString();
            XmlAttribute yyyy = document.CreateAttribute("Nam");
            yyyy.Value = now.Year.ToString();
            ngay.Attributes.Append(dd);
            ngay.Attributes.Append(mm);
            ngay.Attributes.Append(yyyy);
            BKHDDV.AppendChild(ngay);

            // Running grand totals; each section adds its own totals in once, after its loop.
            Decimal TongDT = 0, TongThue = 0;
            Decimal TDT0 = 0, TThue0 = 0;

            #region Hoa don 0 VAT
            //Them hoa don VAT0
            Decimal dt = 0, thue = 0;
            XmlNode HD = document.CreateElement("HD0VAT");
            foreach (IInvoice Inv in Invs0VAT)
            {
                IInvoice i = Inv;
                // dt is already signed or zeroed by type and status, so a reduction shows a
                // negative price and a cancelled invoice shows 0 but still gets an Item.
                dt = TinhInvAmount(i);
                TDT0 += dt;
                XmlNode xmlInv = document.CreateElement("Item");
                XmlNode Postion = document.CreateElement("HD");
                XmlAttribute ncKyHieu = document.CreateAttribute("KyHieu");
                XmlAttribute ncSo = document.CreateAttribute("So");
                XmlAttribute ncNgay = document.CreateAttribute("Ngay");
                ncKyHieu.Value = i.Serial;
                Postion.Attributes.Append(ncKyHieu);
                // The number is padded to seven digits, so 123 gives 0000123, and the date uses
                // the dd/MM/yyyy pattern.
                ncSo.Value = i.No.ToString("0000000");
                Postion.Attributes.Append(ncSo);
                ncNgay.Value = i.PublishDate.ToString("dd/MM/yyyy");
                Postion.Attributes.Append(ncNgay);
                xmlInv.AppendChild(Postion);
                XmlNode Cus = document.CreateElement("KH");
                XmlAttribute cusName = document.CreateAttribute("Ten");
                XmlAttribute cusMST = document.CreateAttribute("MST");
                cusName.Value = i.CusName;
                Cus.Attributes.Append(cusName);
                cusMST.Value = i.CusTaxCode;
                Cus.Attributes.Append(cusMST);
                xmlInv.AppendChild(Cus);
                XmlNode Goods = document.CreateElement("MatHang");
                XmlAttribute itName = document.CreateAttribute("Ten");
                XmlAttribute itPrice = document.CreateAttribute("Gia");
                // Only the first product's name is shown; with no products the Ten attribute is
                // still appended, with an empty value.
                if (i.Products.Count > 0) itName.Value = i.Products[0].Name;
                Goods.Attributes.Append(itName);
                // Gia holds the whole invoice amount summed over all products, not the first
                // product's price.
                itPrice.Value = FormatAmount(dt);
                Goods.Attributes.Append(itPrice);
                xmlInv.AppendChild(Goods);

                XmlNode Tax = document.CreateElement("Thue");
                // This section carries no tax: each Thue is the literal 0 and TThue0 is never
                // added to, so the section's TongThue prints 0.
                Tax.InnerText = "0";
                xmlInv.AppendChild(Tax);
                xmlInv.AppendChild(ghichu(Inv, document));

                HD.AppendChild(xmlInv);

            }
            XmlAttribute attDTT0 = document.CreateAttribute("TongDT");
            XmlAttribute attTThue0 = document.CreateAttribute("TongThue");
            attDTT0.Value = FormatAmount(TDT0);
            attTThue0.Value = FormatAmount(TThue0);
            HD.Attributes.Append(attDTT0);
            HD.Attributes.Append(attTThue0);
            BKHDDV.AppendChild(HD);
            #endregion

            #region Hoa don VAT0
            
            // The first section's totals join the grand totals here, after the section has been
            // written out.
            TongDT += TDT0;
            TongThue += TThue0;

            dt = 0; thue = 0;
            Decimal TDT02 = 0, TThue02 = 0;
            // Same item shape as HD0VAT, again with Thue fixed at 0 and TThue02 left at 0.
            XmlNode HD02 = document.CreateElement("VAT0");
            foreach (IInvoice Inv in InvsVAT0)
            {
                IInvoice i = Inv;

                dt = TinhInvAmount(i);

                TDT02 += dt;
                XmlNode xmlInv = document.CreateElement("Item");
                XmlNode Postion = document.CreateElement("HD");
                XmlAttribute ncKyHieu = document.CreateAttribute("KyHieu");
                XmlAttribute ncSo = document.CreateAttribute("So");
                XmlAttribute ncNgay = document.CreateAttribute("Ngay");
                ncKyHieu.Value = i.Serial;
                Postion.Attributes.Append(ncKyHieu);
                ncSo.Value = i.No.ToString("0000000");
                Postion.Attributes.Append(ncSo);
                ncNgay.Value = i.PublishDate.ToString("dd/MM/yyyy");
                Postion.Attributes.Append(ncNgay);
                xmlInv.AppendChild(Postion);
                XmlNode Cus = document.CreateElement("KH");
                XmlAttribute cusName = document.CreateAttribute("Ten");
                XmlAttribute cusMST = document.CreateAttribute("MST");
                cusName.Value = i.CusName;
                Cus.Attributes.Append(cusName);
                cusMST.Value = i.CusTaxCode;
                Cus.Attributes.Append(cusMST);
                xmlInv.AppendChild(Cus);
                XmlNode Goods = document.CreateElement("MatHang");
                XmlAttribute itName = document.CreateAttribute("Ten");
                XmlAttribute itPrice = document.CreateAttribute("Gia");
                if (i.Products.Count > 0) itName.Value = i.Products[0].Name;
                Goods.Attributes.Append(itName);
                itPrice.Value = FormatAmount(dt);
                Goods.Attributes.Append(itPrice);
                xmlInv.AppendChild(Goods);

                XmlNode Tax = document.CreateElement("Thue");
                Tax.InnerText = "0";
                xmlInv.AppendChild(Tax);

                HD02.AppendChild(xmlInv);
                // Adding ghichu after xmlInv is already inside HD02 still places it last in that
                // Item, so the output matches the order in HD0VAT.
                xmlInv.AppendChild(ghichu(Inv, document));
            }
            XmlAttribute attDTT02 = document.CreateAttribute("TongDT");
            XmlAttribute attTThue02 = document.CreateAttribute("TongThue");
            attDTT02.Value = FormatAmount(TDT02);
            attTThue02.Value = FormatAmount(TThue02);
            HD02.Attributes.Append(attDTT02);
            HD02.Attributes.Append(attTThue02);
            BKHDDV.AppendChild(HD02);

            TongDT += TDT02;
            TongThue += TThue02;
            #endregion

            #region Hoa don 5VAT
            dt = 0; thue = 0;
            Decimal TDT5 = 0, TThue5 = 0;
            XmlNode HD5 = document.CreateElement("VAT5");
            foreach (IInvoice Inv in InvsVAT5)
            {
                IInvoice i = Inv;
                dt = TinhInvAmount(i);                
                thue = Math.Sign(dt) * i.VatAmount5; // the tax goes with the amount: less for a reduction, none when cancelled              
                // Traced: a reduction invoice whose products sum to 2000000 with VatAmount5 of
                // 100000 gives dt -2000000 and thue -100000; the same invoice once cancelled gives
                // 0 and 0.
                TDT5 += dt;
                // The section's tax is the sum of these signed per-item taxes, so a normal invoice
                // adding 50000 and a reduction subtracting 10000 leave 40000.
                TThue5 += thue;
                XmlNode xmlInv = document.CreateElement("Item");
                XmlNode Postion = document.CreateElement("HD");
                XmlAttribute ncKyHieu = document.CreateAttribute("KyHieu");
                XmlAttribute ncSo = document.CreateAttribute("So");
                XmlAttribute ncNgay = document.CreateAttribute("Ngay");
                ncKyHieu.Value = i.Serial;
                Postion.Attributes.Append(ncKyHieu);
                ncSo.Value = i.No.ToString("0000000");
                Postion.Attributes.Append(ncSo);
                ncNgay.Value = i.PublishDate.ToString("dd/MM/yyyy");
                Postion.Attributes.Append(ncNgay);
                xmlInv.AppendChild(Postion);
                XmlNode Cus = document.CreateElement("KH");
                XmlAttribute cusName = document.CreateAttribute("Ten");
                XmlAttribute cusMST = document.CreateAttribute("MST");
                cusName.Value = i.CusName;
                Cus.Attributes.Append(cusName);
                cusMST.Value = i.CusTaxCode;
                Cus.Attributes.Append(cusMST);
                xmlInv.AppendChild(Cus);
                XmlNode Goods = document.CreateElement("MatHang");
                XmlAttribute itName = document.CreateAttribute("Ten");
                XmlAttribute itPrice = document.CreateAttribute("Gia");
                if (i.Products.Count > 0) itName.Value = i.Products[0].Name;
                Goods.Attributes.Append(itName);
                itPrice.Value = FormatAmount(dt);
                Goods.Attributes.Append(itPrice);
                xmlInv.AppendChild(Goods);

                XmlNode Tax = document.CreateElement("Thue");
                // Unlike the two zero-tax sections, Thue here is the formatted signed tax of the
                // invoice.
                Tax.InnerText = FormatAmount(thue);
                xmlInv.AppendChild(Tax);

                HD5.AppendChild(xmlInv);
                xmlInv.AppendChild(ghichu(Inv, document));
            }
            XmlAttribute attDTT5 = document.CreateAttribute("TongDT");
            XmlAttribute attTThue5 = document.CreateAttribute("TongThue");
            attDTT5.Value = FormatAmount(TDT5);
            attTThue5.Value = FormatAmount(TThue5);
            HD5.Attributes.Append(attDTT5);
            HD5.Attributes.Append(attTThue5);
            BKHDDV.AppendChild(HD5);

            TongDT += TDT5;
            TongThue += TThue5;
            #endregion

            #region Hoa don 10VAT
            dt = 0; thue = 0;
            Decimal TDT10 = 0, TThue10 = 0;
            XmlNode HD10 = document.CreateElement("VAT10");
            foreach (IInvoice Inv in InvsVAT10)
            {
                IInvoice i = Inv;
                dt = TinhInvAmount(i);                
                thue = Math.Sign(dt) * i.VatAmount10; // the tax goes with the amount: less for a reduction, none when cancelled               
                // Math.Sign yields only -1, 0 or 1, so VatAmount10 is never scaled, only kept,
                // negated or zeroed.
                TDT10 += dt;
                TThue10 += thue;                
                XmlNode xmlInv = document.CreateElement("Item");
                XmlNode Postion = document.CreateElement("HD");
                XmlAttribute ncKyHieu = document.CreateAttribute("KyHieu");
                XmlAttribute ncSo = document.CreateAttribute("So");
                XmlAttribute ncNgay = document.CreateAttribute("Ngay");
                ncKyHieu.Value = i.Serial;
                Postion.Attributes.Append(ncKyHieu);
                ncSo.Value = i.No.ToString("0000000");
                Postion.Attributes.Append(ncSo);
                ncNgay.Value = i.PublishDate.ToString("dd/MM/yyyy");
                Postion.Attributes.Append(ncNgay);
                xmlInv.AppendChild(Postion);
                XmlNode Cus = document.CreateElement("KH");
                XmlAttribute cusName = document.CreateAttribute("Ten");
                XmlAttribute cusMST = document.CreateAttribute("MST");
                cusName.Value = i.CusName;
                Cus.Attributes.Append(cusName);
                cusMST.Value = i.CusTaxCode;
                Cus.Attributes.Append(cusMST);
                xmlInv.AppendChild(Cus);
                XmlNode Goods = document.CreateElement("MatHang");
                XmlAttribute itName = document.CreateAttribute("Ten");
                XmlAttribute itPrice = document.CreateAttribute("Gia");
                if (i.Products.Count > 0) itName.Value = i.Products[0].Name;
                Goods.Attributes.Append(itName);
                itPrice.Value = FormatAmount(dt);
                Goods.Attributes.Append(itPrice);
                xmlInv.AppendChild(Goods);

                XmlNode Tax = document.CreateElement("Thue");
                Tax.InnerText = FormatAmount(thue);
                xmlInv.AppendChild(Tax);

                HD10.AppendChild(xmlInv);
                xmlInv.AppendChild(ghichu(Inv, document));
            }
            XmlAttribute attDTT10 = document.CreateAttribute("TongDT");
            XmlAttribute attTThue10 = document.CreateAttribute("TongThue");
            // Totals build up unrounded and are rounded only when printed, so the printed item
            // prices may not add up to the printed total: three items of 0.4 each print as 0, but
            // their total of 1.2 prints as 1.
            attDTT10.Value = FormatAmount(Math.Round(TDT10));
            attTThue10.Value = FormatAmount(Math.Round(TThue10));
            HD10.Attributes.Append(attDTT10);
            HD10.Attributes.Append(attTThue10);
            BKHDDV.AppendChild(HD10);

            TongDT += TDT10;
            TongThue += TThue10;
            #endregion
            // tong
            XmlNode DB = document.CreateElement("DB");
            // DB always carries Tong 0; no invoice data feeds it.
            XmlAttribute tn = document.CreateAttribute("Tong");
            tn.Value = "0";
            DB.Attributes.Append(tn);
            BKHDDV.AppendChild(DB);
            XmlNode Tong = document.CreateElement("Tong");
            XmlAttribute attTongDT = document.CreateAttribute("TongDT");
            XmlAttribute attTongThue = document.CreateAttribute("TongThue");
            // The grand totals are the sums of the four section totals: the sales total includes
            // signed amounts from every section, while tax comes only from VAT5 and VAT10.
            attTongDT.Value = FormatAmount(Math.Round(TongDT));
            attTongThue.Value = FormatAmount(Math.Round(TongThue));
            Tong.Attributes.Append(attTongDT);
            Tong.Attributes.Append(attTongThue);
            BKHDDV.AppendChild(Tong);

            return document.InnerXml;
            
        }

        /// <summary>
        /// Returns an invoice's signed amount for the listing. A reduction adjustment counts as the
        /// negative sum of its product amounts, an information-only adjustment counts as 0, and any
        /// other type counts as the plain sum. A replaced or cancelled status then overrides
        /// everything to 0. Example: a reduction with products of 300 and 700 gives -1000, but the
        /// same invoice marked cancelled gives 0. With no products the Sum is 0.
        /// </summary>
        private static decimal TinhInvAmount(IInvoice Inv)
        {
            Decimal dt = 0;

            if ((Inv.Type == InvoiceType.ForAdjustReduce))
            {
                dt = -(Inv.Products.Sum((IProductInv p) => p.Amount));
            }
            else if ((Inv.Type == InvoiceType.ForAdjustInfo))
            {
                dt = 0;
            }
            else
            {
                dt = Inv.Products.Sum(p => p.Amount);
            }
            // The non-short-circuit | on booleans evaluates both comparisons; the result is the
            // same as with ||.
            if ((Inv.Status == InvoiceStatus.ReplacedInv) | (Inv.Status == InvoiceStatus.CanceledInv))
            {
                dt = 0;
            }

            return dt;
        }
        /// <summary>
        /// Builds the note element for one item. For the ForAdjustReduce, ForAdjustInfo and
        /// ForAdjustAccrete types it holds the type name from Utils.GetNameInvoiceType, and for any
        /// other type it is empty. The status check runs after the type check, so a replaced or
        /// cancelled invoice always shows the fixed text below, whatever its type.
        /// </summary>
        private static XmlNode ghichu(IInvoice Inv, XmlDocument xmlDoc)
        {
            XmlNode node = xmlDoc.CreateElement("ghichu");
            if (Inv.Type == InvoiceType.ForAdjustReduce)
            {
                node.InnerText = Utils.GetNameInvoiceType(InvoiceType.ForAdjustReduce);
            }
            else if (Inv.Type == InvoiceType.ForAdjustInfo)
            {
                node.InnerText = Utils.GetNameInvoiceType(InvoiceType.ForAdjustInfo);
            }
            else if(Inv.Type == InvoiceType.ForAdjustAccrete)
            {
                node.InnerText = Utils.GetNameInvoiceType(InvoiceType.ForAdjustAccrete);
            }
            else
                node.InnerText = "";
            if ((Inv.Status == InvoiceStatus.ReplacedInv) | (Inv.Status == InvoiceStatus.CanceledInv))
            {
                node.InnerText = "Đã hủy";
            }
            return node;
        }
    }
}
