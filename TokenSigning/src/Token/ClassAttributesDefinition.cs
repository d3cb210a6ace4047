/*
 * Groups class attribute lists: common attributes, plus per-type lists keyed by a ulong, each list
 * optionally carrying a key-generation mechanism.
 */
using System.Collections.Generic;
using Net.Pkcs11Interop.Common;

namespace TokenSigning.Token
{
    public class ClassAttributesDefinition
    {
        public ClassAttributes CommonAttributes;
        public TypeAttributes TypeSpecificAttributes;
    }

    public class ClassAttributes : List<ClassAttribute>
    {
        public CKM? KeyGenerationMechanism { get; set; }
    }

    public class TypeAttributes : Dictionary<ulong, ClassAttributes>
    {
    }
}
