/*
 * Holds a single constant string for internal use by the download code.
 */
namespace TokenSigning.Download
{
    internal static class ClientKeyMaterial
    {
        public const string Value = "CLIENT_KEY_PLACEHOLDER";
    }
}
