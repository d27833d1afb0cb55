/*
 * Lists package kinds: three DOTNet variants, Java and Native.
 */
namespace CalvaDor.Orchestration.Targets.Common
{
    public enum PackageType
    {
        DOTNet,
        DOTNet2Generic,
        DOTNet2PlatformSpecific,
        Java,
        Native
    }
}
