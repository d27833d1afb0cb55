/*
 * When common variable scoping is switched on, checks existing tenant variables before they are
 * changed and throws DomainException if any uses scoping this API can't represent. The three
 * rejected cases are unscoped project variables, variables with more than one scope, and scoped
 * common (library variable set) variables. When the toggle is off, nothing is checked.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Variables;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Features.Tenants;

public class TenantVariableCompatibilityValidator : ITenantVariableCompatibilityValidator
{
    const string Message = "The API you are using to modify them does not support multiple scopes, " +
                           "so the request has been denied to keep the existing variables intact. Use an API that supports multiple scopes.";

    private readonly CommonVariableScopingFeatureToggle featureToggle;

    public TenantVariableCompatibilityValidator(CommonVariableScopingFeatureToggle featureToggle)
    {
        this.featureToggle = featureToggle;
    }

    public void Validate(IReadOnlyCollection<TenantVariable> existingValues)
    {
        // With the toggle off every collection passes, including ones that would fail all three
        // checks.
        if (!featureToggle.IsEnabled)
        {
            return;
        }
        
        // Each check looks at one variable and throws on failure, so the first failing check ends
        // validation and the caller gets a single message.
        existingValues
            .Do(NoUnscopedProjectVariables)
            .Do(NoMultiScopedVariables)
            .Do(NoScopedCommonVariables)
            .Done();
    }

    static void NoUnscopedProjectVariables(TenantVariable value)
    {
        // Rejects a project-owned variable that has zero scopes.
        if (value.OwnerType == TenantVariableSetOwnerType.Project && value.VariableScopes.None())
        {
            throw new DomainException("There are existing project variables that have no scope. " +
                                      "The API you are using to modify them does not support unscoped project variables, " +
                                      "so the request has been denied to keep the existing variables intact. Use an API that supports unscoped project variables.");
        }
    }

    static void NoMultiScopedVariables(TenantVariable value)
    {
        // Applies to any owner type: a variable with two scopes throws, whether it belongs to a
        // project or a library variable set.
        if (value.VariableScopes.Count > 1)
        {
            throw new DomainException("There are existing variables that have multiple scopes. " + Message);
        }
    }

    static void NoScopedCommonVariables(TenantVariable value)
    {
        // Library-variable-set variables may have no scope at all here; a single scope already
        // fails.
        if (value.OwnerType == TenantVariableSetOwnerType.LibraryVariableSet && value.VariableScopes.Any())
        {
            throw new DomainException("There are existing common variables that have scopes. The API you are using " +
                                      "to modify them does not support scoped common variables, " +
                                      "so the request has been denied to keep the existing variables intact. Use an API that supports scoped common variables.");
        }
    }
}
