/*
 * Checks how device definitions are looked up, how common and device-specific settings merge, how
 * raw device JSON values convert into each setting's type, and how UInt setting components treat
 * values outside their range.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Welvitec.AgentManager.Service.Engine.Components;
using Welvitec.AgentManager.Service.Engine.Configuration;
using Welvitec.AgentManager.Service.Engine.Models;
using Welvitec.AgentManager.Service.Engine.Services;

namespace AgentManager.Tests;

public class DefinitionMatchingTests
{
    /// <summary>
    /// One converter instance serves both the matching service and the component factory below.
    /// </summary>
    private static readonly SettingConverterService Converter = new(NullLogger<SettingConverterService>.Instance);

    private static DeviceDefinitionService Definitions(BwpDeviceDefinitionsOptions options) =>
        new(NullLogger<DeviceDefinitionService>.Instance, Options.Create(options));

    /// <summary>
    /// Every test setting is a bool; only the source varies, and it defaults to Primary.
    /// </summary>
    private static ComponentDefinition Setting(string name, string friendlyName, string source = "Primary") =>
        new() { Name = name, Type = "PayloadTypeBool", FriendlyName = friendlyName, SettingsSource = source };

    [Theory]
    [InlineData("VIDI_250", "camera.eptz_mode camera.brightness zoom.value pan.value tilt.value")]
    [InlineData("parle", "audio.mic_mute audio.speaker_volume")]
    [InlineData("UCC-MTR", "byom")]
    [InlineData("VIDI_999", "")]
    public void TheShippedDefinitionsGiveEachModelItsSettings(string model, string names)
    {
        // Reads the BwpDeviceDefinitions section of the appsettings.json beside the test assembly,
        // so these cases follow the shipped file; lower-case "parle" still matches, and an unknown
        // model gets no settings.
        var options = new ConfigurationBuilder().AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json")).Build()
            .GetSection("BwpDeviceDefinitions").Get<BwpDeviceDefinitionsOptions>()!;

        Assert.Equal(names, string.Join(" ", Definitions(options).GetComponentDefinitions(model).Select(d => d.Name)));
    }

    [Fact]
    public void DeviceSettingsReplaceCommonOnesOfTheSameFriendlyNameAndExclusionsDropByLastSegment()
    {
        var definitions = Definitions(new BwpDeviceDefinitionsOptions
        {
            CommonSettings = { Setting("gain", "Gain"), Setting("mute", "Mute"), Setting("zoom", "Zoom", "Uvc") },
            Devices =
            {
                new BwpDeviceDefinition
                {
                    Name = "Dsp", ModelIdentifiers = ["DSP"], Conformances = [], SettingsBasePath = "dsp.0",
                    AdditionalSettings = { Setting("level", "GAIN"), Setting("led.mute", "Mute LED") }, ExcludedSettings = ["MUTE"]
                }
            }
        });

        // Trace: the device's level, with friendly name GAIN, replaces the common gain; MUTE
        // excludes both the common mute and led.mute by their last segment; zoom survives, and
        // device settings are prefixed with dsp.0.
        Assert.Equal("zoom dsp.0.level", string.Join(" ", definitions.GetComponentDefinitions("DSP").Select(d => d.Name)));
    }

    [Theory]
    [InlineData("PayloadTypeBool", "True", true)]
    [InlineData("PayloadTypeBool", "1", null)]
    [InlineData("PayloadTypeUInt32", "\"7\"", 7u)]
    [InlineData("PayloadTypeUInt32", "-1", null)]
    [InlineData("PayloadTypeInt32", "-5", -5)]
    [InlineData("PayloadTypeInt32", "2147483648", null)]
    [InlineData("PayloadTypeString", "8", "Tiling")]
    [InlineData("PayloadTypeString", "9", "Off")]
    [InlineData("PayloadTypeString", "\"say \\\"hi\\\"\"", "say \"hi\"")]
    public void DeviceValuesConvertToTheSettingsTypeOrDoNotMatch(string type, string json, object? expected)
    {
        // The gRPC values 0, 1 and 8 map by position to the option names, so 8 gives Tiling and
        // the unlisted 9 falls back to the DefaultValue Off.
        var definition = new ComponentDefinition
        {
            Name = "camera.x", Type = type, FriendlyName = "X", DefaultValue = "Off",
            StringMeta = new StringMetadata { AvailableOptions = ["Off", "Autoframe", "Tiling"], AvailableOptionsGrpc = [0, 1, 8] }
        };

        // The value sits at camera.x in the JSON, the path the dotted name describes; a value that
        // does not convert leaves no match.
        var matched = new SettingsMatchingService(NullLogger<SettingsMatchingService>.Instance, Converter)
            .MatchSettings("{\"camera\":{\"x\":" + json + "}}", [definition]);

        Assert.Equal(expected, matched.SingleOrDefault()?.Value);
    }

    [Theory]
    [InlineData(255, 255u)]
    [InlineData(256, 128u)]
    [InlineData(-1, null)]
    public void UIntComponentsTakeTheDefaultOutsideTheirRangeAndRefuseNegatives(int value, object? expected)
    {
        // With Min 0 and Max 255, the value 255 is kept, 256 takes the default 128, and -1 gives
        // no component at all.
        var definition = new ComponentDefinition
        {
            Name = "camera.brightness", Type = "PayloadTypeUInt32", FriendlyName = "Brightness", DefaultValue = "128",
            UInt32Meta = new UInt32Metadata { Min = 0, Max = 255 }
        };
        var factory = new ComponentFactory(NullLogger<ComponentFactory>.Instance, new EngineIdentifierService(NullLogger<EngineIdentifierService>.Instance), Converter);

        // A refused value leaves the factory result null, so the cast and component?.Value turn it
        // into a null expectation.
        using var component = (UintSettingComponent?)factory.CreateComponent(
            new MatchedSetting { Definition = definition, Value = value, SourcePath = definition.Name },
            "VIDI_250", "VD250-0001", true, (_, _) => Task.CompletedTask);

        Assert.Equal(expected, component?.Value);
    }
}
