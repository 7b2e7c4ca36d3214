/*
 * An int enum used as result codes, not an exception type. Its values are explicit and not
 * contiguous (0 to 5, 12, 99, 100, 111, 121 to 126) and are declared out of numeric order, so
 * compare by member rather than by position.
 */
namespace EInvoice.Core.IService
{
    public enum MyException
    {
        ChungThuKhongTonTai = 0,
        FILESTREAMFAIL = 1,
        SHAHASHFAIL = 2,
        CreatPKCS7Fail = 3,

        LOICHUNG = 99,
        CREATESIGNATUREMEMORYFAIL = 100,
        OUTSYSTEMMOMORY = 111,
        SIGNATUREFORMAT = 4,
        COMPLETE = 12,
        DOCUMENTHASNOTBEENMODIFIED = 121,
        DOCUMENTHASBEENMODIFIED = 122,
        CERTIFICATETRUE = 123,
        CERTIFICATEFALSE = 124,
        CERTIFICATEINVAILD =125,
        CERTIFICATEVAILD = 126,
        WRONGPASS =5
    }
}
