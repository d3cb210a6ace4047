/*
 * Plain holder for descriptive details of a token in a slot: identifiers, versions held as
 * strings, PIN length bounds and a library name, with no behavior.
 */
namespace TokenSigning.Token
{
    public class TkInfo
    {
        public ulong SlotId { get; set; }

        public string FirmwareVersion { get; set; }

        public string HardwareVersion { get; set; }

        public ulong MinPinLen { get; set; }

        public ulong MaxPinLen { get; set; }

        public string SerialNumber { get; set; }

        public string Model { get; set; }

        public string ManufacturerId { get; set; }

        public string Label { get; set; }

        public string DllName { get; set; }
    }
}
