/*
 * Turns an optional step package id, version and inputs into the wire format.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources;

public interface IStepPackageInputsResourceService
{
    StepPackageInputsResource ToWireFormat(string? id, string? version, StepPackageInputsResource? inputs);
}
