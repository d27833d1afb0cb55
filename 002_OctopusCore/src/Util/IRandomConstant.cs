/*
 * One method returning an int for a minimum and maximum pair.
 */
namespace Octopus.Core.Util
{
    public interface IRandomConstant
    {
        int Get(int minValue, int maxValue);
    }
}
