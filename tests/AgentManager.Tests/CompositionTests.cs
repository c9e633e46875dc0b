/*
 * Checks how the composition provider maps a raw device type to a family, and to that device's
 * agent descriptors and registration flag, using a fixed set of families and models built in
 * place.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Welvitec.AgentManager.Service.Models;
using Welvitec.AgentManager.Service.Providers;

namespace AgentManager.Tests;

public class CompositionTests
{
    private readonly DeviceCompositionProvider _provider = new(NullLogger<DeviceCompositionProvider>.Instance, Options.Create(new DeviceCompositionOptions
    {
        Families =
        {
            ["COMPUTE"] = new FamilyConfig { Agents = { Agent("DISCOVERY"), Agent("MAINTENANCE", "REBOOT", "METRICS") } },
            ["VIDI"] = new FamilyConfig { IncludeRegistration = false, Agents = { Agent("MAINTENANCE", "REBOOT") } }
        },
        Models =
        {
            ["UCC_C"] = new ModelConfig { Family = "compute", Agents = new() { Agent("SETTINGS") }, IncludeRegistration = false },
            ["VIDI_CAM"] = new ModelConfig { IncludeRegistration = true }
        }
    }));

    /// <summary>
    /// Builds a descriptor of the given type with its handler names; with no handlers it gets an
    /// empty list.
    /// </summary>
    private static AgentDescriptor Agent(string type, params string[] handlers) => new() { Type = type, Handlers = handlers.ToList() };

    /// <summary>
    /// Model keys come first: "ucc-c" matches UCC_C, whose family "compute" resolves to COMPUTE,
    /// while blank or unmatched types fall back to UNKNOWN.
    /// </summary>
    [Theory]
    [InlineData("ucc-c", "COMPUTE")]
    [InlineData(" vidi-bar 50 ", "VIDI")]
    [InlineData("host", "COMPUTE")]
    [InlineData("Parle Bar", "UNKNOWN")]
    [InlineData(" ", "UNKNOWN")]
    public void ResolvesModelsFirstThenConfiguredHeuristicFamiliesElseTheFallback(string rawType, string family)
        => Assert.Equal(family, _provider.ResolveDeviceFamily(rawType));

    /// <summary>
    /// A model without agents, such as VIDI_CAM, keeps its family's agents but overrides the flag;
    /// an unknown or null type yields no agents yet still includes registration.
    /// </summary>
    [Theory]
    [InlineData("COMPUTE", true, "DISCOVERY:;MAINTENANCE:REBOOT,METRICS")]
    [InlineData("vidi-50", false, "MAINTENANCE:REBOOT")]
    [InlineData("ucc-c", false, "SETTINGS:")]
    [InlineData("vidi-cam", true, "MAINTENANCE:REBOOT")]
    [InlineData("tesira", true, "")]
    [InlineData(null, true, "")]
    public void DescriptorsComeFromTheFamilyUnlessTheModelOverridesThem(string? rawType, bool includeRegistration, string agents)
    {
        var (descriptors, include) = _provider.GetAgentDescriptors(rawType);

        Assert.Equal(includeRegistration, include);
        Assert.Equal(agents, string.Join(";", descriptors.OrderBy(d => d.Type)
            .Select(d => $"{d.Type}:{string.Join(",", d.Handlers)}")));
    }
}
