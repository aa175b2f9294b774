using SolraBex.Configuration;

namespace SolraBex.DataObjects
{
    /// <summary>
    /// The device description sent when a device is registered; the lowercase, underscored
    /// property names form the JSON field names.
    /// </summary>
    public class RegistrationData
    {
        public RegistrationData()
        {
            app_name = ClientInfo.AgentName.Value;
            app_version = ClientInfo.Version.Value;
            device_type = ClientInfo.DeviceType.Value;
            device_serial = ClientInfo.SerialNumber.Value;
            device_model = ClientInfo.OSModel.Value;
            os_version = ClientInfo.OSVersion.Value;
        }

        public string app_name { get; set; }
        public string app_version { get; set; }
        public string device_type { get; set; }
        public string device_serial { get; set; }
        public string device_model { get; set; }
        public string os_version { get; set; }
    }
}
