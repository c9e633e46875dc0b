/*
 * Handles the engineering-logs upload command received over NATS. It parses the protobuf request,
 * checks that an upload handler and a URL exist, acknowledges the sender, runs the upload through
 * the injected handler and publishes the result. The request's content-type header is carried onto
 * the acknowledgement. A missing handler also ends the call without any reply.
 */
using Welvitec.AgentManager.Service.Messaging;
using Biampworkplace.Device.Englogs.V1;
using Microsoft.Extensions.Logging;
using NATS.Client.Core;

namespace Welvitec.AgentManager.Service.Agents;

public partial class MaintenanceAndMonitoringAgent
{
    /// <summary>
    /// Mirrors the firmware update flow: a bad payload or missing URL returns without a reply;
    /// otherwise the command-sent reply goes out first, then the upload runs and its outcome is
    /// published as the upload-complete status.
    /// </summary>
    private async Task HandleUploadEngLogsMessage(NatsMsg<byte[]> msg, CancellationToken token)
    {
        _logger.LogInformation("Received UploadEngLogsRequest for {id}", Id);
        try
        {
            // Only content-type is copied from the request, so the reply carries the same content
            // type that the requester used.
            var requestHeaders = new NatsHeaders();
            if (msg.Headers != null && msg.Headers.TryGetValue("content-type", out var contentType))
            {
                requestHeaders["content-type"] = contentType;
            }

            UploadEngLogsRequest req;
            try
            {
                req = UploadEngLogsRequest.Parser.ParseFrom(msg.Data);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "UploadEngLogs payload could not be deserialized as UploadEngLogsRequest for Id={Id}.", Id);
                return;
            }

            if (_uploadEngLogsHandler == null)
            {
                _logger.LogWarning("UploadEngLogsHandler not available for Id={Id}", Id);
                return;
            }

            if (string.IsNullOrWhiteSpace(req.UploadUrl))
            {
                _logger.LogCritical("UploadEngLogs payload missing 'upload_url' for device Id={Id}.", Id);
                return;
            }

            // The requester is not kept waiting for the upload; its outcome arrives later as a
            // separate status message.
            await GetNatsRelayClient().SendCommandReplyAsync(msg.ReplyTo, _logger, token, null, "UploadEngLogs", requestHeaders).ConfigureAwait(false);

            // A false result is still published, so a failed upload is reported rather than left
            // without a status.
            var uploadComplete = await _uploadEngLogsHandler.UploadEngLogsAsync(req.UploadUrl, token).ConfigureAwait(false);
            await PublishUploadEngLogsCompleteAsync(req.Header, uploadComplete, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // This branch is taken only when this handler's own token was cancelled; a
            // cancellation from any other source falls to the general error branch below.
            _logger.LogInformation("Upload eng logs handling cancelled for {Id}", Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling upload eng logs message. Id={Id}", Id);
        }
    }
}
