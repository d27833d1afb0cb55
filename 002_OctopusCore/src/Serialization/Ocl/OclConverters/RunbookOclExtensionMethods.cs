/*
 * Assigns a runbook's Id by reflection, through the property looked up by name. If no public
 * property named Id is found, SetValue is called on null and throws NullReferenceException.
 */
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    public static class RunbookOclExtensionMethods
    {
        public static void SetId(this Runbook runbook, RunbookIdentifier id)
        {
            runbook.SetProperty("Id", id);
        }

        private static void SetProperty(this Runbook runbook, string property, object value)
        {
            var prop = runbook.GetType().GetProperty(property)!;
            prop.SetValue(runbook, value);
        }
    }
}
