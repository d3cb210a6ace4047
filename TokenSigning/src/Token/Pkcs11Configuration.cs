/*
 * Maps distinguished-name attributes to their definitions, so a DN component can be resolved from
 * its OID or from a long or short attribute name. The constructor fills two OID-keyed tables once:
 * one with full names for every supported attribute, and one with abbreviations such as CN and O
 * for a subset. Lookup by OID reads only the full-name table, while lookup by name scans the
 * full-name table first and then the short-name one. Nothing changes either table after
 * construction.
 */
using System;
using System.Collections.Generic;

namespace TokenSigning.Token
{
    public class Pkcs11Configuration
    {
        /// <summary>
        /// Full-name table keyed by OID; GetEntryDefinition reads only this one.
        /// </summary>
        private DnEntryDefinitions _DnEntryDefinitions = new DnEntryDefinitions();
        /// <summary>
        /// Short-name table, also keyed by OID, so the same OID can appear here with a different
        /// Name; only GetEntryDefinitionByName reads it.
        /// </summary>
        private DnEntryDefinitions _DnEntryDefinitionsShortName = new DnEntryDefinitions();

        public Pkcs11Configuration()
        {
            // Dictionary.Add throws on a repeated key, so each OID may be added only once per
            // table; countryName alone is typed PrintableString and the rest Utf8String.
            _DnEntryDefinitions.Add("2.5.4.3", new DnEntryDefinition { Name = "commonName", Oid = "2.5.4.3", ValueType = DnEntryValueType.Utf8String });
            _DnEntryDefinitions.Add("2.5.4.4", new DnEntryDefinition { Name = "surname", Oid = "2.5.4.4", ValueType = DnEntryValueType.Utf8String });
            _DnEntryDefinitions.Add("2.5.4.5", new DnEntryDefinition { Name = "SERIALNUMBER", Oid = "2.5.4.5", ValueType = DnEntryValueType.Utf8String });

            _DnEntryDefinitions.Add("2.5.4.6", new DnEntryDefinition { Name = "countryName", Oid = "2.5.4.6", ValueType = DnEntryValueType.PrintableString });
            _DnEntryDefinitions.Add("2.5.4.7", new DnEntryDefinition { Name = "localityName", Oid = "2.5.4.7", ValueType = DnEntryValueType.Utf8String });
            _DnEntryDefinitions.Add("2.5.4.8", new DnEntryDefinition { Name = "stateOrProvinceName", Oid = "2.5.4.8", ValueType = DnEntryValueType.Utf8String });
            _DnEntryDefinitions.Add("2.5.4.9", new DnEntryDefinition { Name = "streetAddress", Oid = "2.5.4.9", ValueType = DnEntryValueType.Utf8String });
            _DnEntryDefinitions.Add("2.5.4.10", new DnEntryDefinition { Name = "organizationName", Oid = "2.5.4.10", ValueType = DnEntryValueType.Utf8String });
            _DnEntryDefinitions.Add("2.5.4.11", new DnEntryDefinition { Name = "organizationUnitName", Oid = "2.5.4.11", ValueType = DnEntryValueType.Utf8String });
            _DnEntryDefinitions.Add("2.5.4.42", new DnEntryDefinition { Name = "givenName", Oid = "2.5.4.42", ValueType = DnEntryValueType.Utf8String });
            _DnEntryDefinitions.Add("2.5.4.20", new DnEntryDefinition { Name = "telephoneNumber", Oid = "2.5.4.20", ValueType = DnEntryValueType.Utf8String });
            _DnEntryDefinitions.Add("2.5.4.17", new DnEntryDefinition { Name = "postalCode", Oid = "2.5.4.17", ValueType = DnEntryValueType.Utf8String });
            _DnEntryDefinitions.Add("2.5.4.65", new DnEntryDefinition { Name = "pseudonym", Oid = "2.5.4.65", ValueType = DnEntryValueType.Utf8String });
            _DnEntryDefinitions.Add("2.5.4.12", new DnEntryDefinition { Name = "title", Oid = "2.5.4.12", ValueType = DnEntryValueType.Utf8String });
            _DnEntryDefinitions.Add("2.5.4.51", new DnEntryDefinition { Name = "houseIdentifier", Oid = "2.5.4.51", ValueType = DnEntryValueType.Utf8String });
            _DnEntryDefinitions.Add("2.5.4.97", new DnEntryDefinition { Name = "organizationIdentifier", Oid = "2.5.4.97", ValueType = DnEntryValueType.Utf8String });

            _DnEntryDefinitionsShortName.Add("2.5.4.3", new DnEntryDefinition { Name = "CN", Oid = "2.5.4.3", ValueType = DnEntryValueType.Utf8String });
            _DnEntryDefinitionsShortName.Add("2.5.4.11", new DnEntryDefinition { Name = "OU", Oid = "2.5.4.11", ValueType = DnEntryValueType.Utf8String });
            _DnEntryDefinitionsShortName.Add("2.5.4.10", new DnEntryDefinition { Name = "O", Oid = "2.5.4.10", ValueType = DnEntryValueType.Utf8String });
            _DnEntryDefinitionsShortName.Add("2.5.4.8", new DnEntryDefinition { Name = "ST", Oid = "2.5.4.8", ValueType = DnEntryValueType.Utf8String });
            _DnEntryDefinitionsShortName.Add("2.5.4.7", new DnEntryDefinition { Name = "L", Oid = "2.5.4.7", ValueType = DnEntryValueType.Utf8String });
            _DnEntryDefinitionsShortName.Add("2.5.4.6", new DnEntryDefinition { Name = "C", Oid = "2.5.4.6", ValueType = DnEntryValueType.PrintableString });
            _DnEntryDefinitionsShortName.Add("2.5.4.5", new DnEntryDefinition { Name = "SERIALNUMBER", Oid = "2.5.4.5", ValueType = DnEntryValueType.Utf8String });
            _DnEntryDefinitionsShortName.Add("2.5.4.97", new DnEntryDefinition { Name = "organisationIdentifier", Oid = "2.5.4.97", ValueType = DnEntryValueType.Utf8String });
        }

