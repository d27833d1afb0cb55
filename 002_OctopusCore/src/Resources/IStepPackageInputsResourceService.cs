/*
 * Declares the conversion of step package inputs into their wire form.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources;

public interface IStepPackageInputsResourceService
{
    StepPackageInputsResource ToWireFormat(string id, string version, StepPackageInputsResource inputs);
}
