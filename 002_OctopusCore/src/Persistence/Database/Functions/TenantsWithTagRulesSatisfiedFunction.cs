/*
 * Names a database function and exposes the MethodInfo of a stub returning IQueryable<Tenant>; the
 * stub throws NotSupportedException when called directly, so it only has meaning inside a
 * translated query.
 */
using System;
using System.Linq;
using System.Reflection;
using Octopus.Core.Model.Tenants;

namespace Octopus.Core.Persistence.Database.Functions;

public static class TenantsWithTagRulesSatisfiedFunction
{
    public static string DbFunctionName => "fnAreTagRulesSatisfied";

    public static IQueryable<Tenant> TenantsWithTagRulesSatisfied(string tags)
    {
        throw new NotSupportedException();
    }

    public static readonly MethodInfo MethodInfo =
        typeof(TenantsWithTagRulesSatisfiedFunction).GetMethod(nameof(TenantsWithTagRulesSatisfied))!;
}
