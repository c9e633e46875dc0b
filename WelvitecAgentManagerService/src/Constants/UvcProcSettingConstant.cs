/*
 * Holds a single string constant naming a custom request header.
 */
namespace Welvitec.AgentManager.Service.Constants;

internal class UvcProcSettingConstant
{
    public const string IncludeVideoProcSettingsHeader = "x-include-video-proc-settings";
}
