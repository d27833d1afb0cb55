/*
 * Passes target and previous to the injected service's ReplaceUnchangedSensitiveValues for the
 * given step and version, then returns the same target object it was given, with whatever that
 * call changed.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;

namespace Octopus.Core.Model
{
    public class StepPackageInputsMapper : IStepPackageInputsMapper
    {
        private readonly IStepPackageInputsService stepPackageInputsService;
        
        public StepPackageInputsMapper(IStepPackageInputsService stepPackageInputsService) 
        {
            this.stepPackageInputsService = stepPackageInputsService;
        }

        public StepPackageInputs Map(string stepId, string version, StepPackageInputs target, StepPackageInputs previous)  
        {
            stepPackageInputsService.ReplaceUnchangedSensitiveValues(stepId, version, target, previous);
            return target;
        }
    }
}
