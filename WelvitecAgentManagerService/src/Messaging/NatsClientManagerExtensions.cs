using NATS.Client.Core;
using Welvitec.AgentManager.Service.Contracts;
using Microsoft.Extensions.Logging;
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Welvitec.AgentManager.Service.Messaging
{
    /// <summary>
    /// Extension methods for <see cref="INatsClientManager"/> providing shared reply patterns.
    /// </summary>
    public static class NatsClientManagerExtensions
    {
        /// <summary>
        /// Publishes a command reply payload to the given reply-to subject.
        /// </summary>
        /// <param name="client">The NATS client to publish through.</param>
        /// <param name="replyTo">Reply-to subject from the incoming request. No-op if null or blank.</param>
        /// <param name="logger">Logger for success/failure reporting.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <param name="payload">Payload bytes to send. Defaults to an empty byte array.</param>
        /// <param name="logContext">Optional prefix added to log messages (e.g. "Unregister", "Update"). Can be an empty string for no prefix.</param>
        /// <param name="headers">Optional NATS headers to include (e.g. X-Request-ID for trace correlation).</param>
        public static async Task SendCommandReplyAsync(
            this INatsClientManager client,
            string? replyTo,
            ILogger logger,
            CancellationToken ct,
            byte[]? payload = null,
            string? logContext = null,
            NatsHeaders? headers = null)
        {
            // A missing reply-to means the request was fire-and-forget, so there is nobody to
            // answer and nothing is logged.
            if (string.IsNullOrWhiteSpace(replyTo))
            {
                return;
            }

            // A null payload becomes a zero-length reply, so callers can send a bare
            // acknowledgement without building an array.
            var effectivePayload = payload ?? Array.Empty<byte>();
            // Blank or whitespace contexts collapse to no prefix; otherwise "Update" becomes
            // "[Update] " in front of each message.
            var context = string.IsNullOrWhiteSpace(logContext) ? string.Empty : $"[{logContext}] ";

            // Publish failures are logged and swallowed, so a lost reply never fails the command
            // handler that called this.
            try
            {
                await client.PublishAsync(replyTo, effectivePayload, headers, ct).ConfigureAwait(false);
                logger.LogInformation("{Context}Sent command reply to {ReplyTo} ({Bytes} bytes).",
                    context, replyTo, effectivePayload.Length);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "{Context}Failed to send command reply to {ReplyTo}.",
                    context, replyTo);
            }
        }

        /// <summary>
        /// Sends a <c>BUSY</c> rejection reply via <see cref="SendCommandReplyAsync"/>, logging the rejection reason.
        /// Used by command handlers that guard against concurrent device commands.
        /// </summary>
        /// <param name="client">The NATS client to publish through.</param>
        /// <param name="replyTo">Reply-to subject from the incoming request. No-op (logs only) if null or blank.</param>
        /// <param name="rejectionReason">Short human-readable reason for the rejection (e.g. "OTA firmware update").</param>
        /// <param name="logger">Logger for the warning entry.</param>
        /// <param name="ct">Cancellation token.</param>
        /// <param name="logContext">Optional prefix for log messages (e.g. "OTA", "Command"). Defaults to empty.</param>
        public static async Task SendBusyRejectionReplyAsync(
            this INatsClientManager client,
            string? replyTo,
            string rejectionReason,
            ILogger logger,
            CancellationToken ct,
            string? logContext = null,
            NatsHeaders? headers = null)
        {
            // The rejection is logged even when there is no reply-to, so a busy rejection always
            // leaves a trace.
            var context = string.IsNullOrWhiteSpace(logContext) ? string.Empty : $"[{logContext}] ";
            logger.LogWarning("{Context}Command rejected — device busy. Reason: {Reason}. ReplyTo={ReplyTo}",
                context, rejectionReason, replyTo ?? "<none>");
            // The reply carries "BUSY: " and the reason, so the requester can tell it from the
            // empty acknowledgement of an accepted command.
            await client.SendCommandReplyAsync(replyTo, logger, ct, Encoding.UTF8.GetBytes($"BUSY: {rejectionReason}"), logContext, headers).ConfigureAwait(false);
        }
    }
}