        /// <summary>
        /// Get the Entry Definition for this distinguished name by OID.
        /// </summary>
        /// <param name="key">Object Identifier of the DN Entry.</param>
        /// <returns>Entry definition for the object identifier or null if not found.</returns>
        public DnEntryDefinition GetEntryDefinition(string key)
        {
            // Keys compare with the default ordinal string comparer, so the OID must match
            // exactly; an unknown OID yields null instead of KeyNotFoundException, and a null key
            // throws ArgumentNullException from ContainsKey.
            if (!_DnEntryDefinitions.ContainsKey(key))
            {
                return null;
            }
            return _DnEntryDefinitions[key];
        }

        /// <summary>
        /// Get the Entry Definition for this distinguished name by Name.
        /// </summary>
        /// <param name="name">Name of the DN Entry.</param>
        /// <returns>Entry definition for the name or null if not found.</returns>
        public DnEntryDefinition GetEntryDefinitionByName(string name)
        {
            // Linear scan comparing lowercased names, so matching ignores case: "cn" matches no
            // full name and falls through to the short table's CN entry, while "COMMONNAME"
            // returns the full-name entry for 2.5.4.3.
            foreach (var item in _DnEntryDefinitions)
            {
                // A null name throws NullReferenceException here, since the table is never empty.
                if (item.Value.Name.ToLower().Equals(name.ToLower()))
                {
                    return _DnEntryDefinitions[item.Key];
                }
            }

            foreach (var item in _DnEntryDefinitionsShortName)
            {
                if (item.Value.Name.ToLower().Equals(name.ToLower()))
                {
                    return _DnEntryDefinitionsShortName[item.Key];
                }
            }

            // Reached when neither table holds the name, including when an OID string is passed
            // instead of a name.
            return null;
        }
    }

    public class DnEntryDefinitions : Dictionary<string, DnEntryDefinition> { }
}
