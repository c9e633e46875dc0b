/*
 * Unit tests that call two options validators directly, without a host, and check both the success
 * flag and the failure text.
 */
using Microsoft.Extensions.Options;
using Welvitec.AgentManager.Service.Helpers;
using Welvitec.AgentManager.Service.Models;

namespace AgentManager.Tests;

public class OptionsValidationTests
{
    /// <summary>
    /// The rows cover a relative path, an absolute path under /usr/share/Welvitec, an empty path, a
    /// path outside that tree, a look-alike prefix, a name without .exe, a ".." escape and a zero
    /// delay; both allowed executable names pass.
    /// </summary>
    [Theory]
    [InlineData("Welvitec/Workplace/workplace_nats_relay.exe", 5, null)]
    [InlineData("/usr/share/Welvitec/Workplace/nats-server.exe", 300, null)]
    [InlineData("", 5, "ExePath is required.")]
    [InlineData("/tmp/workplace_nats_relay.exe", 5, "is not allowed")]
    [InlineData("/usr/share-x/Workplace/workplace_nats_relay.exe", 5, "is not allowed")]
    [InlineData("Welvitec/Workplace/nats-server", 5, "is not allowed")]
    [InlineData("Welvitec/../../../tmp/nats-server.exe", 5, "is not allowed")]
    [InlineData("Welvitec/Workplace/workplace_nats_relay.exe", 0, "RestartDelaySeconds must be between 1 and 300")]
    public void TheRelayMustBeAnAllowedExecutableUnderProgramDataWithABoundedRestartDelay(string exePath, int delay, string? failure)
    {
        var result = new NATSRelayServerOptionsValidator().Validate(null, new NATSRelayServerOptions { ExePath = exePath, RestartDelaySeconds = delay });

        // A null failure means the row must pass; otherwise the given text only has to be
        // contained in one of the failures.
        Assert.Equal(failure == null, result.Succeeded);
        if (failure != null)
            Assert.Contains(result.Failures!, f => f.Contains(failure));
    }

    [Fact]
    public void NatsSettingsMissingOrNotHostAndPortAreAllReported()
    {
        var result = new NatsOptionsValidator().Validate(null, new NatsOptions
        {
            NatsInfoServerUrl = "", NatsRelayServerUrl = "nats://127.0.0.1:4224", ConnectionRetryCount = 0
        });

        Assert.Equal([
            "NatsInfoServerUrl is required and cannot be empty.",
            "NatsRelayServerUrl 'nats://127.0.0.1:4224' is not a valid NATS URL format (expected host:port).",
            "ConnectionRetryCount must be at least 1."
        ], result.Failures!);
        // An options object with only default values passes.
        Assert.True(new NatsOptionsValidator().Validate(null, new NatsOptions()).Succeeded);
    }
}
