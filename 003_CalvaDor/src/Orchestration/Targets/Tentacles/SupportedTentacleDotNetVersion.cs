/*
 * The two .NET runtime families that Tentacle builds target.
 */
namespace CalvaDor.Orchestration.Targets.Tentacles;

public enum SupportedTentacleDotNetVersion
{
    NetFramework,
    Net
}
