using System;

namespace TokenSigning.Token
{
    /// <summary>
    /// Holds one attribute value together with its default-value settings for created and generated
    /// objects. The properties are plain and not validated.
    /// </summary>
    public class ClassAttribute
    {

        // The attribute value. The semantics of this field depend on
        // the type of attribute.
        public UInt64 Value
        {
            get;set;
        }

        // The default value assigned to the attribute when an
        // object is created.
        public string CreateDefaultValue
        {
            // Defaults are kept as strings and are not parsed or checked against Value here.
            get; set;
        }

        // The value \c create_set_by_default is true if the
        // attribute's default value is automatically applied to
        // objects.
        public Boolean CreateSetByDefault
        {
            get; set;
        }

        // The default value assigned to the attribute when an
        // object is generated.
        public string GenerateDefaultValue
        {
            get; set;
        }

         // The value of \c generate_set_by_default is \c true if the
        // attribute's default value is automatically applied to
        // objects.
        public Boolean GenerateSetByDefault
        {
            get; set;
        }
    }
}
