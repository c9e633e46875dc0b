/*
 * An agent that signals readiness through the RegistrationReady event, with plain EventArgs.
 */
namespace Welvitec.AgentManager.Service.Contracts;

public interface IRegistrationAgent : IAgent, IAsyncDisposable
{
    public event EventHandler? RegistrationReady;
}
