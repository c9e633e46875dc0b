namespace RaltaTor
{
    /// <summary>
    /// Corresponds to supportedConfigurationsChanged Event: value.config
    /// </summary>
    public class ConfigurationData
    {
        /// <summary>
        /// Plain settings holder with no validation; each property keeps its default until
        /// assigned.
        /// </summary>
        public string URL { get; set; }
        public bool RoomsControlEnabled { get; set; }
        public bool CameraControlEnabled { get; set; }

        public int InterfaceId { get; set; }
    }
}
