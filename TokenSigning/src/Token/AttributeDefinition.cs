using System;
using System.Collections.Generic;

namespace TokenSigning.Token
{
    /// <summary>
    /// Keyed by a ulong attribute value. Add throws on a repeated key, while assigning through the
    /// indexer replaces the earlier definition silently.
    /// </summary>
    public class AttributeDefinitions : Dictionary<ulong, AttributeDefinition>
    {
    }

    public class AttributeDefinition
    {
        /// <summary>
        /// Attribute Name
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Attribute Value
        /// </summary>
        public ulong Value { get; set; }
        /// <summary>
        /// Attribute Description
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Attribute Type
        /// </summary>
        public AttributeType Type { get; set; }
        /// <summary>
        /// Enumeration reference - use only if value of Attribute Type == AttributeType.Enum
        /// </summary>
        public string Enum { get; set; }
    }
}
