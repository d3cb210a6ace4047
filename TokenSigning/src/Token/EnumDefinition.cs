using System.Collections.Generic;

namespace TokenSigning.Token
{
    public class EnumMember
    {
        /// <summary>
        /// Value
        /// </summary>
        public ulong Value { get; set; }
        /// <summary>
        /// Name
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Friendly Name
        /// </summary>
        public string FriendlyName { get; set; }
        /// <summary>
        /// Description
        /// </summary>
        public string Description { get; set; }
    }

    /// <summary>
    /// Keyed by member value, so each numeric value holds at most one member; Add throws on a
    /// repeated value.
    /// </summary>
    public class EnumDefinition : Dictionary<ulong, EnumMember>
    {
    }

    /// <summary>
    /// Keyed by a string name; Add throws on a repeated name.
    /// </summary>
    public class EnumDefinitions : Dictionary<string, EnumDefinition>
    {
    }
}
