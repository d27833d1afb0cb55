/*
 * Exposes a data version as a raw byte array.
 */
namespace Octopus.Core.Model
{
    public interface IHaveDataVersion
    {
        byte[] DataVersion { get; }
    }
}
