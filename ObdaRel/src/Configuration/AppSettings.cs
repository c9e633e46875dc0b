/*
 * Plain settings classes that the JSON configuration is read into. AppSettings is the root: it
 * holds the gRPC endpoints of two services, a list of per-model camera profiles, a fallback
 * profile, and UI display flags. Each CameraProfile pairs a model name with a SupportedFeatures
 * set of on/off flags.
 */
using System.Collections.Generic;

namespace ObdaRel.Configuration
{
    public class AppSettings
    {
        public GrpcConfiguration GrpcConfiguration { get; set; }
        /// <summary>
        /// Looked up by ModelName. It may be empty, in which case every lookup ends at
        /// DefaultProfile.
        /// </summary>
        public List<CameraProfile> CameraProfiles { get; set; }
        /// <summary>
        /// Used when no entry in CameraProfiles matches a camera's model name.
        /// </summary>
        public CameraProfile DefaultProfile { get; set; }
        public UiConfiguration UiConfiguration { get; set; }
    }

    public class GrpcConfiguration
    {
        public ServiceEndpoint CameraService { get; set; }
        public ServiceEndpoint UsbManagerService { get; set; }
    }

    public class ServiceEndpoint
    {
        /// <summary>
        /// gRPC server host.
        /// </summary>
        public string Host { get; set; }
        public int Port { get; set; }
        public bool UseInsecure { get; set; }
        public int ConnectionTimeoutSeconds { get; set; }

        /// <summary>
        /// Joins host and port with no scheme. For example, Host "localhost" and Port 50051 give
        /// "localhost:50051".
        /// </summary>
        public string GetAddress()
        {
            return $"{Host}:{Port}";
        }
    }

    public class CameraProfile
    {
        public string ModelName { get; set; }
        public SupportedFeatures SupportedFeatures { get; set; }
    }

    public class SupportedFeatures
    {
        public bool Zoom { get; set; }
        public bool Pan { get; set; }
        public bool Tilt { get; set; }

        /// <summary>
        /// EPTZ Autoframe mode.
        /// </summary>
        public bool Autoframe { get; set; }

        /// <summary>
        /// EPTZ tiling mode.
        /// </summary>
        public bool Tiling { get; set; }

        public bool Presets { get; set; }
    }

    public class UiConfiguration
    {
        public bool HideUnsupportedControls { get; set; }
        public bool ShowDisabledState { get; set; }
    }
}
