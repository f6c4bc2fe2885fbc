/*
 * Pairs a MAC address with an activation host as two settable strings, neither validated.
 * HLMLicense holds a list of these as its activated devices.
 */
namespace FenleNex.Win.SharedDependencies.LicenseController.License
{
    //device info for activations
    public class HLMDevice
    {
        private string _mac_address;
        private string _activation_host;

        public string MacAddress
        {
            get { return _mac_address; }
            set { _mac_address = value; }
        }

        public string ActivationHost
        {
            get { return _activation_host; }
            set { _activation_host = value; }
        }
    }
}
