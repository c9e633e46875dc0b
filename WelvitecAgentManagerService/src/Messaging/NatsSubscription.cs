using NATS.Client.Core;
using Microsoft.Extensions.Logging;

namespace Welvitec.AgentManager.Service.Messaging;

/// <summary>
/// Encapsulates a NATS subscription with its cancellation token source.
/// </summary>
/// <typeparam name="T">The message type.</typeparam>
internal class NatsSubscription<T> : IDisposable, IAsyncDisposable
{
    private readonly IAsyncEnumerable<NatsMsg<T>> _messages;
    private readonly string _subject;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _cts;
    /// <summary>
    /// Volatile so a flag set by one thread is seen by another, although a check-then-set race is
    /// still possible.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>
    /// Gets the cancellation token for this subscription.
    /// </summary>
    public CancellationToken Token => _cts.Token;

    /// <summary>
    /// Initializes a new instance of the <see cref="NatsSubscription{T}"/> class.
    /// </summary>
    /// <param name="messages">The async enumerable of NATS messages.</param>
    /// <param name="subject">The subject this subscription is listening to.</param>
    /// <param name="logger">The logger.</param>
    public NatsSubscription(IAsyncEnumerable<NatsMsg<T>> messages, string subject, ILogger logger)
    {
        // The message stream is stored but never read within this class; consumers are expected to
        // watch Token.
        _messages = messages;
        _subject = subject;
        _logger = logger;
        _cts = new CancellationTokenSource();
    }

    /// <summary>
    /// Disposes the subscription synchronously, cancelling the enumeration.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Cancelling stops any enumeration that was passed Token. The source itself is never
        // disposed here.
        _cts.Cancel();
        _logger.LogDebug("NATS subscription disposed for subject {Subject}", _subject);
    }

    /// <summary>
    /// Disposes the subscription asynchronously, cancelling the enumeration.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        // Sync and async disposal share one flag, so whichever runs first does the cancel and the
        // other does nothing.
        if (_disposed)
        {
            return ValueTask.CompletedTask;
        }

        _disposed = true;
        _cts.Cancel();
        _logger.LogDebug("NATS subscription disposed asynchronously for subject {Subject}", _subject);

        return ValueTask.CompletedTask;
    }
}
