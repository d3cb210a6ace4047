/*
 * Carries a computer's name, operating system description and MAC address as settable strings; the
 * parameterless constructor leaves all three null.
 */
namespace TokenSigning.Common
{
    public class TSComputerInfo
    {
        public TSComputerInfo() { }
        public TSComputerInfo(string computerName, string osInfo, string macAddress)
        {
            this.computerName = computerName;
            this.osInfo = osInfo;
            this.macAddress = macAddress;
        }
        public string macAddress { get; set; }
        public string computerName { get; set; }
        public string osInfo { get; set; }
    }
}
