using System;

namespace EInvoice.Core.tsa
{
    public enum KnownTsaResponsePkiStatus : int
    {
        Granted = 0, // you got exactly what you asked for
        GrantedWithMods = 1, // you got something like what you asked for; the
        // changes are described in the TimeStampToken
        Rejection = 2, // you don't get it, check with the TimeStampToken for
        // the reason
        Waiting = 3, // the request is being processed, the waiting time is
        // returned in the TimeStampToken
        RevocationWarning = 4, // this message contains a warning that a revocation
        // is imminent
        RevocationNotification = 5 // notification that a revocation has occured
    }

    public enum TagClasses : int
    {
        Universal = 0,
        Application = 1,
        ContextSpecific = 2,
        Private = 3
    }

    public enum TagConstructed : int
    {
        Primitive = 0,
        Constructed = 1
    }

    public enum UniversalTags : int
    {
        Eoc = 0x00,
        Boolean = 0x01,
        Integer = 0x02,
        BitString = 0x03,
        OctetString = 0x04,
        NullTag = 0x05,
        Oid = 0x06, // OBJECT IDENTIFIER 
        ObjDescriptor = 0x07,
        External = 0x08,
        Real = 0x09, // REAL
        Enumerated = 0x0A,
        Embedded_Pdv = 0x0B,
        Utf8String = 0x0C,
        Sequence = 0x10,
        Set = 0x11,
        NumericString = 0x12,
        PrintableString = 0x13,
        T61String = 0x14,
        VideotexString = 0x15,
        IA5String = 0x16,
        UtcTime = 0x17,
        GeneralizedTime = 0x18,
        GraphicString = 0x19,
        VisibleString = 0x1A,
        GeneralString = 0x1B,
        UniversalString = 0x1C,
        BmpString = 0x1E
    }
}
