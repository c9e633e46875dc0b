/*
 * Asynchronously builds an agent container for one device from its serial number, type, two model
 * strings and peripheral flag.
 */
using Welvitec.AgentManager.Service.Models;

namespace Welvitec.AgentManager.Service.Contracts;

public interface IContainerFactory
{
    public Task<IAgentContainer> CreateAgentContainerAsync(string serialNumber, string deviceType, string grpcDeviceModel, string deviceModel, bool isPeripheral, CancellationToken cancellationToken = default);
}
