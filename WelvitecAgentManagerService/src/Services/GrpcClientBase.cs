using Welvitec.AgentManager.Service.Models;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.Extensions.Logging;
using System.ComponentModel.DataAnnotations;

namespace Welvitec.AgentManager.Service.Services
{
    /// <summary>
    /// Provides a base class for gRPC client implementations, encapsulating common gRPC client setup, configuration, and error handling logic.
    /// </summary>
    /// <remarks>GrpcClientBase offers reusable functionality for establishing a gRPC channel, applying default options, and handling transient and fatal errors. Derived classes should implement the CreateClient method to construct their specific gRPC client type. This class is not thread-safe; ensure proper synchronization if used concurrently. All gRPC channel resources are disposed when the instance is disposed.</remarks>
    /// <typeparam name="TClient">The type of the gRPC client to be created and managed by the derived class.</typeparam>
    public abstract class GrpcClientBase<TClient> : IDisposable
        where TClient : class
    {
        private bool _disposed;

        /// <summary>
        /// Gets the underlying gRPC channel used to communicate with the server.
        /// </summary>
        protected readonly GrpcChannel Channel;

        /// <summary>
        /// Gets the gRPC client instance used to communicate with the remote service.
        /// </summary>
        protected readonly TClient Client;

        /// <summary>
        /// Gets the logger instance used for recording diagnostic and operational messages.
        /// </summary>
        protected readonly ILogger Logger;

        /// <summary>
        /// Gets the configuration options for gRPC client connections, controlling reliability, retry, and timeout behavior.
        /// </summary>
        protected readonly GrpcOptions Options;

        /// <summary>
        /// Creates a new instance of the gRPC client associated with this class using the specified communication channel.
        /// </summary>
        /// <remarks>The returned client is typically used to make gRPC service calls. The caller is responsible for managing the lifetime of the provided channel.</remarks>
        /// <param name="channel">The gRPC channel used to establish the connection with the remote service. Cannot be null.</param>
        /// <returns>An instance of <typeparamref name="TClient"/> connected to the specified channel.</returns>
        protected abstract TClient CreateClient(GrpcChannel channel);

        /// <summary>
        /// Initializes a new instance of the GrpcClientBase class with the specified options and logger.
        /// </summary>
        /// <param name="options">The configuration options for the gRPC client. Must not be null and must specify a valid gRPC URL.</param>
        /// <param name="logger">The logger used to record diagnostic and operational messages. Must not be null.</param>
        /// <exception cref="ArgumentNullException">Thrown if logger is null.</exception>
        /// <exception cref="ArgumentNullException">Thrown if options is null.</exception>
        /// <exception cref="ValidationException">Thrown if options.GrpcUrl is null, empty, or consists only of white-space characters.</exception>
        protected GrpcClientBase(GrpcOptions options, ILogger logger)
        {
            // Logger is assigned first so that every later failure in construction, including
            // validation of the options, happens after the logger exists; the null checks throw
            // before any channel is created.
            Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            Options = options ?? throw new ArgumentNullException(nameof(options));

            if (string.IsNullOrWhiteSpace(Options.GrpcUrl))
            {
                throw new ValidationException("GrpcUrl must be provided.");
            }

            var address = NormalizeAddress(Options.GrpcUrl);

            Channel = GrpcChannel.ForAddress(address);
            // CreateClient is an abstract call made from the base constructor, so it runs before
            // the derived constructor body; an override must not rely on fields the derived class
            // sets itself.
            Client = CreateClient(Channel);

            Logger.LogInformation("{ClientType} initialized for address {Address}", GetType().Name, address);
        }

        /// <summary>
        /// Calculates the UTC deadline for an operation based on the specified timeout duration.
        /// </summary>
        /// <remarks>If the timeout is not specified, a default timeout based on the configured options is used. The returned deadline can be used to detect timeouts in asynchronous operations.</remarks>
        /// <param name="timeout">An optional timeout duration to apply. If null, the default timeout configured in options is used, with a minimum of one second.</param>
        /// <returns>A <see cref="DateTime"/> representing the UTC time at which the operation should be considered timed out.</returns>
        protected DateTime GetDeadline(TimeSpan? timeout)
        {
            // An explicit timeout is used as given, even zero or negative; only the configured
            // default is raised to at least one second, so a setting of 0 yields a 1s deadline.
            return DateTime.UtcNow.Add(timeout ?? TimeSpan.FromSeconds(Math.Max(1, Options.DefaultTimeoutSeconds)));
        }

        /// <summary>
        /// Executes the specified asynchronous operation, retrying on transient failures according to the configured retry policy.
        /// </summary>
        /// <remarks>If the operation fails with a transient error, it will be retried up to the maximum number of attempts, using an exponential backoff with jitter between attempts. Non-transient errors or exceeding the retry limit will result in the exception being propagated. Cancellation is observed between attempts and during backoff delays.</remarks>
        /// <typeparam name="T">The type of the result returned by the operation.</typeparam>
        /// <param name="action">A delegate that invokes the asynchronous operation to execute. The delegate receives the current attempt number (starting at 1) and returns a task representing the operation.</param>
        /// <param name="operation">A descriptive name for the operation, used for logging and diagnostics.</param>
        /// <param name="ct">A cancellation token that can be used to cancel the operation before or between retries.</param>
        /// <returns>A task that represents the asynchronous execution of the operation. The task result contains the value returned by the operation if successful.</returns>
        protected async Task<T> InvokeWithRetryAsync<T>(Func<int, Task<T>> action, string operation, CancellationToken ct)
        {
            var attempts = 0;
            // With retries disabled or MaxRetryAttempts at 0 or below, the action still runs
            // exactly once.
            var maxAttempts = Options.EnableRetries
                ? Math.Max(1, Options.MaxRetryAttempts)
                : 1;

            while (true)
            {
                // Checked before every attempt, so a cancellation during the previous call or
                // backoff stops the loop before another request is sent.
                ct.ThrowIfCancellationRequested();

                try
                {
                    attempts++;

                    // The attempt number passed in starts at 1 and rises by one per retry, so the
                    // delegate can tell a first call from a retry.
                    return await action(attempts).ConfigureAwait(false);
                }
                catch (RpcException ex) when (IsTransient(ex.StatusCode) && attempts < maxAttempts)
                {
                    // The filter lets only transient codes with attempts remaining reach this
                    // branch; the last transient failure falls through to the handler below and is
                    // rethrown.
                    var delay = ComputeBackoff(attempts);

                    Logger.LogWarning(
                        ex,
                        "Transient gRPC error during {Operation} attempt {Attempt}/{Max}. StatusCode={Code}. Backing off {Delay}ms.",
                        operation,
                        attempts,
                        maxAttempts,
                        ex.StatusCode,
                        delay);

                    // A cancelled token ends the delay with an OperationCanceledException rather
                    // than an RpcException, so it leaves the method unlogged.
                    await Task.Delay(delay, ct).ConfigureAwait(false);
                }
                catch (RpcException ex)
                {
                    HandleRpcException(ex, operation);
                    // Bare throw keeps the original stack trace after logging.
                    throw;
                }
            }
        }

        /// <summary>
        /// Handles an RPC exception by logging it according to its severity.
        /// </summary>
        /// <remarks>Transient RPC exceptions with codes such as Unavailable, DeadlineExceeded, ResourceExhausted, Internal, or Aborted are logged as warnings. All other RPC exceptions are logged as errors. This method can be used to centralize logging for RPC failures in client or server communication layers.</remarks>
        /// <param name="rpcEx">The RPC exception encountered during the operation. Cannot be null.</param>
        /// <param name="operation">A description of the operation that triggered the exception. This is included in the log entry.</param>
        protected void HandleRpcException(RpcException rpcEx, string operation)
        {
            var code = rpcEx.StatusCode;
            var detail = rpcEx.Status.Detail;

            // A transient code arriving here means the retry budget is spent, so it is still
            // logged as a warning rather than an error.
            if (IsTransient(code))
            {
                Logger.LogWarning(
                    rpcEx,
                    "Transient gRPC error during {Operation}. StatusCode={Code}, Detail={Detail}",
                    operation,
                    code,
                    detail);
            }
            else
            {
                Logger.LogError(
                    rpcEx,
                    "Fatal gRPC error during {Operation}. StatusCode={Code}, Detail={Detail}",
                    operation,
                    code,
                    detail);
            }
        }

        /// <summary>
        /// Determines whether the specified gRPC status code represents a transient error.
        /// </summary>
        /// <remarks>Transient status codes indicate request failures that may succeed if retried under normal conditions. Common transient conditions include temporary unavailability, resource exhaustion, or timeouts. Non-transient codes typically require corrective action before retrying.</remarks>
        /// <param name="code">The gRPC status code to evaluate for transience.</param>
        /// <returns>true if the status code corresponds to a transient error; otherwise, false.</returns>
        protected static bool IsTransient(StatusCode code)
        {
            // Internal and Aborted are retried along with the usual availability and timeout
            // codes, so a server fault that keeps repeating costs every configured attempt.
            return code == StatusCode.Unavailable
                   || code == StatusCode.DeadlineExceeded
                   || code == StatusCode.ResourceExhausted
                   || code == StatusCode.Internal
                   || code == StatusCode.Aborted;
        }

        /// <summary>
        /// Doubles per attempt, caps at 5000 ms, then adds up to 20% jitter; with a 200 ms base,
        /// attempt 3 gives 800 ms plus 0-160 ms, and any late attempt gives 5000 to 6000 ms.
        /// </summary>
        private int ComputeBackoff(int attempt)
        {
            var baseDelay = Options.BaseRetryDelayMs;
            // attempt is at least 1 here, so the exponent starts at zero and the first wait equals
            // the base delay.
            var exp = (int)Math.Pow(2, attempt - 1);
            var unboundedDelay = baseDelay * exp;
            var boundedDelay = Math.Min(unboundedDelay, 5000);
            var jitter = (int)(boundedDelay * 0.2 * Random.Shared.NextDouble());
            return boundedDelay + jitter;
        }

        private static string NormalizeAddress(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                throw new ArgumentException("gRPC address is empty.", nameof(raw));
            }

            raw = raw.Trim();
            if (!raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                // Addresses without a scheme default to plain HTTP, never HTTPS.
                return "http://" + raw;
            }

            return raw;
        }

        protected void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }

        /// <summary>
        /// Repeated calls are no-ops; only the channel is disposed, and the client built on it is
        /// unusable afterwards.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            Channel.Dispose();

            // Set after disposal succeeds, so a throwing Channel.Dispose leaves the instance
            // marked as not disposed.
            _disposed = true;

            GC.SuppressFinalize(this);
        }
    }
}
