/*
 * Decides whether something scoped to tenants, such as a space account or a certificate, applies
 * to one tenant or to a set of tenants. The account and certificate overloads read the tags,
 * tenant ids and participation mode and forward them. A single tenant becomes a one- or
 * zero-element array, and Tenant arrays are mapped to TenantTags. Every path ends in the last
 * overload, which first checks the mode and then the tag tester's rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Accounts.Spaces;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Variables;

namespace Octopus.Core.Model.Tenants;

public class TenantedDeployment
{
    public static bool AppliesToTenant(
        SpaceAccount spaceAccount,
        [CanBeNull] Tenant tenant,
        TagTesterFactory tagTesterFactory
    )
    {
        return AppliesToTenant(spaceAccount.TenantTags, spaceAccount.TenantIds, tenant,
            spaceAccount.TenantedDeploymentParticipation, tagTesterFactory);
    }

    public static bool AppliesToTenant(
        Certificate certificate,
        [CanBeNull] Tenant tenant,
        TagTesterFactory tagTesterFactory
    )
    {
        return AppliesToTenant(certificate.TenantTags, certificate.TenantIds, tenant,
            certificate.TenantedDeploymentParticipation, tagTesterFactory);
    }

    public static bool AppliesToTenant(
        IReadOnlySet<string> tenantTags,
        IReadOnlySet<TenantId> tenantIds,
        [CanBeNull] Tenant tenant,
        TenantedDeploymentMode tenantedDeploymentMode,
        TagTesterFactory tagTesterFactory
    )
    {
        // A null tenant becomes an empty array, which takes the no-tenants branch of the final
        // overload.
        var tenants = tenant == null ? Array.Empty<Tenant>() : [tenant];
        return AppliesToTenants(tenantTags, tenantIds, tenants, tenantedDeploymentMode, tagTesterFactory);
    }

    public static bool AppliesToTenants(
        SpaceAccount spaceAccount,
        Tenant[] tenants,
        TagTesterFactory tagTesterFactory
    )
    {
        return AppliesToTenants(spaceAccount.TenantTags, spaceAccount.TenantIds, tenants,
            spaceAccount.TenantedDeploymentParticipation, tagTesterFactory);
    }

    public static bool AppliesToTenants(
        Certificate certificate,
        Tenant[] tenants,
        TagTesterFactory tagTesterFactory
    )
    {
        return AppliesToTenants(certificate.TenantTags, certificate.TenantIds, tenants,
            certificate.TenantedDeploymentParticipation, tagTesterFactory);
    }

    public static bool AppliesToTenants(
        IReadOnlySet<string> tenantTags,
        IReadOnlySet<TenantId> tenantIds,
        Tenant[] tenants,
        TenantedDeploymentMode tenantedDeploymentMode,
        TagTesterFactory tagTesterFactory
    )
    {
        // These null checks run before TenantMapper.Map sees any element. The tag tester factory
        // is checked only later, in the final overload.
        if (tenants == null)
            throw new ArgumentNullException("tenants");
        if (tenants.Any(t => t == null))
            throw new ArgumentException("No collection elements may be null", "tenants");

        // Each tenant is mapped with TenantMapper.Map, and the call goes to the TenantTags
        // overload below.
        return AppliesToTenants(tenantTags, tenantIds, tenants.Select(t => TenantMapper.Map(t)).ToArray(),
            tenantedDeploymentMode, tagTesterFactory);
    }

    public static bool AppliesToTenants(
        SpaceAccount spaceAccount,
        TenantTags[] tenants,
        BaseTagTesterFactory tagTesterFactory)
    {
        return AppliesToTenants(spaceAccount.TenantTags, spaceAccount.TenantIds, tenants,
            spaceAccount.TenantedDeploymentParticipation, tagTesterFactory);
    }

    public static bool AppliesToTenants(
        Certificate certificate,
        TenantTags[] tenants,
        BaseTagTesterFactory tagTesterFactory)
    {
        return AppliesToTenants(certificate.TenantTags, certificate.TenantIds, tenants,
            certificate.TenantedDeploymentParticipation, tagTesterFactory);
    }

    public static bool AppliesToTenants(
        IReadOnlySet<string> tenantTags,
        IReadOnlySet<TenantId> tenantIds,
        TenantTags[] tenants,
        TenantedDeploymentMode tenantedDeploymentMode,
        BaseTagTesterFactory tagTesterFactory
    )
    {
        if (tenants == null)
            throw new ArgumentNullException("tenants");
        if (tenants.Any(t => t == null))
            throw new ArgumentException("No collection elements may be null", "tenants");
        if (tagTesterFactory == null)
            throw new ArgumentNullException("tagTesterFactory");

        // With no tenants, the result depends only on the mode: Untenanted or TenantedOrUntenanted
        // give true, and any other mode gives false. For example, Tenanted with an empty array
        // gives false.
        if (tenants.None())
            return tenantedDeploymentMode == TenantedDeploymentMode.Untenanted ||
                   tenantedDeploymentMode == TenantedDeploymentMode.TenantedOrUntenanted;
        // With at least one tenant, an Untenanted scope never applies.
        if (tenantedDeploymentMode == TenantedDeploymentMode.Untenanted)
            return false;

        // The scope's tags are converted to their canonical id-or-name form before the rules are
        // checked.
        var tagSet = tenantTags.Select(t => t.ToTagCanonicalIdOrName()).ToReferenceCollection();
        // One tester is built from all the tenants at once. AreRulesSatisfied gets the scope's
        // tenant ids, the converted tags and true, and the method returns its result unchanged.
        var tenantTagTester = tagTesterFactory.TenantTagTesterFor(tenants);
        if (tenantTagTester.AreRulesSatisfied(tenantIds, tagSet, true))
            return true;

        return false;
    }
}
