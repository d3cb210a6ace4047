/*
 * Holds one parsed distinguished-name entry: DnEntry pairs a DnEntryDefinition, which gives the
 * OID, name and value type, with the entry's text, and the request builder reads Oid and ValueType
 * to encode each entry.
 */
using System;

namespace TokenSigning.Token
{
    public class DnEntry
    {
        /// <summary>
        /// Distinguished name entry definition
        /// </summary>
        public DnEntryDefinition Definition { get; private set; }

        public string Value { get; private set; }

        /// <summary>
        /// Both arguments are required, and the entry cannot be changed once built because its
        /// setters are private.
        /// </summary>
        public DnEntry(DnEntryDefinition definition, string value)
        {
            if (definition == null)
            {
                throw new ArgumentNullException("definition");
            }

            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            this.Definition = definition;
            this.Value = value;
        }
    }

    public class DnEntryDefinition
    {
        /// <summary>
        /// Object identifier
        /// </summary>
        public string Oid { get; set; }

        /// <summary>
        /// Name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Value type
        /// </summary>
        public DnEntryValueType ValueType { get; set; }
    }
}
