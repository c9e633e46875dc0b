using System;

namespace Welvitec.AgentManager.Service.Models;

/// <summary>
/// Represents the context for a device being controlled by an agent.
/// Supports both registered and unregistered devices.
/// </summary>
public sealed class DeviceContext
{
    /// <summary>
    /// Physical serial number of the device. This is the persistent identifier.
    /// </summary>
    public string SerialNumber { get; }
    
    /// <summary>
    /// Registration ID from NATS server. Null if device is not yet registered.
    /// Set after successful registration via RegistrationLifecycleService.
    /// </summary>
    public string? DeviceId { get; private set; }
    
    /// <summary>
    /// Device type/family name (e.g., "RALTATORCCONF", "RALTATORCWIB", "BIAMPPTZ").
    /// </summary>
    public string DeviceType { get; }
    
    /// <summary>
    /// Device model name (e.g., "UCC-{0}{1}", "TR310P", etc.).
    /// </summary>
    public string? DeviceModel { get; }
    
    /// <summary>
    /// Device model from gRPC DeviceInfo (e.g., "UCC-C", "UCC-W"). Used to select agent (UCC vs WIB).
    /// </summary>
    public string? GrpcDeviceModel { get; }
    
    /// <summary>
    /// True if this is a WIB or PTZ camera (peripheral MCU), false if CONF (compute).
    /// Compute devices do not register, therefore start in unregistered state.
    /// Peripherals must register before messaging.
    /// </summary>
    public bool IsPeripheral { get; }
    
    /// <summary>
    /// NATS JWT token issued after registration. Null until registration completes.
    /// Set after successful registration via RegistrationLifecycleService.
    /// </summary>
    public string? Jwt { get; private set; }

    /// <summary>
    /// Private constructor - use factory methods instead.
    /// </summary>
    private DeviceContext(
        string serialNumber,
        string? deviceId,
        string deviceType,
        string? grpcDeviceModel,
        string? deviceModel,
        bool isPeripheral,
        string? jwt)
    {
        // Both factories funnel through here, so a blank serial or type is rejected for registered
        // and unregistered devices alike.
        if (string.IsNullOrWhiteSpace(serialNumber))
        {
            throw new ArgumentException("SerialNumber cannot be null or empty", nameof(serialNumber));
        }

        if (string.IsNullOrWhiteSpace(deviceType))
        {
            throw new ArgumentException("DeviceType cannot be null or empty", nameof(deviceType));
        }

        // Only DeviceId and Jwt stay mutable afterwards; identity fields are fixed once
        // constructed.
        SerialNumber = serialNumber;
        DeviceId = deviceId;
        DeviceType = deviceType;
        DeviceModel = deviceModel;
        GrpcDeviceModel = grpcDeviceModel;
        IsPeripheral = isPeripheral;
        Jwt = jwt;
    }

    /// <summary>
    /// Creates a DeviceContext for an unregistered device (before registration).
    /// </summary>
    public static DeviceContext ForUnregisteredDevice(
        string serialNumber,
        string deviceType,
        string? grpcDeviceModel,
        string? deviceModel,
        bool isPeripheral)
    {
        // An unregistered context always starts with no DeviceId and no JWT, so IsRegistered is
        // false until UpdateRegistration succeeds.
        return new DeviceContext(
            serialNumber: serialNumber,
            deviceId: null,
            deviceType: deviceType,
            grpcDeviceModel: grpcDeviceModel,
            deviceModel: deviceModel,
            isPeripheral: isPeripheral,
            jwt: null);
    }

    /// <summary>
    /// Creates a DeviceContext for a registered device (after registration and JWT retrieval).
    /// </summary>
    public static DeviceContext ForRegisteredDevice(
        string serialNumber,
        string deviceId,
        string deviceType,
        string? grpcDeviceModel,
        string? deviceModel,
        bool isPeripheral,
        string jwt)
    {
        // A registered context must carry both values, otherwise IsRegistered would report false
        // for an object built as registered.
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            throw new ArgumentException("DeviceId cannot be null or empty for registered device", nameof(deviceId));
        }

        if (string.IsNullOrWhiteSpace(jwt))
        {
            throw new ArgumentException("JWT cannot be null or empty for registered device", nameof(jwt));
        }

        return new DeviceContext(
            serialNumber: serialNumber,
            deviceId: deviceId,
            deviceType: deviceType,
            grpcDeviceModel: grpcDeviceModel,
            deviceModel: deviceModel,
            isPeripheral: isPeripheral,
            jwt: jwt);
    }

    /// <summary>
    /// Updates this context to mark it as registered with a DeviceID and JWT.
    /// Used after successful registration when DeviceContext was initially created as unregistered.
    /// </summary>
    public void UpdateRegistration(string deviceId, string jwt)
    {
        // Both values are checked before either is assigned, so a failed call leaves the previous
        // registration untouched.
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            throw new ArgumentException("DeviceId cannot be null or empty", nameof(deviceId));
        }

        if (string.IsNullOrWhiteSpace(jwt))
        {
            throw new ArgumentException("JWT cannot be null or empty", nameof(jwt));
        }

        // Once set, GetEffectiveId switches from SerialNumber to this DeviceId, which changes the
        // identifier used for messaging.
        DeviceId = deviceId;
        Jwt = jwt;
    }

    /// <summary>
    /// Gets the effective device identifier for messaging operations.
    /// Returns DeviceID if registered, otherwise SerialNumber for unregistered.
    /// </summary>
    public string GetEffectiveId() => DeviceId ?? SerialNumber;

    /// <summary>
    /// Indicates whether this device has been registered (has DeviceID and JWT).
    /// </summary>
    public bool IsRegistered => !string.IsNullOrWhiteSpace(DeviceId) && !string.IsNullOrWhiteSpace(Jwt);
}
