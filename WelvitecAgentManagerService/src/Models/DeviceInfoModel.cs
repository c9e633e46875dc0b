/*
 * Holds a device's serial number, model name and product family, defaulting to empty strings.
 */
namespace Welvitec.AgentManager.Service.Models
{
    public class DeviceInfoModel
    {
        public string SerialNumber { get; set; } = string.Empty;
        public string ModelName { get; set; } = string.Empty;
        public string ProductFamily { get; set; } = string.Empty;
    }
}
