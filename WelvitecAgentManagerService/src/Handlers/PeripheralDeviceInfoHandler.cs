/*
 * Supplies the peripheral-specific values that BaseDeviceInfoHandler asks for. It fetches live
 * device data over gRPC by serial number. Revision, architecture, type label and command list come
 * from the DeviceContext model, through the device definition service, with hard-coded fallbacks.
 * GetDeviceDataAsync is the only member that contacts the device, so the other overrides return
 * values whether or not the device answers.
 */
using Welvitec.AgentManager.Service.Contracts;
using Welvitec.AgentManager.Service.Engine.Interfaces;
using Welvitec.AgentManager.Service.Helpers;
using Welvitec.AgentManager.Service.Models;
using Biampworkplace.Device.Common.V1;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using UsbManager;
using DeviceInfo = Biampworkplace.Device.Common.V1.DeviceInfo;

namespace Welvitec.AgentManager.Service.Handlers
{
    /// <summary>
    /// Device info handler for peripheral devices (VIDI_250, VIDI_280, Parle)
    /// Uses gRPC to UsbManager to retrieve device information
    /// </summary>
    public class PeripheralDeviceInfoHandler : BaseDeviceInfoHandler
    {
        /// <summary>
        /// Client for the UsbManager gRPC service; here it is used only by GetDeviceDataAsync to
        /// query the device by serial.
        /// </summary>
        private readonly IGrpcClient _grpcClient;
        /// <summary>
        /// Identity of the device this handler serves: its serial is the gRPC lookup key and its
        /// DeviceModel drives the revision and architecture lookups.
        /// </summary>
        private readonly DeviceContext _deviceContext;
        private readonly IDeviceDefinitionService _deviceDefinitionService;

        #region Constructors

        public PeripheralDeviceInfoHandler(
            ILogger<PeripheralDeviceInfoHandler> logger,
            IGrpcClient grpcClient,
            INatsClientManager natsClient,
            DeviceContext deviceContext,
            IDeviceDefinitionService deviceDefinitionService)
            : base(logger, natsClient)
        {
            // Each dependency is rejected here when null, so the overrides can use the fields
            // without further checks.
            _grpcClient = grpcClient ?? throw new ArgumentNullException(nameof(grpcClient));
            _deviceContext = deviceContext ?? throw new ArgumentNullException(nameof(deviceContext));
            _deviceDefinitionService = deviceDefinitionService ?? throw new ArgumentNullException(nameof(deviceDefinitionService));
        }

        #endregion

        #region Abstract Method Implementations

        protected override async Task<DeviceData?> GetDeviceDataAsync(CancellationToken ct)
        {
            // A null response means no data came back for this serial, and null is passed on to
            // the caller rather than building partial data.
            var deviceInfoResponse = await _grpcClient.GetDeviceInfoAsync(_deviceContext.SerialNumber, ct);
            if (deviceInfoResponse == null)
            {
                return null;
            }

            // Get device type - prefer from gRPC response, fallback to context
            var deviceType = deviceInfoResponse.DeviceType ?? _deviceContext.DeviceType;

            // The id comes from the context while firmware version and serial come from the device
            // response; the display name is formatted from whichever device type was chosen above.
            return new DeviceData(
                _deviceContext.GetEffectiveId(),
                deviceType,
                ModelNameHelper.FormatDisplayName(deviceType),
                deviceInfoResponse.FirmwareVersion,
                deviceInfoResponse.Serial);
        }

        protected override string GetProductRevision()
        {
            // Falls back to "revB" when the definition service has no revision for this model.
            return _deviceDefinitionService.GetProductRevision(_deviceContext.DeviceModel) ?? "revB";
        }

        protected override string GetDeviceArchitecture()
        {
            var deviceVariant = _deviceDefinitionService.GetDeviceVariant(_deviceContext.DeviceModel);
            // With no variant defined, three model names are matched case-insensitively, e.g.
            // "vidi_250" yields "vidi250"; any other model ends at "unknown" below.
            if (deviceVariant == null)
            {
                // Fallback for known models that might not be fully defined in the database
                if (_deviceContext.DeviceModel.Equals("VIDI_250", StringComparison.OrdinalIgnoreCase))
                    return "vidi250";
                if (_deviceContext.DeviceModel.Equals("VIDI_280", StringComparison.OrdinalIgnoreCase))
                    return "vidi280";
                if (_deviceContext.DeviceModel.Equals("PARLE", StringComparison.OrdinalIgnoreCase))
                    return "parleusb";
            }
            return deviceVariant ?? "unknown";
        }

        protected override string GetDeviceType()
        {
            // Constant category label; unlike the other overrides it does not depend on the device
            // model.
            return "Peripheral";
        }

        /// <summary>
        /// Appends to whatever SupportedCommands already holds, so calling it twice on the same
        /// deviceInfo would add each command twice.
        /// </summary>
        protected override void AddSupportedCommands(Biampworkplace.Device.Common.V1.DeviceInfo deviceInfo)
        {
            // Peripheral devices support: Update FW, Unregister
            // Note: No reboot support for peripheral devices
            deviceInfo.SupportedCommands.Add("common.update_fw");
            deviceInfo.SupportedCommands.Add("common.unregister");
        }

        #endregion
    }
}
