/*
 * Builds a CloudFormation stack name from the fixed prefix "cf", the non-blank extras, the
 * environment id and the tenant id. The parts are joined by hyphens and capped at 128 characters.
 */
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages.ReplacedExecution.AwsCreateS3;

public static class CloudFormationStackNameGenerator
{
    public static string GetStackName(VariableCollection variables, params string[] extras)
    {
        var variableDictionary = variables.ToDictionary();
        var extrasCamelCased = extras.Where(e => !string.IsNullOrWhiteSpace(e)).Select(e => e.ToCamelCase()).ToList();
        var environmentId = variableDictionary.Get(KnownVariables.Environment.Id);
        var environmentIdCamelCased =
            !string.IsNullOrWhiteSpace(environmentId) ? environmentId.ToCamelCase() : string.Empty;
        var tenantId = variableDictionary.Get(KnownVariables.Deployment.Tenant.Id);
        // A deployment with no tenant id still gets a final tenant segment, "untenanted", which is
        // not camel-cased.
        var tenantIdCamelCased = !string.IsNullOrWhiteSpace(tenantId) ? tenantId.ToCamelCase() : "untenanted";

        // See https://docs.aws.amazon.com/AWSCloudFormation/latest/UserGuide/cfn-whatis-limits.html
        var parts = new[] { "cf" }
            .Concat(extrasCamelCased)
            .Concat(new[] { environmentIdCamelCased })
            .Concat(new[] { tenantIdCamelCased });

        // Each part is trimmed and empty parts, such as a missing environment id, are dropped, so
        // no doubled hyphens appear. With blank extras and no ids the result is "cf-untenanted".
        var joined = string.Join("-", parts.Select(p => p.Trim()).Where(p => !string.IsNullOrEmpty(p)));

        // A longer joined name is cut to its first 128 characters, which can shorten or drop the
        // trailing environment and tenant segments.
        return joined.Length > 128
            ? joined[..128]
            : joined;
    }
}
