/*
 * Autofac module that registers CompliancePoliciesLicenseChecker so other types can take it as a
 * constructor dependency.
 */
using Autofac;

namespace Octopus.Core.Features.CompliancePolicies;

public class CompliancePoliciesModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        builder.RegisterType<CompliancePoliciesLicenseChecker>();
    }
}
