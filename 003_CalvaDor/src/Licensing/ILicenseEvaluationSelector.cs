/*
 * Chooses which license evaluator applies to a given license.
 */
using Octopus.Core.Model.Installation;

namespace CalvaDor.Licensing
{
    public interface ILicenseEvaluationSelector
    {
        ILicenseEvaluator GetEvaluator(License license);
    }
}
