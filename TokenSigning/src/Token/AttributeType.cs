/*
 * Enumerates the value kinds an attribute can hold: unsigned long, boolean, string, byte array and
 * date, plus arrays of attributes, unsigned longs or mechanisms.
 */
using log4net;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.LowLevelAPI40;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using TokenSigning.Common;
using TokenSigning.Token;

namespace TokenSigning.Token
{
    public enum AttributeType
    {
        ULong,
        Bool,
        String,
        ByteArray,
        DateTime,
        AttributeArray,
        ULongArray,
        MechanismArray,
    }
}
