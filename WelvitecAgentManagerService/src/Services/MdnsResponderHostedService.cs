using Microsoft.Extensions.Hosting;
using Welvitec.MdnsResponder.Lib;

namespace Welvitec.AgentManager.Service.Services;

/// <summary>
/// Advertises the service over mDNS for as long as the host runs.
/// </summary>
public class MdnsResponderHostedService : IHostedService
{
    private readonly IMdnsResponder _responder;

    public MdnsResponderHostedService(IMdnsResponder responder)
    {
        _responder = responder ?? throw new ArgumentNullException(nameof(responder));
    }

    public Task StartAsync(CancellationToken cancellationToken) => _responder.StartAsync(cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken) => _responder.StopAsync(cancellationToken);
}
