/*
 * Maps a License model to the ILicenseEvaluator that will judge it.
 */
using Octopus.Core.Model;

namespace Octopus.Core.Licensing
{
    public interface ILicenseEvaluationSelector
    {
        ILicenseEvaluator GetEvaluator(License license);
    }
}
