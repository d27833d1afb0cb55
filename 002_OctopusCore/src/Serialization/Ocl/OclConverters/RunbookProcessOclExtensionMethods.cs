/*
 * Sets a runbook process's Id by reflection, looking up the property named Id. If that property is
 * not found, the null from GetProperty makes SetValue throw NullReferenceException.
 */
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    public static class RunbookProcessOclExtensionMethods
    {
        public static void SetId(this RunbookProcess runbookProcess, RunbookProcessIdentifier id)
        {
            runbookProcess.SetProperty("Id", id);
        }

        private static void SetProperty(this RunbookProcess runbookProcess, string property, object value)
        {
            var prop = runbookProcess.GetType().GetProperty(property)!;
            prop.SetValue(runbookProcess, value);
        }
    }
}
