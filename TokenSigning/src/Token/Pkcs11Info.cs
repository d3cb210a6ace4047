using System.Collections.Generic;
using Net.Pkcs11Interop.HighLevelAPI;

namespace TokenSigning.Token
{
    /// <summary>
    /// Empty common base for the info types.
    /// </summary>
    public abstract class Pkcs11Info
    {
    }

    /// <summary>
    /// Setters are internal, so only this assembly fills these values. StorageSize is nullable, so
    /// readers must handle a missing size.
    /// </summary>
    public abstract class Pkcs11ObjectInfo : Pkcs11Info
    {
        /// <summary>
        /// Gets handle of the object
        /// </summary>
        public IObjectHandle ObjectHandle { get; internal set; }

        /// <summary>
        /// Gets list of attributes of the object
        /// </summary>
        public List<IObjectAttribute> ObjectAttributes { get; internal set; }

        /// <summary>
        /// Gets storage size of the object
        /// </summary>
        public ulong? StorageSize { get; internal set; }
    }
}
