/*
 * Checks a set of certificates against a tenant and a project, returning an IResult for the caller
 * to inspect.
 */
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Data;
using System.Collections.Generic;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Validators
{
    public interface ICertificatesApplyToTenantValidator
    {
        IResult ValidateCertificatesApplyToTenant(ICollection<Certificate> certs, Tenant tenant, Project project);
    }
}
