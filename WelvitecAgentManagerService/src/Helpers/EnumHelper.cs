namespace Welvitec.AgentManager.Service.Helpers
{
    /// <summary>
    /// Helper class for enum definitions used in Agent Manager service
    /// </summary>
    public class EnumHelper
    {
        /// <summary>
        /// The enums below are nested, so callers reach them as EnumHelper.DeviceTypes and
        /// EnumHelper.NatsStatus, or bring them in with "using static". The public constructor adds
        /// no state.
        /// </summary>
        public EnumHelper()
        {
        }

        /// <summary>
        /// Specifies the type of device being managed
        /// </summary>
        public enum DeviceTypes
        {
            /// <summary>
            /// Microsoft Teams Room device
            /// </summary>
            MTR,

            /// <summary>
            /// Zoom Room device
            /// </summary>
            ZOOM
        };

        /// <summary>
        /// Defines the possible status/error codes returned by Nats Relay process
        /// </summary>
        public enum NatsStatus
        {
            /// <summary>
            /// Operation completed successfully
            /// </summary>
            SuccessCode = 0,

            /// <summary>
            /// File read/write operation failed
            /// </summary>
            ReadWriteError = 400,

            /// <summary>
            /// JSON unmarshaling/deserialization failed
            /// </summary>
            UnmarshalError = 401,

            /// <summary>
            /// Configuration file format is invalid
            /// </summary>
            FormatConfigError = 402,

            /// <summary>
            /// Configuration processing failed
            /// </summary>
            ProcessConfigError = 403,

            /// <summary>
            /// NATS server shutdown failed
            /// </summary>
            ServerShutdownError = 404,

            /// <summary>
            /// NATS server creation failed
            /// </summary>
            ServerCreationError = 405,

            /// <summary>
            /// NATS server is not ready to accept connections
            /// </summary>
            ServerNotReadyError = 406,

            /// <summary>
            /// Failed to connect to NATS server
            /// </summary>
            ServerConnectionError = 407,

            /// <summary>
            /// Failed to provision resources or accounts
            /// </summary>
            FailedToProvisionError = 408,

            /// <summary>
            /// Required file is missing or unreadable
            /// </summary>
            MissingFileError = 409,

            /// <summary>
            /// Failed to subscribe to NATS subject
            /// </summary>
            NATSSubscribeError = 410,

            /// <summary>
            /// No internet connectivity detected
            /// </summary>
            NoInternetError = 411,

            /// <summary>
            /// Failed to marshal/serialize NATS message
            /// </summary>
            NATSMarshalingError = 412,

            /// <summary>
            /// NATS publish operation failed
            /// </summary>
            NATSPublishError = 413,

            /// <summary>
            /// NATS client shutdown failed
            /// </summary>
            ClientShutdownError = 414
        };
    }
}
