/*
 * Checks that every certificate a deployment uses may be used by the deployment's tenant, or by
 * untenanted deployments when the tenant is null. If any certificate fails, it returns a failed
 * result with a message for the user; otherwise it returns success.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Validators;

public class CertificatesApplyToTenantValidator : ICertificatesApplyToTenantValidator
{
    readonly TagTesterFactory tagTesterFactory;

    public CertificatesApplyToTenantValidator(TagTesterFactory tagTesterFactory)
    {
        this.tagTesterFactory = tagTesterFactory;
    }

    public IResult ValidateCertificatesApplyToTenant(ICollection<Certificate> certs, Tenant tenant, Project project)
    {
        // Collects the names of all certificates that do not apply, so one message can list every
        // failure instead of stopping at the first.
        var failedCertificates = certs.Where(c => !TenantedDeployment.AppliesToTenant(c, tenant, tagTesterFactory)).Select(c => c.Name).ToList();

        if (failedCertificates.Any())
        {
            // A null tenant means an untenanted deployment, so the message points at the
            // certificate's tenanted deployments setting. Example: failed names A and B give "The
            // A and B certificates cannot be used…", while a single name uses the singular
            // wording.
            if (tenant == null)
            {
                var msg = failedCertificates.Count == 1
                    ? $"The {failedCertificates.Single()} certificate cannot be used for untenanted deployments of {project.Name}. Either modify the 'Tenanted deployments' configuration of the certificate or create a new certificate for untenanted deployments."
                    : $"The {string.Join(" and ", failedCertificates)} certificates cannot be used for untenanted deployments of {project.Name}.  Either modify the 'Tenanted deployments' configuration of the certificates or create a new certificate for untenanted deployments.";

                return Result.Failed(msg);
            }

            var msg2 = failedCertificates.Count == 1
                ? $"{tenant.Name} is not authorized to use the {failedCertificates.Single()} certificate. Either authorize {tenant.Name} to use the {failedCertificates.Single()} certificate, or create a new certificate for {tenant.Name} to use."
                : $"{tenant.Name} is not authorized to use the {string.Join(" and ", failedCertificates)} certificates. Either authorize {tenant.Name} to use these certificates, or create new certificates for {tenant.Name} to use.";

            return Result.Failed(msg2);
        }

        return Result.Success();
    }
}
