using System.Collections.Generic;
using Octopus.Core.Model.Variables;

namespace Octopus.Core.Features.Tenants
{
    /// <summary>
    /// Verifies if the structure of a tenant variable at the source (where it's coming from),
    /// is the same as one or more tenant variable values. This prevents acceidentially overwriting
    /// a tenant variable that has a different structure, such as going from an account type
    /// to a string.
    /// </summary>
    public interface ITenantVariableCompatibilityValidator
    {
        /// <param name="existingValues">Used to validate compatibility. Only one value check is necessary.</param>
        /// <exception cref="InvalidTenantVariableTemplateException"></exception>
        void Validate(IReadOnlyCollection<TenantVariable> existingValues);
    }
}
