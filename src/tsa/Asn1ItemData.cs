/*
 * Each value sits in a plain get/set property with no checks, so whatever fills them in must keep
 * them consistent with each other.
 */
namespace EInvoice.Core.tsa
{
    public class Asn1ItemData
    {
        private TagClasses tagClass;
        public TagClasses TagClass { get => tagClass; set => tagClass = value; }

        private TagConstructed tagConstructedFlag;
        public TagConstructed TagConstructedFlag { get => tagConstructedFlag; set => tagConstructedFlag = value; }

        private UniversalTags tagNumber;
        public UniversalTags TagNumber { get => tagNumber; set => tagNumber = value; }

        private string tagName;
        public string TagName { get => tagName; set => tagName = value; }

        private long headerLength;
        public long HeaderLength { get => headerLength; set => headerLength = value; }

        /// <summary>
        /// Backs BytesToParseLength, and nothing here keeps it equal to the length of the
        /// BytesToParse array.
        /// </summary>
        private long length;
        public long BytesToParseLength { get => length; set => length = value; }

        private byte[] bytesToParse;
        public byte[] BytesToParse { get => bytesToParse; set => bytesToParse = value; }
    }
}
